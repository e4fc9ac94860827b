/*
 * Builds and checks signed licence messages. Sign serializes a payload once with the shared strict
 * JSON options, caps it at 4096 bytes, signs those exact bytes with a P-256 key and wraps payload
 * and signature as unpadded base64url in a SignedEnvelope. Verify reverses this: it decodes both
 * fields under length caps and checks the signature over the received bytes. Only then does it
 * deserialize, through DeserializeStrict, which rejects duplicate property names before binding.
 * Key import, SHA-256 device ids and random nonces supply the fields of the request payload
 * record.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace MelleRel.Licensing;

/// <summary>
/// The versioned trust boundary between the untrusted device and the licence service.
/// The payload is serialized exactly once; all signatures cover those UTF-8 bytes.
/// </summary>
public static class LicenseProtocol
{
    public const int Version = 2;
    public const string Product = "mellerel";
    public const int MaximumPayloadBytes = 4096;
    public const int MaximumEnvelopeBytes = 8192;
    public const int MaximumLeaseSeconds = 120;
    public const int RequestFreshnessSeconds = 120;
    public const int DefaultLeaseSeconds = 90;
    public const int RefreshIntervalSeconds = 30;

    /// <summary>
    /// Names are camelCase and matched case-sensitively, unknown properties throw, and nesting
    /// deeper than 8 fails.
    /// </summary>
    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            MaxDepth = 8,
            // MakeReadOnly requires a resolver to be set.
            TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
        };
        // Freezing the shared instance makes any later attempt to change a setting throw, so every
        // caller serializes and parses with the same rules.
        options.MakeReadOnly();
        return options;
    }

    public static JsonSerializerOptions JsonOptions { get; } = CreateOptions();

    /// <summary>
    /// Two bytes give "xxx=" in standard base64, which becomes 3 characters once padding is
    /// stripped; '+' and '/' become '-' and '_'.
    /// </summary>
    public static string EncodeBase64Url(ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(value)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    public static byte[] DecodeBase64Url(string value, int maximumBytes)
    {
        // The length bound is the encoded size of maximumBytes, for 64 bytes ((64+2)/3)*4 = 88
        // characters, so oversized input fails before decoding; empty strings and characters
        // outside the base64url alphabet also fail.
        if (string.IsNullOrEmpty(value)
            || value.Length > ((maximumBytes + 2) / 3) * 4
            || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_')))
        {
            throw new FormatException("Invalid protocol encoding.");
        }

        var normalized = value.Replace('-', '+').Replace('_', '/');
        // No byte count encodes to a length of 1 mod 4, so that case is rejected; 2 and 3 need two
        // and one '=' respectively.
        var padding = normalized.Length % 4;
        string text = padding switch
        {
            0 => normalized,
            2 => normalized + "==",
            3 => normalized + "=",
            _ => throw new FormatException("Invalid protocol encoding."),
        };
        byte[] decoded = Convert.FromBase64String(text);
        // Re-encoding and comparing rejects strings with nonzero unused trailing bits, so each
        // byte sequence has exactly one accepted text form.
        if (decoded.Length > maximumBytes || EncodeBase64Url(decoded) != value)
        {
            throw new FormatException("Invalid protocol encoding.");
        }
        return decoded;
    }

    /// <summary>
    /// 32 random bytes encode to 43 characters.
    /// </summary>
    public static string NewNonce() => EncodeBase64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Lowercase hex of a SHA-256 digest, always 64 characters.
    /// </summary>
    public static string DeviceId(ReadOnlySpan<byte> publicKeySpki) =>
        Convert.ToHexStringLower(SHA256.HashData(publicKeySpki));

    public static void RequireP256(ECDsa key)
    {
        var parameters = key.ExportParameters(false);
        // Both the size and the curve OID are checked, because a 256-bit key on another curve
        // would pass the size test alone.
        if (key.KeySize != 256 || parameters.Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
        {
            throw new CryptographicException("The license protocol requires the P-256 curve.");
        }
    }

    public static ECDsa ImportPublicKey(string publicKeySpkiBase64)
    {
        var spki = Convert.FromBase64String(publicKeySpkiBase64);
        if (spki.Length > 256) throw new CryptographicException("Invalid license public key.");
        var key = ECDsa.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(spki, out var bytesRead);
            // Requiring the whole buffer to be consumed rejects trailing bytes after the SPKI
            // structure.
            if (bytesRead != spki.Length) throw new CryptographicException("Invalid license public key.");
            RequireP256(key);
            return key;
        }
        catch
        {
            // The key is disposed on any failure, including the curve check, and the error is
            // rethrown, so callers never receive an unchecked key.
            key.Dispose();
            throw;
        }
    }

    public static SignedEnvelope Sign<T>(T payload, ECDsa privateKey)
    {
        RequireP256(privateKey);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        if (bytes.Length > MaximumPayloadBytes) throw new ArgumentException("License payload is too large.");
        // P1363 format gives a fixed 64-byte r||s signature for P-256, the exact length Verify
        // demands.
        byte[] signature = privateKey.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return new SignedEnvelope(EncodeBase64Url(bytes), EncodeBase64Url(signature));
    }

    public static T Verify<T>(SignedEnvelope envelope, ECDsa publicKey)
    {
        RequireP256(publicKey);
        byte[] bytes = DecodeBase64Url(envelope.Payload, MaximumPayloadBytes);
        byte[] signature = DecodeBase64Url(envelope.Signature, 64);
        // The signature is checked over the decoded bytes before any JSON parsing, so unsigned
        // content never reaches the deserializer.
        if (signature.Length != 64 || !publicKey.VerifyData(bytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        {
            throw new CryptographicException("Invalid license signature.");
        }
        return DeserializeStrict<T>(bytes);
    }

    public static T DeserializeStrict<T>(ReadOnlySpan<byte> bytes)
    {
        // Parsing into a JsonDocument first exposes every property name, so duplicates can be
        // rejected before the typed deserialization.
        using var document = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions { MaxDepth = 8 });
        RejectDuplicates(document.RootElement);
        // A JSON null literal deserializes to null and is turned into an exception.
        return JsonSerializer.Deserialize<T>(bytes, JsonOptions) ?? throw new JsonException("Empty license response.");
    }

    private static void RejectDuplicates(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Ordinal comparison means names differing only in case count as distinct.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new JsonException("Duplicate license field.");
                RejectDuplicates(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray()) RejectDuplicates(item);
        }
    }
}

public sealed record SignedEnvelope(string Payload, string Signature)
{
    /// <summary>
    /// Formatting or logging an envelope prints only the type name, never its payload or signature.
    /// </summary>
    public override string ToString() => "SignedEnvelope";
}

/// <summary>
/// Under JsonOptions these fields serialize with camelCase names, and an incoming payload with any
/// other field fails to deserialize.
/// </summary>
public sealed record LicenseRequestPayload(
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
    /// <summary>
    /// Formatting prints only the type name, never the licence key or other fields.
    /// </summary>
    public override string ToString() => "LicenseRequestPayload";
}
