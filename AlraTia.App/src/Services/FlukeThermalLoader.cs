/*
 * Loads a Fluke thermal image either from a raw IS2 file or from a JPEG carrying an IS2 block. The
 * whole file is read into memory, and the IS2 bytes are parsed by FlukeIs2Reader and converted to
 * Celsius. The embedded visible JPEG, if present, is decoded and used with the reported field of
 * view to derive alignment. All work is synchronous and the result comes back as a completed task,
 * with cancellation checked only between steps.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using AlraTia.Core.Domain;
using AlraTia.Core.Fluke;
using AlraTia.Core.Services;

namespace AlraTia.App.Services;

/// <summary>
/// Fluke .is2 파일과 IS2가 내장된 JPEG를 읽는 로더입니다.
/// </summary>
public sealed class FlukeThermalLoader
{
    public Task<LoadedThermalPhoto> LoadAsync(
        string sourcePath,
        ThermalFileKind kind,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var bytes = File.ReadAllBytes(sourcePath);
        byte[] is2;
        AlraTiaMetadata? savedMetadata = null;
        bool standardJpegMetadataSupported = false;
        // Only an edited JPEG is searched for an embedded IS2 block and read for standard
        // metadata. Every other kind passes the file bytes straight to the IS2 reader, and
        // savedMetadata stays null.
        if (kind == ThermalFileKind.FlukeEditedJpeg)
        {
            if (!FlukeJpegEmbedding.TryExtract(bytes, out is2))
            {
                throw new NotThermalImageException("Fluke 원본 데이터가 없는 일반 사진입니다.");
            }
            // 원본 EXIF/XMP는 Fluke 메타데이터 블록이 아닌 바이트열에도 있을 수 있다.
            savedMetadata = JpegMetadataService.Read(sourcePath, out standardJpegMetadataSupported);
        }
        else
        {
            is2 = bytes;
        }
        var image = FlukeIs2Reader.Read(is2);
        cancellationToken.ThrowIfCancellationRequested();

        double[,] temperature = image.ToTemperatures();
        cancellationToken.ThrowIfCancellationRequested();

        BitmapSource? visible = null;
        var visibleBytes = image.VisibleJpeg;
        if (visibleBytes is { Length: > 0 })
        {
            // Decode failures of the listed kinds are logged and leave visible null, which also
            // forces the alignment values below to 0.
            try { visible = DecodeBitmap(visibleBytes); }
            catch (Exception imageEx) when (imageEx is not null and
                (NotSupportedException or FormatException or IOException or ArgumentException or InvalidOperationException or OverflowException or ExternalException))
            { AppLog.Write(imageEx, "Fluke 실화상 해석 실패(열화상은 유지): " + Path.GetFileName(sourcePath)); }
        }

        // 실화상이나 화각 정보가 없으면 정렬값은 모두 0으로 둔다.
        double real2Ir;
        double offsetX;
        double offsetY;
        // Alignment uses the decoded visible image's pixel size, so it is computed only when that
        // image decoded and a field of view was read.
        if (visible is not null && image.VisibleFieldOfView is { } fov)
        {
            (real2Ir, offsetX, offsetY) = fov.ToFlirAlignment(visible.PixelWidth, visible.PixelHeight);
        }
        else
        {
            real2Ir = 0;
            offsetX = 0;
            offsetY = 0;
        }

        // The method is not async, so exceptions raised before this line reach the caller directly
        // instead of being stored in the returned task.
        return Task.FromResult(new LoadedThermalPhoto(
            SourcePath: sourcePath,
            DisplayName: Path.GetFileName(sourcePath),
            TemperatureCelsius: temperature,
            VisibleImage: visible,
            Points: Array.Empty<ThermalPoint>(),
            Box: null,
            CaptureDate: CaptureDate(image.CaptureTime, sourcePath),
            Real2Ir: real2Ir,
            OffsetX: offsetX,
            OffsetY: offsetY,
            VisibleRotationQuarterTurns: 0,
            Metadata: savedMetadata,
            StandardJpegMetadataSupported: standardJpegMetadataSupported));
    }

    /// <summary>
    /// Fluke 카메라 내부 시계가 미설정(2000년 이전)이거나 현재보다 이틀 넘게 미래 날짜면 null을 돌려준다.
    /// </summary>
    private static DateOnly? CaptureDate(DateTime? capture, string sourcePath)
    {
        // The two-day margin is measured against the local clock. Rejected values are logged with
        // the file name, and accepted ones keep only their date part.
        if (capture is not { } value)
        {
            return null;
        }
        if (value.Year < 2000 || value > DateTime.Now.AddDays(2))
        {
            AppLog.Info($"Fluke 촬영일 사용 안 함(카메라 시계 확인 필요): {Path.GetFileName(sourcePath)} {value:yyyy-MM-dd}");
            return null;
        }
        return DateOnly.FromDateTime(value);
    }

    /// <summary>
    /// OnLoad reads all pixels before the stream is disposed, and Freeze lets the bitmap be used
    /// off the thread that created it.
    /// </summary>
    private static BitmapSource DecodeBitmap(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
