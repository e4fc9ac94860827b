namespace MelleRel.Licensing.Weather;

/// <summary>A request for one station's daily mean; Date is WeatherProtocol.DateText.</summary>
public sealed record WeatherRequestPayload(
    int ProtocolVersion,
    string Product,
    string LicenseKey,
    string DeviceId,
    string DevicePublicKey,
    string Nonce,
    long IssuedAt,
    string AppVersion,
    int Station,
    string Date)
{
    public override string ToString() => "WeatherRequestPayload";
}
