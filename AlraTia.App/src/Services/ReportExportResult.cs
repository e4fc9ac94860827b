/*
 * Two immutable records carry a report export's inputs (names, templates, output path, per-photo
 * callbacks) and its outcome (saved images and failures).
 */
namespace AlraTia.App.Services;

/// <summary>
/// Image encoding and the per-photo temperature callback default to null and may be omitted.
/// </summary>
public sealed record ReportExportOptions(
    string CustomerName,
    string InspectorName,
    double? AmbientTemperature,
    bool IncludeCover,
    MelleRel.Licensing.Templates.VerifiedTemplateContent Templates,
    string OutputPath,
    Func<ViewModels.PhotoViewModel, DateOnly> DateForPhoto,
    ReportImageEncodingOptions? ImageEncoding = null,
    Func<ViewModels.PhotoViewModel, double?>? AmbientTemperatureForPhoto = null);

/// <summary>
/// Cancellation and unprocessed-image count default to false and zero for finished exports.
/// </summary>
public sealed record ReportExportResult(
    string ReportPath,
    string ImageFolder,
    IReadOnlyList<string> SavedImages,
    IReadOnlyList<string> ImageFailures,
    bool WasCancelled = false,
    int UnprocessedImages = 0);
