/*
 * Exercises the license path without Fetch's shortcut. An empty key must draw only a two-line
 * warning. A key sent to GexServer, which always answers ok false with "Licencia rechazada", must
 * show that refusal and leave the GEX fetch doing nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garnetia.Tests
{
    public class LicenseTests : ChartTest
    {
        [Fact]
        public void NoKeyDrawsWarningAndNoLevels()
        {
            using var ind = NewChart(i => i.LicenseKey = "");

            var lines = ind.Render().Lines;
            Assert.Contains(lines, l => l.Contains("\"GARNETIA\""));
            Assert.Contains(lines, l => l.Contains("\"License Key no configurada"));
            // Exactly two lines, the brand and the warning, so no dots, levels or panel are drawn.
            Assert.Equal(2, lines.Count);
        }

        [Fact]
        public async Task RefusedKeyShowsRefusalAndFetchesNothing()
        {
            CopyShippedData();
            using var ind = NewChart();
            using var redraw = new ManualResetEventSlim();
            ind.Redraw += redraw.Set;

            // The refusal arrives on another thread. Redraw fires when the indicator asks for a
            // redraw, and the wait fails the test if that takes over 10 s.
            ind.Render(); // pide la licencia en segundo plano
            Assert.True(redraw.Wait(TimeSpan.FromSeconds(10)));
            Assert.Contains(ind.Render().Lines, l => l.Contains("\"Licencia rechazada\""));

            // El refresco del timer no pasa de la licencia
            await Call(ind, "FetchAndPlot");
            // Call, not Fetch, leaves the license state that the refusal set. No debug.json and
            // empty series past Main (index 0) show that no GEX request was made.
            Assert.False(File.Exists(Path.Combine(Files, "debug.json")));
            Assert.All(ind.DataSeries.Skip(1), s => Assert.Equal(0, s.Count));
        }
    }
}
