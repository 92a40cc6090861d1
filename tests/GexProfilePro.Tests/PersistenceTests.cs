/*
 * Covers the CW points kept in points_QQQ.json. A fetch stores one point for today with the raw
 * API call wall. A chart recalculated over that file puts each of today's points on the bar whose
 * minute holds it, skipping other days. It also checks that switching CW dots off empties series 1
 * on the next render, and that switching back and recalculating the live bar restores the same
 * value.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garnetia.Tests
{
    public class PersistenceTests : ChartTest
    {
        private static readonly string Points = Path.Combine(Files, "points_QQQ.json");

        [Fact]
        public async Task FetchSavesTodaysPointAndNewChartRestoresItByTime()
        {
            CopyShippedData();
            // The first chart is disposed before the file is read. The stored CW is the API's 486,
            // not scaled by the multiplier.
            using (var first = NewChart()) await Fetch(first);
            var saved = JArray.Parse(File.ReadAllText(Points));
            Assert.Single(saved);
            Assert.Equal(486, saved[0].Value<double>("CW"));
            Assert.Equal(DateTime.Today, saved[0].Value<DateTime>("Time").Date);

            // Un punto de hoy dentro del bar 10 y uno de mañana (otro día)
            using var ind = NewChart(i => { i.AutoMultiplier = false; i.ManualMultiplier = 2m; });
            File.WriteAllText(Points, JsonConvert.SerializeObject(new[]
            {
                new { Time = ind.GetCandle(10).Time.AddSeconds(30), CW = 480.0 },
                new { Time = DateTime.Now.AddDays(1), CW = 500.0 }
            }));
            ind.Recalculate();

            Assert.Equal(960m, ind.DataSeries[1][10]);
            Assert.Equal(0m, ind.DataSeries[1][ind.CurrentBar - 1]);
        }

        [Fact]
        public async Task CwDotsToggleClearsAndRestores()
        {
            CopyShippedData();
            using var ind = NewChart();
            await Fetch(ind);
            int live = ind.CurrentBar - 1;
            decimal dot = ind.DataSeries[1][live];
            Assert.NotEqual(0m, dot);

            // Count 0, not zeros, is expected: the series is emptied, not overwritten.
            ind.ShowCwDots = false;
            ind.Render();
            Assert.Equal(0, ind.DataSeries[1].Count);

            ind.ShowCwDots = true;
            ind.Render();
            ind.Calculate(live);
            Assert.Equal(dot, ind.DataSeries[1][live]);
        }
    }
}
