// El arranque: hace la parte de ATAS (velas en el chart, crear el indicador, recalcular, render)
// e imprime lo que GexProfilePro dibujó. Uso: dotnet run --project examples/Chart -- [LicenseKey] [Preset]
using System;
using System.Threading;
using ATAS.Indicators.Technical;

var indicator = new GexProfilePro
{
    LicenseKey = args.Length > 0 ? args[0] : "",
    Preset = args.Length > 1 ? Enum.Parse<GpPreset>(args[1], true) : GpPreset.QQQ
};

// Velas de un minuto de hoy, cierres inventados alrededor de 21000
var now = DateTime.Now;
var start = now.AddMinutes(-120) < DateTime.Today ? DateTime.Today : now.AddMinutes(-120);
int bars = Math.Max(1, (int)(now - start).TotalMinutes);
for (int i = 0; i < bars; i++)
    indicator.AddCandle(start.AddMinutes(i), 21000m + (decimal)Math.Round(40 * Math.Sin(i / 12.0), 2));
indicator.SetChart(1400, 800, 20000m, 22000m);

// Primer refresco: el timer dispara a los 5 s y el indicador pide redibujar
using var redraw = new ManualResetEventSlim();
indicator.Redraw += redraw.Set;
indicator.Recalculate();
redraw.Wait(TimeSpan.FromSeconds(15));

foreach (var line in indicator.Render().Lines)
    Console.WriteLine(line);
indicator.Dispose();
