namespace MelleRel.Licensing.Templates;

/// <summary>
/// The signed answer to a catalog request (Templates) or an authorize request (DownloadPath, a
/// path on the API origin where the authorized package can be fetched).
/// </summary>
public sealed record TemplateResponsePayload(
    int ProtocolVersion,
    string Product,
    string LicenseId,
    string DeviceId,
    string Nonce,
    long IssuedAt,
    int LeaseSeconds,
    IReadOnlyList<TemplateCatalogEntry>? Templates = null,
    string? DownloadPath = null) : ISignedAnswer
{
    public override string ToString() => "TemplateResponsePayload";
}

/// <summary>A verified template catalog, current while the answer's lease runs.</summary>
public sealed class TemplateCatalog
{
    private readonly LicenseLease _lease;

    internal TemplateCatalog(TemplateResponsePayload answer)
    {
        _lease = new LicenseLease(answer.LeaseSeconds);
        LicenseId = answer.LicenseId;
        Entries = Array.AsReadOnly((answer.Templates ?? []).ToArray());
    }

    public bool IsCurrent => _lease.IsRunning;
    public string LicenseId { get; }
    public IReadOnlyList<TemplateCatalogEntry> Entries { get; }
}

/// <summary>
/// A verified authorization for one package, holding its downloaded bytes until disposed. The
/// content can be opened only while it is current.
/// </summary>
public sealed class TemplateAuthorization : IDisposable
{
    private readonly LicenseLease _lease;
    private readonly TemplateCatalogEntry _entry;
    private readonly byte[] _package;
    private bool _disposed;

    internal TemplateAuthorization(TemplateResponsePayload answer, TemplateCatalogEntry entry, byte[] package)
    {
        _lease = new LicenseLease(answer.LeaseSeconds);
        LicenseId = answer.LicenseId;
        _entry = entry;
        _package = package;
    }

    public bool IsCurrent => !_disposed && _lease.IsRunning;
    public string LicenseId { get; }

    public VerifiedTemplateContent OpenContent(string packagePublicKeySpki)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_lease.IsRunning) throw new LicenseApiException("template_authorization_expired");
        return VerifiedTemplateContent.Verify(_package, _entry, packagePublicKeySpki);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Array.Clear(_package);
    }
}
