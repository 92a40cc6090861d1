/*
 * Checks the panel drawn after a fetch. For a bullish and a bearish chain it checks the score,
 * verdict, regime, 0DTE badge and footer. It then checks dragging the panel with the mouse, the
 * cursor it asks for, and where it is held when dragged past the chart.
 */
using System.Linq;
using System.Threading.Tasks;
using OFT.Rendering;
using Xunit;

namespace Garnetia.Tests
{
    public class PanelTests : ChartTest
    {
        // Mismo gex_vol que Iman (ZG 480, CW 482, PW 478); spot bajo ZG, gamma negativo, OI negativo abajo
        private const string Tobogan = "[476,1,-10,-40],[478,1,-20,10],[480,1,30,15],[482,1,40,5],[484,1,15,-5],[486,1,-5,0]";

        [Theory]
        [InlineData(481, 0.1, Iman, "+7/9", "LARGO APROBADO", "IMÁN CON COLCHÓN", true)]
        [InlineData(477, -0.1, Tobogan, "-8/9", "CORTO APROBADO", "TOBOGÁN LIBRE", false)]
        public async Task ScoreVerdictRegimeAndFooter(double spot, double drr, string rows, string score,
                                                      string verdict, string regime, bool zeroDte)
        {
            WriteChain(spot, drr, rows);
            using var ind = NewChart();
            await Fetch(ind);

            var lines = ind.Render().Lines;
            foreach (var text in new[] { $"\"{score}\"", verdict, $"\"{regime}\"" })
                Assert.Contains(lines, l => l.Contains(text));
            // zeroDte follows the rows' dte: Iman's are all 0 and Tobogan's all 1, so only the
            // first case gets a served min_dte of 0.
            Assert.Equal(zeroDte, lines.Any(l => l.Contains("\" 0DTE \"")));
            // Footer en unidades del chart
            double m = (double)Mult(ind, spot);
            // Footer prices are API values times the multiplier, formatted F0: for Iman, CW 482 ×
            // 43.7193 = 21072.70 → "CW 21073".
            foreach (var (name, price) in new[] { ("CW", 482.0), ("ZG", 480.0), ("PW", 478.0), ("Spot", spot) })
                Assert.Contains(lines, l => l.Contains($"\"{name} {price * m:F0}\""));
        }

        [Fact]
        public async Task PanelDragsWithMouseAndClamps()
        {
            WriteChain(481, 0.1, Iman);
            using var ind = NewChart();
            await Fetch(ind);
            ind.Render(); // panel en (4,30) 590x165

            // Fuera del panel los eventos caen al base
            Assert.False(ind.ProcessMouseDown(new(1300, 700)));
            Assert.False(ind.ProcessMouseMove(new(1300, 700)));
            Assert.Equal(StdCursor.Arrow, ind.GetCursor(new(1300, 700)));
            Assert.Equal(StdCursor.Hand, ind.GetCursor(new(100, 50)));

            // Pressing inside starts a drag. Moving by (200, 200) shifts the panel from (4,30) to
            // (204,230) with its size unchanged, and releasing ends the drag so the cursor is Hand
            // again.
            Assert.True(ind.ProcessMouseDown(new(100, 50)));
            Assert.Equal(StdCursor.SizeAll, ind.GetCursor(new(100, 50)));
            Assert.True(ind.ProcessMouseMove(new(300, 250)));
            Assert.True(ind.ProcessMouseUp(new(300, 250)));
            Assert.Contains("Rect (204,230) 590x165 #DC080A12", ind.Render().Lines);
            Assert.Equal(StdCursor.Hand, ind.GetCursor(new(300, 250)));

            // Más allá del chart queda dentro
            ind.ProcessMouseDown(new(300, 250));
            ind.ProcessMouseMove(new(5000, 5000));
            ind.ProcessMouseUp(new(5000, 5000));
            // After a drag to (5000,5000) the panel's top-left is expected at (808,740), size
            // still 590x165.
            Assert.Contains("Rect (808,740) 590x165 #DC080A12", ind.Render().Lines);
        }
    }
}
