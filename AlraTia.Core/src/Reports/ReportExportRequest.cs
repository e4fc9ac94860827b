using AlraTia.Core.Domain;

namespace AlraTia.Core.Reports;

/// <summary>One photo to place in a report, with its regions and display settings.</summary>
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

/// <summary>Explicit export inputs: no document or selected index.</summary>
public sealed record ReportExportRequest(
    string CustomerName,
    DateOnly InspectionDate,
    string InspectorName,
    double? AmbientTemperature,
    string TemplatePath,
    string? CoverTemplatePath,
    string OutputPath,
    bool IncludeCover,
    IReadOnlyList<ReportPhotoSnapshot> Photos);
