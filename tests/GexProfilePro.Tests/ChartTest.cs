/*
 * Base class for the tests. Each test instance gets its own temporary data folder and a running
 * GexServer that reads {ticker}.json from it. Files left by the indicator in the shared Files
 * folder are deleted both before and after the test. NewChart builds an indicator over 30
 * one-minute candles and recalculates it. WriteChain or CopyShippedData then puts a chain in the
 * data folder, and Fetch or Call runs a private fetch method by reflection. Y and Mult turn an API
 * price into a chart y through the ratio of the last close to spot.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using ATAS.Indicators.Technical;
using GexStandIn;
using static System.FormattableString;

namespace Garnetia.Tests
{
    // Host de los tests: chart de cierres NQ cerca de 21000 y el stand-in GEX con su carpeta de datos
    public abstract class ChartTest : IDisposable
    {
        /// <summary>
        /// This folder is shared, not per test. Tests read points_QQQ.json and debug.json from it,
        /// so files left by another run must be removed first.
        /// </summary>
        protected static readonly string Files = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GexProfilePro");
        /// <summary>
        /// A new temporary folder per instance, handed to the server as its data folder and deleted
        /// with its contents in Dispose.
        /// </summary>
        protected readonly string Data = Directory.CreateTempSubdirectory("gexdata").FullName;
        private readonly GexServer _server;

        /// <summary>
        /// Clean runs before the server starts, so an earlier run's files cannot satisfy checks
        /// such as debug.json existing. Every instance listens on the same fixed prefix, so two
        /// tests at once would conflict; the assembly attribute in LicenseTests turns off parallel
        /// runs.
        /// </summary>
        protected ChartTest()
        {
            Clean();
            _server = GexServer.Start(Data);
        }

        public void Dispose()
        {
            _server.Dispose();
            Clean();
            Directory.Delete(Data, true);
        }

        private static void Clean()
        {
            if (!Directory.Exists(Files)) return;
            foreach (var f in Directory.GetFiles(Files, "points_*.json")) File.Delete(f);
            // File.Delete does not throw when the file is absent, so only the folder needs
            // checking.
            File.Delete(Path.Combine(Files, "debug.json"));
        }

        /// <summary>
        /// setup runs before any candle is added or Recalculate is called, so settings such as
        /// Preset, Expiry or the multiplier already hold for the first calculation. Closes go
        /// 21000, 21001 … 21029, so the last close that Mult uses is 21029.
        /// </summary>
        protected static GexProfilePro NewChart(Action<GexProfilePro>? setup = null)
        {
            var ind = new GexProfilePro { LicenseKey = "TESTKEY" };
            setup?.Invoke(ind);
            var start = DateTime.Now.AddMinutes(-29);
            // Clamped to midnight so every candle is dated today. Just after midnight the candles
            // then run past the current time: at 00:10 they cover 00:00 to 00:29.
            if (start < DateTime.Today) start = DateTime.Today;
            for (int i = 0; i < 30; i++) ind.AddCandle(start.AddMinutes(i), 21000m + i);
            ind.SetChart(1400, 800, 20000m, 22000m);
            ind.Recalculate();
            return ind;
        }

        // Detrás de la licencia: la llamada del propio test marca _licOk / _licChecked
        protected static Task Fetch(GexProfilePro ind, string method = "FetchAndPlot")
        {
            Set(ind, "_licOk", true);
            Set(ind, "_licChecked", DateTime.UtcNow);
            return Call(ind, method);
        }

        /// <summary>
        /// The target must be a parameterless non-public instance method returning Task. If a
        /// method or field is renamed, GetMethod or GetField gives null and the ! makes this throw
        /// a NullReferenceException rather than a clear message.
        /// </summary>
        protected static Task Call(GexProfilePro ind, string method) =>
            (Task)typeof(GexProfilePro).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(ind, null)!;

        protected static void Set(GexProfilePro ind, string field, object value) =>
            typeof(GexProfilePro).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(ind, value);

        // Spot sobre ZG (480), gamma positivo, colchón abajo y zero convexity (477) bajo el spot
        protected const string Iman = "[476,0,-10,-5],[478,0,-20,30],[480,0,30,35],[482,0,40,-15],[484,0,15,-10],[486,0,-5,-5]";

        /// <summary>
        /// Writes QQQ.json, the file the charts here fetch unless a test picks another Preset; each
        /// row is [strike, dte, gex_vol, gex_oi]. Invariant keeps a decimal point in spot and drr
        /// whatever the culture, so the JSON stays valid.
        /// </summary>
        protected void WriteChain(double spot, double drr, string rows, string orderflow = "{}") =>
            File.WriteAllText(Path.Combine(Data, "QQQ.json"),
                Invariant($"{{\"spot\":{spot},\"delta_risk_reversal\":{drr},\"chain\":[{rows}],\"orderflow\":{orderflow}}}"));

        // Precio del API en y del chart, con el multiplicador automático (último cierre / spot)
        protected static int Y(GexProfilePro ind, double price, double spot) =>
            ind.ChartInfo.GetYByPrice((decimal)price * Mult(ind, spot), false);

        /// <summary>
        /// The ratio is rounded to 4 places: with spot 481 it is 21029 / 481 ≈ 43.7193. Y(ind, 482,
        /// 481) then maps 21072.70 to (22000 − 21072.70) / 2000 × 800 = 370.
        /// </summary>
        protected static decimal Mult(GexProfilePro ind, double spot) =>
            Math.Round(ind.GetCandle(ind.CurrentBar - 1).Close / (decimal)spot, 4);

        /// <summary>
        /// Copies the QQQ.json shipped next to the test binaries into this test's data folder.
        /// </summary>
        protected void CopyShippedData() =>
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "QQQ.json"), Path.Combine(Data, "QQQ.json"));
    }
}
