/*
 * Each test writes a chain, fetches it through GexServer and renders, then looks for exact
 * recorded lines. These cover full-width level lines and their badges, the left GEX profile and
 * right convexity bars, history diamonds, circles for the second walls and the max-change diamond.
 * Expected pixels come from Y and Mult, so they follow the automatic multiplier rather than fixed
 * numbers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ATAS.Indicators.Technical;
using Xunit;

namespace Garnetia.Tests
{
    public class DrawingTests : ChartTest
    {
        [Fact]
        public async Task LevelLinesAndBadges()
        {
            WriteChain(481, 0.1, Iman);
            using var ind = NewChart();
            await Fetch(ind);

            // From Iman the server sums gex_vol per strike to 476 −10, 478 −20, 480 +30, 482 +40,
            // 484 +15, 486 −5, so CW is 482 and PW 478. The running sum goes −10, −30, then 0 at
            // 480, giving ZG 478 + 2 × 30 / 30 = 480. OI peaks at +35 on 480 and −15 on 482, the
            // CVX+ and CVX− prices.
            var lines = ind.Render().Lines;
            // CW, PW, ZG, CVX+ (major OI+), CVX− (major OI−), ZC
            foreach (var (price, color) in new[] { (482, "#C832DC50"), (478, "#C8DC323C"), (480, "#C8FFDC00"),
                                                   (480, "#B400C8DC"), (482, "#B4A032DC"), (477, "#DCFF8C00") })
            {
                int y = Y(ind, price, 481);
                Assert.Contains($"Line (0,{y})-(1400,{y}) {color}", lines);
            }
            // Built with the current culture's N0: 482 × 43.7193 = 21072.70 → 21072 → "21,072"
            // under en-US. The spaces inside the quotes are part of the expected badge text.
            string cwBadge = $"\" CW {(int)(482 * Mult(ind, 481)):N0} \"";
            Assert.Contains(lines, l => l.Contains(cwBadge));

            // Turning the level off must drop both the badge and every line in the CW color on the
            // next render, without a new fetch.
            ind.ShowCwLevel = false;
            lines = ind.Render().Lines;
            Assert.DoesNotContain(lines, l => l.Contains(cwBadge) || l.EndsWith("#C832DC50"));
        }

        [Fact]
        public async Task ProfilesPriorsAndSecondCircles()
        {
            WriteChain(481, 0.1, Iman);
            // Max-change diamonds use the same color as the GEX history diamonds (see
            // MaxChangeDiamonds), so they are turned off to keep that count at 24.
            using var ind = NewChart(i => i.ShowMaxPriors = false);
            await Fetch(ind);
            // A copy of the last candle opens a new bar with the same close. The second snapshot
            // therefore lands on another bar while the multiplier stays 21029 / 481, and the first
            // snapshot's circles stay on bar past.
            int past = ind.CurrentBar - 1;
            ind.AddCandle(ind.GetCandle(past).Time.AddMinutes(1), ind.GetCandle(past).Close);
            ind.Calculate(past + 1);
            // Only strike 484 changes (gex_vol 15 → 25, OI −10 → −20). That keeps CW 482, PW 478
            // and the second walls: 480 (+30) still beats 484 (+25), and 476 (−10) comes next
            // after 478 (−20).
            WriteChain(481, 0.1, Iman.Replace("[484,0,15,-10]", "[484,0,25,-20]"));
            await Fetch(ind);

            var lines = ind.Render().Lines;
            // Perfil GEX a la izquierda: barras +/−, strikes y marcas CW / PW / ZG
            Assert.Contains(lines, l => l.StartsWith("Rect (0,") && l.EndsWith("#B400C850"));
            Assert.Contains(lines, l => l.StartsWith("Rect (0,") && l.EndsWith("#B4DC2828"));
            foreach (var text in new[] { "\"482\"", "\"CW\"", "\"PW\"", "\"ZG\"" })
                Assert.Contains(lines, l => l.Contains(text));
            // Convexidad a la derecha (termina en 1400 − 12 %)
            Assert.Contains(lines, l => l.StartsWith("Rect") && l.EndsWith("#A000C8DC"));
            Assert.Contains(lines, l => l.StartsWith("Rect") && l.EndsWith("#A0A03CDC"));
            // Rombos de history: GEX (1 request atrás, 6 strikes) y OI (fetch anterior)
            Assert.Equal(24, Count(lines, "Line", "#FF64B4D2"));
            Assert.True(Count(lines, "Line", "#FFA0E6FF") >= 4);
            // Círculos 2° CW (480) / 2° PW (476) en el bar pasado
            int x = ind.ChartInfo.GetXByBar(past, true);
            // GetXByBar divides by the current bar count, now 31: 29 × 1400 / 31 = 1309, so each
            // 10×10 circle is expected from x 1304.
            Assert.Contains($"Ellipse ({x - 5},{Y(ind, 480, 481) - 5}) 10x10 #DC00E664", lines);
            Assert.Contains($"Ellipse ({x - 5},{Y(ind, 476, 481) - 5}) 10x10 #DCE63232", lines);

            // Sin GEX vol (sum_gex_vol = 0) el perfil usa el OI y rotula cada barra con su valor
            WriteChain(481, 0.1, "[476,0,0,-5],[478,0,0,35],[480,0,0,30]");
            // With every gex_vol 0 the served sum_gex_vol is 0. The largest OI, 35 at 478, is then
            // expected as a label drawn at x 3.
            await Fetch(ind);
            Assert.Contains(ind.Render().Lines, l => l.StartsWith("String \"35\" at (3,"));
        }

        [Fact]
        public async Task MaxChangeDiamonds()
        {
            WriteChain(481, 0.1, Iman);
            using var ind = NewChart();
            await Fetch(ind);
            // Only 482 changes, 40 → 20. The server compares against its previous snapshot, so |Δ|
            // is 20 at 482 and 0 elsewhere, and max_priors holds [482, −20].
            WriteChain(481, 0.1, Iman.Replace("[482,0,40,-15]", "[482,0,20,-15]"));
            await Fetch(ind);

            // 482 cambió −20; el mayor |gex_vol| es 30: x = 20 / 30 × 252
            int y = Y(ind, 482, 481);
            string diamond = $"Line (168,{y - 2})-(170,{y}) #FF64B4D2";
            Assert.Contains(diamond, ind.Render().Lines);
            // Hiding the priors must remove the diamond on the next render without refetching.
            ind.ShowMaxPriors = false;
            Assert.DoesNotContain(diamond, ind.Render().Lines);
        }

        private static int Count(List<string> lines, string kind, string color) =>
            lines.Count(l => l.StartsWith(kind) && l.EndsWith(color));
    }
}
