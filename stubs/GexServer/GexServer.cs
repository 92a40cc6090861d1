// Stand-in del API GEX y del servidor de licencias (el servidor real no se puede tener aquí).
// La licencia se rechaza siempre; GEX y order flow salen del archivo {ticker}.json de la carpeta de datos.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GexStandIn
{
    public sealed class GexServer : IDisposable
    {
        public const string Prefix = "http://localhost:5057/";

        private readonly HttpListener _listener = new();
        private readonly GexSnapshots _snapshots = new();

        private GexServer(string dataDir) { DataDir = dataDir; }

        public string DataDir { get; }

        public static GexServer Start(string? dataDir = null)
        {
            var server = new GexServer(dataDir ?? Path.Combine(AppContext.BaseDirectory, "data"));
            server._listener.Prefixes.Add(Prefix);
            server._listener.Start();
            _ = Task.Run(server.Loop);
            return server;
        }

        public void Dispose() => _listener.Close();

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                try { Handle(ctx); } catch (Exception ex) { Reply(ctx, 500, ex.Message); }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var parts = ctx.Request.Url!.AbsolutePath.Trim('/').Split('/');
            string? key = ctx.Request.QueryString["key"];

            if (parts is ["v1", "license"])
            {
                Reply(ctx, 200, new JObject { ["ok"] = false, ["msg"] = "Licencia rechazada" }.ToString(Formatting.None));
                return;
            }
            if (parts is not ["atas", "gex" or "orderflow", var ticker]) { Reply(ctx, 404, "No encontrado"); return; }
            if (string.IsNullOrEmpty(key)) { Reply(ctx, 401, "Falta key"); return; }

            string file = Path.Combine(DataDir, ticker + ".json");
            if (!File.Exists(file)) { Reply(ctx, 404, $"Sin datos para {ticker}"); return; }
            var input = JObject.Parse(File.ReadAllText(file));

            if (parts[1] == "gex")
                Reply(ctx, 200, _snapshots.Compute(ticker, ctx.Request.QueryString["dte"] ?? "one", input).ToString(Formatting.None));
            else if (input["orderflow"] is JObject of)
                Reply(ctx, 200, of.ToString(Formatting.None));
            else
                Reply(ctx, 404, $"Sin order flow para {ticker}");
        }

        private static void Reply(HttpListenerContext ctx, int status, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = status == 200 ? "application/json" : "text/plain";
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }
    }
}
