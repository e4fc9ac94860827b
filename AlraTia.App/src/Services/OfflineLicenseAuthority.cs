using MelleRel.Licensing;
using MelleRel.Licensing.Offline;

namespace AlraTia.App.Services;

/// <summary>
/// The licence service as the offline path sees it: signed activate/check requests on the API
/// origin, and template packages from the package host over HTTPS only.
/// </summary>
internal sealed class OfflineLicenseAuthority : IOfflineLicenseAuthority
{
    private readonly LicenseApiClient _client;
    private readonly Uri _packageOrigin;

    public OfflineLicenseAuthority(Uri apiOrigin, string licensePublicKeySpki, string packageHost)
    {
        _client = new LicenseApiClient(apiOrigin, licensePublicKeySpki);
        _packageOrigin = new Uri($"https://{packageHost}/");
    }

    public Task<VerifiedOfflineDecision> RequestAsync(string licenseKey, DeviceCredential device,
        string appVersion, bool activate, CancellationToken cancellationToken)
        => _client.RequestOfflineAsync(licenseKey, device, appVersion, activate, cancellationToken);

    /// <summary>
    /// The download is size-capped, and its hash and publisher signature are checked before the
    /// bytes are handed back.
    /// </summary>
    public Task<byte[]> DownloadAsync(OfflineTemplateEntitlement entitlement, string publisherPublicKey,
        CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(_packageOrigin, entitlement.DownloadPath, out var location)
            || location.GetLeftPart(UriPartial.Authority) != _packageOrigin.GetLeftPart(UriPartial.Authority))
        {
            throw new LicenseApiException("template_download_unavailable");
        }
        return LicenseApiClient.DownloadPackageAsync(location, entitlement.ToCatalogEntry(), publisherPublicKey,
            cancellationToken);
    }

    public void Dispose() => _client.Dispose();
}
