namespace AlraTia.App.Services;

public enum ReportImageFormat
{
    Png,
    Jpeg
}

/// <summary>
/// How the report's thermal and real images are encoded. A null options value means PNG.
/// </summary>
public sealed record ReportImageEncodingOptions(ReportImageFormat Format);
