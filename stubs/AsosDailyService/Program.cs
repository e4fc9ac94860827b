// Starts the stand-in for the KMA ASOS daily data service (see AsosDailyStandIn.cs):
// AsosDailyService <rows.csv> <port>; the App reaches it with ALRATIA_ASOS_ORIGIN=http://127.0.0.1:<port>/.
using AlraTia.Stubs.AsosDailyService;

if (args.Length != 2 || !File.Exists(args[0]) || !int.TryParse(args[1], out int port) || port is < 1 or > 65535)
{
    Console.Error.WriteLine("usage: AsosDailyService <rows.csv> <port>");
    return 2;
}
using var service = AsosDailyStandIn.Start(args[0], port);
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
Console.WriteLine($"ASOS daily data stand-in on {service.Origin}, {service.RowCount} rows from {args[0]}. Ctrl+C stops it.");
try { await Task.Delay(Timeout.Infinite, stop.Token); }
catch (OperationCanceledException) { }
return 0;
