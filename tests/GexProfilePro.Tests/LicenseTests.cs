using System.Linq;
using ATAS.Indicators.Technical;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garnetia.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void NoKeyDrawsWarningAndNoLevels()
        {
            using var ind = new GexProfilePro();
            ind.AddCandle(System.DateTime.Today, 21000m);
            ind.SetChart(1400, 800, 20000m, 22000m);
            ind.Recalculate();

            var lines = ind.Render().Lines;
            Assert.Contains(lines, l => l.Contains("\"GARNETIA\""));
            Assert.Contains(lines, l => l.Contains("\"License Key no configurada"));
            Assert.Equal(2, lines.Count);
        }
    }
}
