using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using AlraTia.App.Services;
using AlraTia.Stubs.LicenseServer;
using MelleRel.Licensing;

namespace AlraTia.Tests;

public class OfflineLicenseRuntimeTests
{
    /// <summary>
    /// One throwaway key's SPKI fills every key slot, and the key is disposed on return since only
    /// its public half is kept. The state file sits in a random temp folder, so tests never share
    /// stored state.
    /// </summary>
    private static OfflineLicenseRuntime NewRuntime(Uri origin, DeviceCredential device)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string spki = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var store = new WindowsOfflineLicenseStore(
            Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "offline-state.dat"));
        return new OfflineLicenseRuntime(store, device, spki, spki,
            new OfflineLicenseAuthority(origin, spki, "packages.invalid"), null);
    }

    [Fact]
    public async Task ActivationRefusedByTheServerLeavesUseLocked()
    {
        using var server = new LicenseServerStandIn();
        server.Start();
        using var device = DeviceCredential.Create();
        using var runtime = NewRuntime(server.Origin, device);

        bool accepted = await runtime.RefreshAsync("KEY-1", "1.0", activate: true, default);

        Assert.False(accepted);
        Assert.Equal("invalid_license", runtime.LastOnlineFailure);
        Assert.False(runtime.LastOnlineSucceeded);
        Assert.False(runtime.CheckLocal("KEY-1").IsAllowed);
    }

    [Fact]
    public async Task NothingListeningIsANetworkFailureNotAnException()
    {
        // Takes a free port and stops listening, so connections to it are refused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var device = DeviceCredential.Create();
        using var runtime = NewRuntime(new Uri($"http://127.0.0.1:{port}/"), device);

        bool accepted = await runtime.RefreshAsync("KEY-1", "1.0", activate: false, default);

        Assert.False(accepted);
        Assert.Equal("network_unavailable", runtime.LastOnlineFailure);
    }
}
