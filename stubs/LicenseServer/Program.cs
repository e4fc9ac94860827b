// Starts the licence server stand-in (see LicenseServerStandIn.cs): LicenseServer <port>.
using System.Runtime.InteropServices;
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
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
await stopped.Task;
return 0;

void Stop(PosixSignalContext context)
{
    context.Cancel = true;
    stopped.TrySetResult();
}
