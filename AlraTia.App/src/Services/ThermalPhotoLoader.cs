using AlraTia.Core.Services;

namespace AlraTia.App.Services;

/// <summary>
/// Loads any supported thermal photo: FLIR radiometric JPEGs through ExifTool, Fluke IS2 files
/// (both containers) and JPEGs carrying one through the Fluke reader. Other files are refused with
/// NotThermalImageException. Safe for several loads at once.
/// </summary>
public sealed class ThermalPhotoLoader
{
    private readonly ExifToolThermalLoader _flir = new();
    private readonly FlukeThermalLoader _fluke = new();

    /// <summary>Checks ExifTool, which FLIR photos need, before a batch of loads.</summary>
    public Task CheckAvailabilityAsync(CancellationToken cancellationToken = default) =>
        _flir.CheckAvailabilityAsync(cancellationToken);

    public Task<LoadedThermalPhoto> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var kind = ThermalFileDetector.Detect(path);
        return kind switch
        {
            ThermalFileKind.FlirJpeg => _flir.LoadAsync(path, cancellationToken),
            ThermalFileKind.FlukeIs2 or ThermalFileKind.FlukeIs2Legacy or ThermalFileKind.FlukeEditedJpeg =>
                _fluke.LoadAsync(path, kind, cancellationToken),
            _ => throw new NotThermalImageException("열화상 온도 데이터가 없는 일반 사진입니다.")
        };
    }
}
