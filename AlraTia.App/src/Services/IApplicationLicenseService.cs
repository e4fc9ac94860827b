/*
 * Declares two licensing contracts. The first is an application service extending ILicenseService
 * with an authorization flag, a state-change event, and async online and local verification. The
 * second is an internal, disposable authority that requests an offline decision for a license key,
 * device and app version. It also downloads bytes for an entitlement using a publisher public key.
 */
using MelleRel.Licensing;
using MelleRel.Licensing.Offline;
using AlraTia.Core.Licensing;

namespace AlraTia.App.Services;

public interface IApplicationLicenseService : ILicenseService
{
    bool IsAuthorized { get; }
    event EventHandler? StateChanged;
    Task<bool> VerifyOnlineAsync(CancellationToken cancellationToken = default);
    Task<bool> VerifyLocalAsync(CancellationToken cancellationToken = default);
}

internal interface IOfflineLicenseAuthority : IDisposable
{
    Task<VerifiedOfflineDecision> RequestAsync(
        string licenseKey,
        DeviceCredential device,
        string appVersion,
        bool activate,
        CancellationToken cancellationToken);

    Task<byte[]> DownloadAsync(
        OfflineTemplateEntitlement entitlement,
        string publisherPublicKey,
        CancellationToken cancellationToken);
}
