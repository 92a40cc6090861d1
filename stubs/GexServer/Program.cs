// Stand-in del API GEX y del servidor de licencias: arranca en http://localhost:5057/ hasta Ctrl+C.
// Uso: dotnet run --project stubs/GexServer -- [carpeta de datos]
using System;
using System.Threading;
using GexStandIn;

using var server = GexServer.Start(args.Length > 0 ? args[0] : null);
Console.WriteLine($"GEX stand-in en {GexServer.Prefix} — datos: {server.DataDir}");
Thread.Sleep(Timeout.Infinite);
