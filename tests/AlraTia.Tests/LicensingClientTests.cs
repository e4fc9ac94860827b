using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using AlraTia.Stubs.LicenseServer;
using MelleRel.Licensing;
using MelleRel.Licensing.Templates;
using MelleRel.Licensing.Weather;

namespace AlraTia.Tests;

public class LicensingClientTests
{
    /// <summary>
    /// Creates a fresh P-256 key and returns its public half as base64 SPKI; the caller owns the
    /// key and disposes it.
    /// </summary>
    private static string NewKeySpki(out ECDsa key)
    {
        key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    }

    [Fact]
    public async Task RefusalsOfTheServerBecomeTheirCodes()
    {
        using var server = new LicenseServerStandIn();
        server.Start();
        using var device = DeviceCredential.Create();
        using var client = new LicenseApiClient(server.Origin, NewKeySpki(out var key));
        using var weather = new WeatherApiClient(server.Origin);

        var license = await Assert.ThrowsAsync<LicenseApiException>(
            () => client.ActivateAsync("KEY-1", device, "1.0", default));
        var unavailable = await Assert.ThrowsAsync<WeatherUnavailableException>(
            () => weather.FetchAsync("KEY-1", device, "1.0", new(108, new DateOnly(2025, 7, 1)), default));

        Assert.Equal("license_not_found", license.Code);
        Assert.Equal("invalid_license", unavailable.Code);
        key.Dispose();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AnAnswerIsRefusedUnlessTheLicenseKeySignsItForThisRequest(bool forged)
    {
        // The answer echoes the request in every field but one: its signer, or its nonce.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var origin = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(origin.ToString());
        listener.Start();
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string licenseSpki = NewKeySpki(out var key);
        // Serves exactly one request: decodes the signed request, then answers with an envelope
        // built from its fields.
        var answering = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var envelope = JsonSerializer.Deserialize<SignedEnvelope>(context.Request.InputStream, LicenseProtocol.JsonOptions)!;
            var request = LicenseProtocol.DeserializeStrict<LicenseRequestPayload>(
                LicenseProtocol.DecodeBase64Url(envelope.Payload, LicenseProtocol.MaximumPayloadBytes));
            var answer = new LicenseResponsePayload(request.ProtocolVersion, request.Product, "L-1", request.DeviceId,
                forged ? request.Nonce : LicenseProtocol.NewNonce(), request.IssuedAt, 90, "personal_annual", "personal",
                DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(), true);
            JsonSerializer.Serialize(context.Response.OutputStream, LicenseProtocol.Sign(answer, forged ? forger : key), LicenseProtocol.JsonOptions);
            context.Response.Close();
        });
        using var device = DeviceCredential.Create();
        using var client = new LicenseApiClient(origin, licenseSpki);

        // Both variants must fail verification in the client.
        await Assert.ThrowsAsync<CryptographicException>(() => client.ActivateAsync("KEY-1", device, "1.0", default));
        // Waits at most ten seconds for the answering task, so an exception raised inside it is
        // observed, and a hang throws TimeoutException.
        await answering.WaitAsync(TimeSpan.FromSeconds(10));
        key.Dispose();
    }

    [Fact]
    public void TemplatePackageVerifiesOnlyWithItsHashAndPublisherKey()
    {
        byte[] report = [1, 2, 3], cover = [4, 5];
        using var publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The manifest, signed by the publisher, binds the package id and version to the SHA-256
        // of each document.
        var manifest = LicenseProtocol.Sign(new
        {
            PackageId = "mellerel.default",
            Version = "1",
            ReportSha256 = Convert.ToHexStringLower(SHA256.HashData(report)),
            CoverSha256 = Convert.ToHexStringLower(SHA256.HashData(cover)),
        }, publisher);
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, bytes) in new[] { ("report.docx", report), ("cover.docx", cover),
                ("manifest.json", JsonSerializer.SerializeToUtf8Bytes(manifest, LicenseProtocol.JsonOptions)) })
            {
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(bytes);
            }
        }
        byte[] package = buffer.ToArray();
        // The catalog entry carries the SHA-256 of the whole package, checked in addition to the
        // manifest signature.
        var entry = new TemplateCatalogEntry("mellerel.default", "1",
            Convert.ToHexStringLower(SHA256.HashData(package)), "기본 양식");
        string publisherSpki = Convert.ToBase64String(publisher.ExportSubjectPublicKeyInfo());

        var content = VerifiedTemplateContent.Verify(package, entry, publisherSpki);

        Assert.Equal(report, content.ReportBytes.ToArray());
        Assert.Equal(cover, content.CoverBytes.ToArray());
        byte[] changed = (byte[])package.Clone();
        // Changing the last byte no longer matches the catalog hash.
        changed[^1] ^= 1;
        Assert.Throws<CryptographicException>(() => VerifiedTemplateContent.Verify(changed, entry, publisherSpki));
        // A catalog hash that does not match an unchanged package is refused too.
        Assert.Throws<CryptographicException>(() => VerifiedTemplateContent.Verify(
            package, entry with { PackageSha256 = new string('0', 64) }, publisherSpki));
        string otherSpki = NewKeySpki(out var other);
        // A valid package checked against another publisher key fails on the manifest signature.
        Assert.Throws<CryptographicException>(() => VerifiedTemplateContent.Verify(package, entry, otherSpki));
        other.Dispose();
    }

    [Fact]
    public void AttributionNamesTheStationAndTellsADerivedValue()
    {
        var query = new WeatherQuery(108, new DateOnly(2025, 7, 1));

        string observed = WeatherProtocol.Attribution(query, derived: false);
        string derived = WeatherProtocol.Attribution(query, derived: true);

        Assert.Contains("관측소 108", observed);
        Assert.Contains("관측소 108", derived);
        // Only the derived variant mentions processing, so the two texts must differ in that word.
        Assert.Contains("가공", derived);
        Assert.DoesNotContain("가공", observed);
    }
}
