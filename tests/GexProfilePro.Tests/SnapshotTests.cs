/*
 * Checks the five dot series against what the server actually sent, read back from debug.json
 * (status and body of the last GEX reply). Series 1–5 must equal call wall, put wall, zero gamma,
 * second CW and second PW times the rounded last-close/spot ratio. The shipped file gives
 * different walls per expiry. A ticker with no data file must leave every dot series empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ATAS.Indicators.Technical;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garnetia.Tests
{
    public class SnapshotTests : ChartTest
    {
        [Theory]
        [InlineData(GpExpiry.OneDTE, 486, 484, 476)]
        [InlineData(GpExpiry.ZeroDTE, 484, 482, 476)]
        public async Task DotsAreServedLevelsTimesAutoMultiplier(GpExpiry expiry, int cw, int secondCw, int secondPw)
        {
            CopyShippedData();
            using var ind = NewChart(i => i.Expiry = expiry);
            await Fetch(ind);

            // Clean deletes debug.json before each test, so this is the reply to this test's
            // fetch.
            var debug = JObject.Parse(File.ReadAllText(Path.Combine(Files, "debug.json")));
            Assert.Equal(200, debug.Value<int>("status"));
            var body = (JObject)debug["body"]!;
            Assert.Equal(cw, body.Value<int>("call_wall"));

            int bar = ind.CurrentBar - 1;
            decimal mult = Math.Round(ind.GetCandle(bar).Close / (decimal)body.Value<double>("spot"), 4);
            // Exact decimal equality holds because the expectation repeats the multiplier
            // computation: the served level times the ratio rounded to 4 places.
            Assert.Equal((decimal)body.Value<double>("call_wall") * mult, ind.DataSeries[1][bar]);
            Assert.Equal((decimal)body.Value<double>("put_wall") * mult, ind.DataSeries[2][bar]);
            Assert.Equal((decimal)body.Value<double>("zero_gamma") * mult, ind.DataSeries[3][bar]);
            Assert.Equal(secondCw * mult, ind.DataSeries[4][bar]);
            Assert.Equal(secondPw * mult, ind.DataSeries[5][bar]);
        }

        [Fact]
        public async Task TickerWithoutDataLeavesDotsAtZero()
        {
            CopyShippedData();
            // SPX has no file in the data folder, so the server replies 404 and debug.json records
            // that status.
            using var ind = NewChart(i => i.Preset = GpPreset.SPX);
            await Fetch(ind);

            Assert.Contains("\"status\":404", File.ReadAllText(Path.Combine(Files, "debug.json")));
            Assert.All(ind.DataSeries.Skip(1), s => Assert.Equal(0, s.Count));
        }
    }
}
