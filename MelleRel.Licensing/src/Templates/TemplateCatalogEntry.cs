namespace MelleRel.Licensing.Templates;

/// <summary>
/// One template package a licence may use. Id, version and hash together name one exact package;
/// "mellerel.default" is the default package.
/// </summary>
public sealed record TemplateCatalogEntry(
    string PackageId,
    string Version,
    string PackageSha256,
    string DisplayName);
