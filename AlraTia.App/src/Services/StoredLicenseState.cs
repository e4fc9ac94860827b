namespace AlraTia.App.Services;

/// <summary>
/// What WindowsLicenseStore keeps for one Windows account: the device's PKCS#8 private key and the
/// activated licence key, if any.
/// </summary>
internal sealed record StoredLicenseState(int SchemaVersion, byte[] DevicePrivateKey, string? LicenseKey = null);
