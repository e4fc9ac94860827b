using AlraTia.Core.Domain;

namespace AlraTia.Core.Reports;

/// <summary>
/// Per-photo settings captured for export; Box is nullable so a photo may carry spots without a
/// measurement area.
/// </summary>
public sealed record ReportPhotoSnapshot(
    string SourcePath,
    string TargetName,
    IReadOnlyList<ThermalPoint> Spots,
    ThermalBox? Box,
    string Palette,
    string ScaleMode,
    bool Lining,
    double LiningStrength,
    string LiningWidth,
    bool Shadow,
    double ShadowStrength,
    string ShadowMode);

/// <summary>
/// AmbientTemperature is nullable; CoverTemplatePath is optional even when IncludeCover is set.
/// </summary>
public sealed record ReportExportRequest(
    string CustomerName,
    DateOnly InspectionDate,
    string InspectorName,
    double? AmbientTemperature,
    string? TemplatePath,
    string? CoverTemplatePath,
    string OutputPath,
    bool IncludeCover,
    IReadOnlyList<ReportPhotoSnapshot> Photos);
