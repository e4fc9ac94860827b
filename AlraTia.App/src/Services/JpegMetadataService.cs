using System.IO;
using System.Text.Json;
using AlraTia.Core.Domain;
using AlraTia.Core.Fluke;

namespace AlraTia.App.Services;

/// <summary>
/// Reads and writes the app's edit record (AlraTiaMetadata) as UTF-8 JSON in its own APP10
/// segment ("ALRATIA\0" signature), which ordinary decoders skip. APP10 is used by neither the
/// FLIR data (APP1, "FLIR\0"), EXIF/XMP (APP1), ICC (APP2) nor the Fluke carrier (APP9).
/// Pure byte work, so it runs without WPF.
/// </summary>
public static class JpegMetadataService
{
    public const byte Marker = 0xEA;
    private static ReadOnlySpan<byte> Signature => "ALRATIA\0"u8;

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true
    };

    /// <summary>
    /// Never throws. Returns null when the file holds no record (or cannot be read), and a record
    /// with IsUnreadable set when it holds one that cannot be read. standardJpegMetadataSupported
    /// tells whether the file is a JPEG.
    /// </summary>
    public static AlraTiaMetadata? Read(string path, out bool standardJpegMetadataSupported)
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            standardJpegMetadataSupported = false;
            return null;
        }
        return Read(bytes, out standardJpegMetadataSupported);
    }

    public static AlraTiaMetadata? Read(ReadOnlySpan<byte> jpeg, out bool standardJpegMetadataSupported)
    {
        standardJpegMetadataSupported = jpeg is [0xFF, 0xD8, ..];
        foreach (var (marker, offset, length) in FlukeJpegEmbedding.JpegSegments(jpeg))
        {
            var payload = jpeg.Slice(offset, length);
            if (marker != Marker || !payload.StartsWith(Signature)) continue;
            try
            {
                return JsonSerializer.Deserialize<AlraTiaMetadata>(payload[Signature.Length..], Options)
                    ?? AlraTiaMetadata.Unreadable;
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException)
            {
                return AlraTiaMetadata.Unreadable;
            }
        }
        return null;
    }

    public static AlraTiaMetadata CreateMetadata(
        string location,
        string target,
        IReadOnlyList<ThermalPoint> spots,
        ThermalBox? box,
        int rotation,
        string palette,
        string scaleMode,
        bool lining,
        double liningStrength,
        string liningWidth,
        bool shadow,
        double shadowStrength,
        string shadowMode,
        bool orientationNormalized,
        double overlayAlignment,
        double overlayAlignmentX,
        double overlayAlignmentY,
        bool previewScaleBar,
        JsonElement? weatherRegion,
        string? gradeSelection = default) =>
        new()
        {
            Location = location,
            Target = target,
            Spots = spots.Select(spot => new[] { spot.X, spot.Y }).ToArray(),
            Box = box is { } value ? [value.X1, value.Y1, value.X2, value.Y2] : null,
            Rotation = rotation,
            Palette = palette,
            ScaleMode = scaleMode,
            Lining = lining,
            LiningStrength = liningStrength,
            LiningWidth = liningWidth,
            Shadow = shadow,
            ShadowStrength = shadowStrength,
            ShadowMode = shadowMode,
            OrientationNormalized = orientationNormalized,
            OverlayAlignment = overlayAlignment,
            OverlayAlignmentX = overlayAlignmentX,
            OverlayAlignmentY = overlayAlignmentY,
            PreviewScaleBar = previewScaleBar,
            WeatherRegion = weatherRegion,
            GradeSelection = gradeSelection
        };

    /// <summary>
    /// Returns a copy of the JPEG with the record in its own segment, after the leading APPn
    /// segments (JFIF, EXIF), preceded by the carried segments (complete segments from FF, such as
    /// the source's FLIR APP1 segments or FlukeJpegEmbedding.CreateSegments).
    /// </summary>
    public static byte[] Write(byte[] jpeg, AlraTiaMetadata metadata, IReadOnlyList<byte[]>? carriedSegments = null)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(metadata, Options);
        // The length field counts itself and the payload, and holds at most 65,535.
        int length = 2 + Signature.Length + json.Length;
        if (length > ushort.MaxValue)
        {
            throw new InvalidDataException("편집 정보가 너무 커서 JPEG에 넣을 수 없습니다.");
        }

        int insert = 2;
        foreach (var (marker, offset, payloadLength) in FlukeJpegEmbedding.JpegSegments(jpeg))
        {
            if (marker is < 0xE0 or > 0xEF) break;
            insert = offset + payloadLength;
        }

        using var output = new MemoryStream(jpeg.Length + length + 2);
        output.Write(jpeg, 0, insert);
        foreach (var carried in carriedSegments ?? [])
        {
            output.Write(carried);
        }
        output.Write([0xFF, Marker, (byte)(length >> 8), (byte)length]);
        output.Write(Signature);
        output.Write(json);
        output.Write(jpeg, insert, jpeg.Length - insert);
        return output.ToArray();
    }

    /// <summary>
    /// The EXIF and FLIR APP1 segments of a JPEG, each complete from its FF marker, in file order.
    /// EXIF carries the source's orientation, which a normalized record's rotation counts from.
    /// </summary>
    public static IReadOnlyList<byte[]> FlirSegments(byte[] jpeg) =>
        FlukeJpegEmbedding.JpegSegments(jpeg)
            .Where(segment => segment.Marker == 0xE1
                && (jpeg.AsSpan(segment.PayloadOffset, segment.PayloadLength).StartsWith("FLIR\0"u8)
                    || jpeg.AsSpan(segment.PayloadOffset, segment.PayloadLength).StartsWith("Exif\0\0"u8)))
            .Select(segment => jpeg[(segment.PayloadOffset - 4)..(segment.PayloadOffset + segment.PayloadLength)])
            .ToArray();
}
