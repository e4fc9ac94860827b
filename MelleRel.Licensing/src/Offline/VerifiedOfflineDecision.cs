using System.Security.Cryptography;

namespace MelleRel.Licensing.Offline;

/// <summary>
/// The signed answer to an offline activate or check request. Status is "active", "revoked",
/// "suspended", "device_replaced", "deactivated" or "license_expired"; PaidThrough is in Unix
/// seconds; MaximumOfflineSeconds is how long the decision may be used without a new check.
/// </summary>
public sealed record OfflineLicenseResponsePayload(
    int ProtocolVersion,
    string Product,
    string Status,
    string LicenseId,
    string DeviceId,
    string Nonce,
    long IssuedAt,
    long MaximumOfflineSeconds,
    string? PlanId,
    string? LicenseSegment,
    long PaidThrough,
    bool AutoRenew,
    IReadOnlyList<OfflineTemplateEntitlement>? Templates = null) : ISignedAnswer
{
    public override string ToString() => "OfflineLicenseResponsePayload";
}

/// <summary>
/// An offline decision whose envelope verified with the licence key. The envelope is kept so the
/// decision can be saved and verified again when it is loaded.
/// </summary>
public sealed class VerifiedOfflineDecision
{
    private VerifiedOfflineDecision(SignedEnvelope envelope, OfflineLicenseResponsePayload response)
    {
        Envelope = envelope;
        Response = response;
    }

    public SignedEnvelope Envelope { get; }
    public OfflineLicenseResponsePayload Response { get; }

    /// <summary>
    /// Verifies a saved or received envelope. It checks the signature, protocol and product only;
    /// a fresh answer is also checked against its request by LicenseApiClient.RequestOfflineAsync.
    /// </summary>
    public static VerifiedOfflineDecision Verify(SignedEnvelope envelope, string licensePublicKeySpki)
    {
        using var key = LicenseProtocol.ImportPublicKey(licensePublicKeySpki);
        return Verify(envelope, key);
    }

    internal static VerifiedOfflineDecision Verify(SignedEnvelope envelope, ECDsa licenseKey)
    {
        var response = LicenseProtocol.Verify<OfflineLicenseResponsePayload>(envelope, licenseKey);
        if (response.ProtocolVersion != LicenseProtocol.Version || response.Product != LicenseProtocol.Product)
            throw new CryptographicException("The offline decision is for another protocol.");
        return new VerifiedOfflineDecision(envelope, response);
    }
}
