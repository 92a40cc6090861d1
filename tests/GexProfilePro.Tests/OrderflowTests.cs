/*
 * Theory over order-flow values served beside the Iman chain, with spot on ZG 480. The whale long
 * signal, with its entry arrow, TP1 mark at CW 482 and SL mark at 473, is expected only for dex 80
 * with gex 900, not for dex 30 or gex −900. The DEX +80 label depends only on |dex| ≥ 50.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static System.FormattableString;

namespace Garnetia.Tests
{
    public class OrderflowTests : ChartTest
    {
        [Theory]
        [InlineData(80, 900, true)]
        [InlineData(30, 900, false)]
        [InlineData(80, -900, false)]
        public async Task WhaleSignalFromZeroGamma(double dex, double gex, bool signal)
        {
            // Spot en ZG (480); CW 482, PW 478
            WriteChain(480, 0.1, Iman, Invariant($"{{\"dexoflow\":{dex},\"gexoflow\":{gex}}}"));
            using var ind = NewChart();
            await Fetch(ind);
            // Order flow comes from a separate private method; both calls go through Fetch, which
            // sets the license fields again each time.
            await Fetch(ind, "FetchOrderflow");

            var lines = ind.Render().Lines;
            Assert.Contains(lines, l => l.Contains("\"DEX\""));
            Assert.Contains(lines, l => l.Contains("\"GEX\""));
            // With spot 480 the multiplier is 21029 / 480 ≈ 43.8104. Entry 480 maps to 21028.99,
            // so y = (22000 − 21028.99) / 2000 × 800 = 388.
            int entry = Y(ind, 480, 480), tp1 = Y(ind, 482, 480), sl = Y(ind, 473, 480);
            Assert.Equal(signal, lines.Contains($"Line (1240,{entry})-(1250,{entry + 14}) #F01EE65A"));
            Assert.Equal(signal, lines.Contains($"Line (0,{tp1})-(8,{tp1}) #C832DC50"));
            Assert.Equal(signal, lines.Contains($"Line (0,{sl})-(8,{sl}) #C8DC3C3C"));
            Assert.Equal(signal, lines.Any(l => l.Contains("\"▲ BALLENA\"")));
            Assert.Equal(Math.Abs(dex) >= 50, lines.Any(l => l.Contains("DEX +80")));
        }
    }
}
