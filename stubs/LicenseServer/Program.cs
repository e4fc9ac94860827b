// Starts the licence server stand-in (see LicenseServerStandIn.cs): LicenseServer <port>.
using AlraTia.Stubs.LicenseServer;

if (args.Length != 1 || !int.TryParse(args[0], out int port) || port is < 1 or > 65535)
{
    Console.Error.WriteLine("usage: LicenseServer <port>");
    return 2;
}
using var server = new LicenseServerStandIn();
server.Start(port);
Console.WriteLine($"Licence server stand-in on {server.Origin}: refuses every request. Ctrl+C stops it.");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
return 0;
