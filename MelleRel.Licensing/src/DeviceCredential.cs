/*
 * Holds one P-256 ECDSA private key for a client install and signs license, template, offline and
 * weather request payloads with it. The key is either freshly generated or imported from PKCS#8,
 * and the constructor derives DeviceId and the base64 SPKI public key from it once. Each signing
 * method first checks that the request names this credential's id and public key, then signs under
 * the same lock that guards export and disposal. After Dispose, export and signing calls throw
 * ObjectDisposedException instead of touching the disposed key.
 */
using System.Security.Cryptography;

namespace MelleRel.Licensing;

/// <summary>P-256 credential bound to one client install.</summary>
public sealed class DeviceCredential : IDisposable
{
    /// <summary>
    /// Owned by this instance and disposed only in Dispose.
    /// </summary>
    private readonly ECDsa _key;
    private readonly object _sync = new();
    private bool _disposed;

    public string DeviceId { get; }
    public string PublicKeySpkiBase64 { get; }

    private DeviceCredential(ECDsa key)
    {
        LicenseProtocol.RequireP256(key);
        _key = key;
        // DeviceId and PublicKeySpkiBase64 both come from these same SPKI bytes, so the request
        // checks in the Sign methods compare against values fixed for the key's lifetime.
        byte[] spki = key.ExportSubjectPublicKeyInfo();
        DeviceId = LicenseProtocol.DeviceId(spki);
        PublicKeySpkiBase64 = Convert.ToBase64String(spki);
    }

    public static DeviceCredential Create()
        => new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    public static DeviceCredential ImportPkcs8(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // Oversized input is rejected before any parsing is attempted.
        if (bytes.Length > 1024)
            throw new CryptographicException("Invalid device credential.");
        var key = ECDsa.Create();
        try
        {
            key.ImportPkcs8PrivateKey(bytes, out int read);
            // Trailing bytes after the PKCS#8 structure also count as invalid, so only a blob
            // holding exactly one key is accepted.
            if (read != bytes.Length)
                throw new CryptographicException("Invalid device credential.");
            return new DeviceCredential(key);
        }
        catch
        {
            // Also covers a key rejected by the constructor's P-256 check, since no credential has
            // taken ownership of the key at that point.
            key.Dispose();
            throw;
        }
    }

    public byte[] ExportPkcs8()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _key.ExportPkcs8PrivateKey();
        }
    }

    public SignedEnvelope Sign(LicenseRequestPayload request)
    {
        // This check runs outside the lock because both properties are read-only; a mismatch
        // throws before the key is used.
        if (request.DeviceId != DeviceId || request.DevicePublicKey != PublicKeySpkiBase64)
            throw new ArgumentException("The request does not match this device credential.");
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return LicenseProtocol.Sign(request, _key);
        }
    }

    public SignedEnvelope SignTemplate(
        Templates.TemplateRequestPayload request)
    {
        if (request.DeviceId != DeviceId
            || request.DevicePublicKey != PublicKeySpkiBase64)
            throw new ArgumentException(
                "The request does not match this device credential.");
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return LicenseProtocol.Sign(request, _key);
        }
    }

    public SignedEnvelope SignOffline(Offline.OfflineLicenseRequestPayload request)
    {
        if (request.DeviceId != DeviceId || request.DevicePublicKey != PublicKeySpkiBase64)
            throw new ArgumentException("The request does not match this device credential.");
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return LicenseProtocol.Sign(request, _key);
        }
    }

    public SignedEnvelope SignWeather(Weather.WeatherRequestPayload request)
    {
        if (request.DeviceId != DeviceId || request.DevicePublicKey != PublicKeySpkiBase64)
            throw new ArgumentException(
                "The request does not match this device credential.");
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return LicenseProtocol.Sign(request, _key);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Repeated calls return here, so the key is disposed only once.
            if (_disposed) return;
            _disposed = true;
            _key.Dispose();
        }
    }
}
