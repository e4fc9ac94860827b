/*
 * A device credential signs license requests whose envelope verifies with its own exported public
 * key. Flipping one payload bit breaks verification, and asking it to sign a request naming
 * another device's id throws ArgumentException.
 */
using System.Security.Cryptography;
using MelleRel.Licensing;

namespace AlraTia.Tests;

public class DeviceCredentialTests
{
    [Fact]
    public void SignedRequestVerifiesUntilAPayloadByteChanges()
    {
        using var device = DeviceCredential.Create();
        using var publicKey = LicenseProtocol.ImportPublicKey(device.PublicKeySpkiBase64);
        var request = Request(device.DeviceId, device.PublicKeySpkiBase64);

        var envelope = device.Sign(request);

        Assert.Equal(request, LicenseProtocol.Verify<LicenseRequestPayload>(envelope, publicKey));
        var bytes = LicenseProtocol.DecodeBase64Url(envelope.Payload, LicenseProtocol.MaximumPayloadBytes);
        // Flips the lowest bit of a byte near the end of the decoded payload and re-encodes it, so
        // the envelope differs from the signed one only in payload bytes.
        bytes[^3] ^= 1;
        var tampered = envelope with { Payload = LicenseProtocol.EncodeBase64Url(bytes) };
        Assert.Throws<CryptographicException>(() => LicenseProtocol.Verify<LicenseRequestPayload>(tampered, publicKey));
    }

    [Fact]
    public void RequestNamingAnotherDeviceIsRefused()
    {
        using var device = DeviceCredential.Create();
        using var other = DeviceCredential.Create();

        Assert.Throws<ArgumentException>(() => device.Sign(Request(other.DeviceId, device.PublicKeySpkiBase64)));
    }

    /// <summary>
    /// Builds an activate request with a fresh nonce and the current Unix time, so each call yields
    /// a distinct payload.
    /// </summary>
    private static LicenseRequestPayload Request(string deviceId, string publicKey) =>
        new(LicenseProtocol.Version, LicenseProtocol.Product, "activate", "TEST-KEY", deviceId, publicKey,
            LicenseProtocol.NewNonce(), DateTimeOffset.UtcNow.ToUnixTimeSeconds(), "1.0.0");
}
