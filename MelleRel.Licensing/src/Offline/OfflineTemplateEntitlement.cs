using MelleRel.Licensing.Templates;

namespace MelleRel.Licensing.Offline;

/// <summary>
/// A template package an offline decision entitles the licence to: the package named by id,
/// version and hash, its display name, and the path it is downloaded from on the package host.
/// </summary>
public sealed record OfflineTemplateEntitlement(
    string PackageId,
    string Version,
    string PackageSha256,
    string DisplayName,
    string DownloadPath)
{
    public TemplateCatalogEntry ToCatalogEntry() => new(PackageId, Version, PackageSha256, DisplayName);
}
