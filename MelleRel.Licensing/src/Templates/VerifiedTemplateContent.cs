using System.IO.Compression;
using System.Security.Cryptography;

namespace MelleRel.Licensing.Templates;

/// <summary>
/// The signed list inside a template package: which package it is and the SHA-256 (lowercase hex)
/// of each document.
/// </summary>
internal sealed record TemplatePackageManifest(
    string PackageId,
    string Version,
    string ReportSha256,
    string CoverSha256);

/// <summary>
/// The report body and cover documents of a template package. It exists only after the package
/// has been verified.
/// </summary>
public sealed class VerifiedTemplateContent
{
    public const int MaximumPackageBytes = 16 * 1024 * 1024;

    private VerifiedTemplateContent(byte[] report, byte[] cover)
    {
        ReportBytes = report;
        CoverBytes = cover;
    }

    /// <summary>The report body (.docx).</summary>
    public ReadOnlyMemory<byte> ReportBytes { get; }

    /// <summary>The cover (.docx).</summary>
    public ReadOnlyMemory<byte> CoverBytes { get; }

    /// <summary>
    /// The one check every template path uses. A package is a zip holding "report.docx",
    /// "cover.docx" and "manifest.json", a SignedEnvelope of the TemplatePackageManifest signed
    /// with the publisher's key. The package must hash to entry.PackageSha256, the manifest must
    /// verify with packagePublicKeySpki and name the entry's package id and version, and each
    /// document must hash to the manifest's value. Any failure is a CryptographicException.
    /// </summary>
    public static VerifiedTemplateContent Verify(byte[] package, TemplateCatalogEntry entry, string packagePublicKeySpki)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(entry);
        if (Sha256(package) != entry.PackageSha256)
            throw new CryptographicException("The template package does not match its catalog entry.");
        using var publisher = LicenseProtocol.ImportPublicKey(packagePublicKeySpki);
        try
        {
            using var zip = new ZipArchive(new MemoryStream(package, writable: false), ZipArchiveMode.Read);
            var envelope = LicenseProtocol.DeserializeStrict<SignedEnvelope>(
                Read(zip, "manifest.json"));
            var manifest = LicenseProtocol.Verify<TemplatePackageManifest>(envelope, publisher);
            byte[] report = Read(zip, "report.docx");
            byte[] cover = Read(zip, "cover.docx");
            if (manifest.PackageId != entry.PackageId || manifest.Version != entry.Version
                || Sha256(report) != manifest.ReportSha256 || Sha256(cover) != manifest.CoverSha256)
            {
                throw new CryptographicException("The template package is not the one its manifest signs.");
            }
            return new VerifiedTemplateContent(report, cover);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException
            or System.Text.Json.JsonException or FormatException)
        {
            throw new CryptographicException("The template package is damaged.", exception);
        }
    }

    private static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    private static byte[] Read(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name)
            ?? throw new InvalidDataException($"Template package entry {name} is missing.");
        using var stream = entry.Open();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
