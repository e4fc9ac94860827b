/*
 * Grant, catalog and template requests share one path: the payload is built with a fresh nonce and
 * the current time, signed by the matching DeviceCredential method, and checked in SendAsync
 * against that request's device id, nonce and issue time. The offline request posts and checks on
 * its own, because its answer verifies as an offline decision. Template packages are fetched by
 * GET after authorization, with a size cap. The instance owns its HttpClient and the imported key,
 * and Dispose releases both.
 */
using System.Security.Cryptography;
using MelleRel.Licensing.Offline;
using MelleRel.Licensing.Templates;

namespace MelleRel.Licensing;

/// <summary>
/// Client of the licence service. Each request is signed with the device credential and POSTed to
/// a path of the API origin; each answer is verified with the licence public key and checked
/// against its request before any field is used. A refusal becomes a LicenseApiException.
/// </summary>
public sealed class LicenseApiClient : IDisposable
{
    /// <summary>
    /// Built from the API origin; its BaseAddress is the origin that template download paths must
    /// stay on.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Imported once; every answer is verified with it.
    /// </summary>
    private readonly ECDsa _licenseKey;

    public LicenseApiClient(Uri apiOrigin, string licensePublicKeySpkiBase64)
    {
        // The key is imported before the client is created, so a bad key throws before any
        // HttpClient exists.
        _licenseKey = LicenseProtocol.ImportPublicKey(licensePublicKeySpkiBase64);
        _http = LicenseHttp.CreateClient(apiOrigin);
    }

    /// <summary>
    /// Activate and refresh differ only in the action string they sign.
    /// </summary>
    public Task<VerifiedLicenseGrant> ActivateAsync(string licenseKey, DeviceCredential device,
        string appVersion, CancellationToken cancellationToken)
        => RequestGrantAsync("activate", licenseKey, device, appVersion, cancellationToken);

    public Task<VerifiedLicenseGrant> RefreshAsync(string licenseKey, DeviceCredential device,
        string appVersion, CancellationToken cancellationToken)
        => RequestGrantAsync("refresh", licenseKey, device, appVersion, cancellationToken);

    public async Task<TemplateCatalog> GetTemplateCatalogAsync(string licenseKey, DeviceCredential device,
        string appVersion, CancellationToken cancellationToken)
    {
        // The request's device id, nonce and issue time are passed on so the answer's echo can be
        // compared with them.
        var request = TemplateRequest("catalog", licenseKey, device, appVersion);
        return new TemplateCatalog(await SendAsync<TemplateResponsePayload>("v2/templates/catalog",
            device.SignTemplate(request), request.DeviceId, request.Nonce, request.IssuedAt,
            cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Asks for one package and downloads it from the path the signed answer names, on the API
    /// origin. The bytes are verified when the content is opened.
    /// </summary>
    public async Task<TemplateAuthorization> AuthorizeTemplateAsync(string licenseKey, DeviceCredential device,
        string appVersion, TemplateCatalogEntry entry, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The copy adds the package id, version and hash, so the signed request names the exact
        // package.
        var request = TemplateRequest("authorize", licenseKey, device, appVersion) with
        {
            PackageId = entry.PackageId,
            PackageVersion = entry.Version,
            PackageSha256 = entry.PackageSha256,
        };
        var answer = await SendAsync<TemplateResponsePayload>("v2/templates/authorize",
            device.SignTemplate(request), request.DeviceId, request.Nonce, request.IssuedAt,
            cancellationToken).ConfigureAwait(false);
        var origin = _http.BaseAddress!;
        // The path is resolved against the origin. Its authority, meaning scheme, host and port,
        // must match the origin's, so an absolute address on another host fails. A missing path
        // fails the same way, with template_unavailable.
        if (answer.DownloadPath is null
            || !Uri.TryCreate(origin, answer.DownloadPath, out var location)
            || location.GetLeftPart(UriPartial.Authority) != origin.GetLeftPart(UriPartial.Authority))
        {
            throw new LicenseApiException("template_unavailable");
        }
        // The bytes are not verified here.
        byte[] package = await DownloadAsync(_http, location, cancellationToken).ConfigureAwait(false);
        return new TemplateAuthorization(answer, entry, package);
    }

    /// <summary>
    /// The offline path's request: "activate" or "check", answered with a decision the caller can
    /// save and use offline.
    /// </summary>
    public async Task<VerifiedOfflineDecision> RequestOfflineAsync(string licenseKey, DeviceCredential device,
        string appVersion, bool activate, CancellationToken cancellationToken)
    {
        var request = new OfflineLicenseRequestPayload(LicenseProtocol.Version, LicenseProtocol.Product,
            activate ? "activate" : "check", licenseKey, device.DeviceId, device.PublicKeySpkiBase64,
            LicenseProtocol.NewNonce(), LicenseHttp.Now(), appVersion);
        // Server error codes become LicenseApiException through the factory, as in SendAsync.
        byte[] body = await LicenseHttp.PostAsync(_http, "v2/offline", device.SignOffline(request),
            code => new LicenseApiException(code), cancellationToken).ConfigureAwait(false);
        var decision = VerifiedOfflineDecision.Verify(
            LicenseProtocol.DeserializeStrict<SignedEnvelope>(body), _licenseKey);
        // The echo is checked only after the signature has been verified.
        LicenseHttp.RequireEcho(decision.Response, request.DeviceId, request.Nonce, request.IssuedAt);
        return decision;
    }

    /// <summary>
    /// Downloads a template package (size-capped) and verifies it against its entry and the
    /// publisher key before handing the bytes back. Offline caching uses it with the package host.
    /// </summary>
    public static async Task<byte[]> DownloadPackageAsync(Uri location, TemplateCatalogEntry entry,
        string packagePublicKeySpki, CancellationToken cancellationToken)
    {
        // The method is static, so it uses its own client based on the package location and
        // disposes it when done.
        using var http = LicenseHttp.CreateClient(location);
        byte[] package = await DownloadAsync(http, location, cancellationToken).ConfigureAwait(false);
        // The bytes are returned only if Verify completes without throwing.
        VerifiedTemplateContent.Verify(package, entry, packagePublicKeySpki);
        return package;
    }

    public void Dispose()
    {
        _http.Dispose();
        _licenseKey.Dispose();
    }

    private static async Task<byte[]> DownloadAsync(HttpClient http, Uri location, CancellationToken cancellationToken)
    {
        // Only the headers are awaited, so the body is read through the size cap rather than
        // buffered whole first.
        using var response = await http.GetAsync(location, HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new LicenseApiException("template_download_unavailable");
        // A null from ReadCappedAsync ends the download with the same code as a failed status.
        return await LicenseHttp.ReadCappedAsync(response.Content, VerifiedTemplateContent.MaximumPackageBytes,
            cancellationToken).ConfigureAwait(false) ?? throw new LicenseApiException("template_download_unavailable");
    }

    private async Task<VerifiedLicenseGrant> RequestGrantAsync(string action, string licenseKey,
        DeviceCredential device, string appVersion, CancellationToken cancellationToken)
    {
        var request = new LicenseRequestPayload(LicenseProtocol.Version, LicenseProtocol.Product, action,
            licenseKey, device.DeviceId, device.PublicKeySpkiBase64, LicenseProtocol.NewNonce(),
            LicenseHttp.Now(), appVersion);
        return new VerifiedLicenseGrant(await SendAsync<LicenseResponsePayload>("v2/license",
            device.Sign(request), request.DeviceId, request.Nonce, request.IssuedAt,
            cancellationToken).ConfigureAwait(false));
    }

    private static TemplateRequestPayload TemplateRequest(string action, string licenseKey,
        DeviceCredential device, string appVersion)
        => new(LicenseProtocol.Version, LicenseProtocol.Product, action, licenseKey, device.DeviceId,
            device.PublicKeySpkiBase64, LicenseProtocol.NewNonce(), LicenseHttp.Now(), appVersion);

    /// <summary>
    /// Posts, turns refusal codes into LicenseApiException, then verifies the signed answer and its
    /// echo before the typed answer is returned.
    /// </summary>
    private async Task<T> SendAsync<T>(string path, SignedEnvelope request, string deviceId, string nonce,
        long issuedAt, CancellationToken cancellationToken) where T : ISignedAnswer
    {
        byte[] body = await LicenseHttp.PostAsync(_http, path, request, code => new LicenseApiException(code),
            cancellationToken).ConfigureAwait(false);
        return LicenseHttp.VerifyAnswer<T>(body, _licenseKey, deviceId, nonce, issuedAt);
    }
}
