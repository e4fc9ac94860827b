namespace MelleRel.Licensing.Offline;

/// <summary>An offline licence request; Action is "activate" or "check".</summary>
public sealed record OfflineLicenseRequestPayload(
    int ProtocolVersion,
    string Product,
    string Action,
    string LicenseKey,
    string DeviceId,
    string DevicePublicKey,
    string Nonce,
    long IssuedAt,
    string AppVersion)
{
    public override string ToString() => "OfflineLicenseRequestPayload";
}
