namespace MelleRel.Licensing.Templates;

/// <summary>
/// A template catalog or authorization request. The package fields are set only when one
/// package is authorized.
/// </summary>
public sealed record TemplateRequestPayload(
    int ProtocolVersion,
    string Product,
    string Action,
    string LicenseKey,
    string DeviceId,
    string DevicePublicKey,
    string Nonce,
    long IssuedAt,
    string AppVersion,
    string? PackageId = null,
    string? PackageVersion = null,
    string? PackageSha256 = null)
{
    public override string ToString() => "TemplateRequestPayload";
}
