using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace MelleRel.Licensing;

/// <summary>
/// Fields every signed answer of the licence service echoes from its request.
/// </summary>
internal interface ISignedAnswer
{
    int ProtocolVersion { get; }
    string Product { get; }
    string DeviceId { get; }
    string Nonce { get; }
    long IssuedAt { get; }
}

/// <summary>
/// The wire format shared by the clients: a request is POSTed to a path of the API origin as
/// SignedEnvelope JSON; a refusal is a non-2xx answer carrying {"error":"code"}.
/// </summary>
internal static class LicenseHttp
{
    internal static HttpClient CreateClient(Uri apiOrigin) =>
        // Redirects are not followed, so answers only ever come from the configured origin.
        new(new SocketsHttpHandler { AllowAutoRedirect = false })
        {
            BaseAddress = apiOrigin,
            Timeout = TimeSpan.FromSeconds(30),
        };

    internal static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    internal static async Task<byte[]> PostAsync(HttpClient http, string path, SignedEnvelope request,
        Func<string, Exception> refusal, CancellationToken cancellationToken)
    {
        using var content = new ByteArrayContent(
            JsonSerializer.SerializeToUtf8Bytes(request, LicenseProtocol.JsonOptions));
        content.Headers.ContentType = new("application/json");
        using var response = await http.PostAsync(path, content, cancellationToken).ConfigureAwait(false);
        byte[] body = await ReadCappedAsync(response.Content, LicenseProtocol.MaximumEnvelopeBytes,
            cancellationToken).ConfigureAwait(false) ?? throw refusal("invalid_response");
        if (!response.IsSuccessStatusCode) throw refusal(RefusalCode(response.StatusCode, body));
        return body;
    }

    /// <summary>Gives null when the body is longer than maximumBytes.</summary>
    internal static async Task<byte[]?> ReadCappedAsync(HttpContent content, int maximumBytes,
        CancellationToken cancellationToken)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16384];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > maximumBytes) return null;
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Verifies a 2xx answer with the licence key before any field is read, then checks that it
    /// answers this request: same protocol, product, device and nonce, and a server time within
    /// RequestFreshnessSeconds of the request's.
    /// </summary>
    internal static T VerifyAnswer<T>(byte[] body, ECDsa licenseKey, string deviceId, string nonce, long issuedAt)
        where T : ISignedAnswer
    {
        var answer = LicenseProtocol.Verify<T>(LicenseProtocol.DeserializeStrict<SignedEnvelope>(body), licenseKey);
        RequireEcho(answer, deviceId, nonce, issuedAt);
        return answer;
    }

    internal static void RequireEcho(ISignedAnswer answer, string deviceId, string nonce, long issuedAt)
    {
        if (answer.ProtocolVersion != LicenseProtocol.Version || answer.Product != LicenseProtocol.Product
            || answer.DeviceId != deviceId || answer.Nonce != nonce)
        {
            throw new CryptographicException("The license answer does not match the request.");
        }
        if (Math.Abs(answer.IssuedAt - issuedAt) > LicenseProtocol.RequestFreshnessSeconds)
        {
            throw new LicenseApiException("clock_skew");
        }
    }

    private static string RefusalCode(HttpStatusCode status, byte[] body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String
                && error.GetString() is { Length: > 0 } code)
            {
                return code;
            }
        }
        catch (JsonException)
        {
        }
        return status == HttpStatusCode.TooManyRequests ? "rate_limited" : "service_unavailable";
    }
}
