using MelleRel.Licensing.Templates;
using AlraTia.App.ViewModels;

namespace AlraTia.App.Services;

/// <summary>
/// Export settings; DateForPhoto maps each photo to its date, and ImageEncoding may be left null.
/// </summary>
public sealed record ReportExportOptions(
    string CustomerName,
    string InspectorName,
    double? AmbientTemperature,
    bool IncludeCover,
    VerifiedTemplateContent Templates,
    string OutputPath,
    Func<PhotoViewModel, DateOnly> DateForPhoto,
    ReportImageEncodingOptions? ImageEncoding = null);

/// <summary>
/// Export outcome; WasCancelled and UnprocessedImages default to false and zero when not supplied.
/// </summary>
public sealed record ReportExportResult(
    string ReportPath,
    string ImageFolder,
    IReadOnlyList<string> SavedImages,
    IReadOnlyList<string> ImageFailures,
    bool WasCancelled = false,
    int UnprocessedImages = 0);
