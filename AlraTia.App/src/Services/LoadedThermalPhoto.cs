using System.Windows.Media.Imaging;
using AlraTia.Core.Domain;

namespace AlraTia.App.Services;

/// <summary>
/// One thermal photo as a loader read it. The view model reads the values under its own names
/// (FilePath, Temperatures, CameraSpots, ...), given below over the same values.
/// </summary>
public sealed record LoadedThermalPhoto(
    string SourcePath,
    string DisplayName,
    double[,] TemperatureCelsius,
    BitmapSource? VisibleImage,
    IReadOnlyList<ThermalPoint> Points,
    ThermalBox? Box,
    DateOnly? CaptureDate,
    double Real2Ir,
    double OffsetX,
    double OffsetY,
    int VisibleRotationQuarterTurns,
    AlraTiaMetadata? Metadata,
    bool StandardJpegMetadataSupported)
{
    public string FilePath => SourcePath;
    public string FileName => DisplayName;
    public double[,] Temperatures => TemperatureCelsius;
    public BitmapSource? RealImage => VisibleImage;
    public double RealToIr => Real2Ir;
    public IReadOnlyList<ThermalPoint> CameraSpots => Points;
    public ThermalBox? CameraBox => Box;
    public int SourceOrientationQuarterTurns => VisibleRotationQuarterTurns;

    /// <summary>The app's saved edits, or null when there are none or they could not be read.</summary>
    public AlraTiaMetadata? SavedMetadata => Metadata is { IsUnreadable: false } ? Metadata : null;

    /// <summary>The photo carries the app's edit record, but it could not be read.</summary>
    public bool HasUnreadableEditMetadata => Metadata is { IsUnreadable: true };
}
