using System.IO;
using System.Text.Json;
using AlraTia.Core.Domain;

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
    /// tells whether the file's JPEG header segments could be walked cleanly.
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
        standardJpegMetadataSupported = TryReadHeader(jpeg, out var segments);
        foreach (var segment in segments)
        {
            var payload = jpeg[segment.PayloadStart..segment.End];
            if (segment.Marker != Marker || !payload.StartsWith(Signature)) continue;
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
    /// the source's FLIR APP1 segments or FlukeJpegEmbedding.CreateSegments). A record already in
    /// the JPEG is replaced. Throws InvalidDataException when the JPEG header cannot be walked.
    /// </summary>
    public static byte[] Write(byte[] jpeg, AlraTiaMetadata metadata, IReadOnlyList<byte[]>? carriedSegments = null)
    {
        if (!TryReadHeader(jpeg, out var segments))
        {
            throw new InvalidDataException("편집 정보를 넣을 JPEG 구조를 읽지 못했습니다.");
        }
        var json = JsonSerializer.SerializeToUtf8Bytes(metadata, Options);
        // The length field counts itself and the payload, and holds at most 65,535.
        int length = 2 + Signature.Length + json.Length;
        if (length > ushort.MaxValue)
        {
            throw new InvalidDataException("편집 정보가 너무 커서 JPEG에 넣을 수 없습니다.");
        }

        int insert = 2;
        foreach (var segment in segments)
        {
            if (segment.Marker is < 0xE0 or > 0xEF) break;
            insert = segment.End;
        }
        var replaced = segments
            .Where(segment => segment.Marker == Marker && jpeg.AsSpan(segment.PayloadStart).StartsWith(Signature))
            .ToList();

        using var output = new MemoryStream(jpeg.Length + length + 2);
        CopySkipping(output, jpeg, 0, insert, replaced);
        foreach (var carried in carriedSegments ?? [])
        {
            output.Write(carried);
        }
        output.Write([0xFF, Marker, (byte)(length >> 8), (byte)length]);
        output.Write(Signature);
        output.Write(json);
        CopySkipping(output, jpeg, insert, jpeg.Length, replaced);
        return output.ToArray();
    }

    /// <summary>The FLIR APP1 segments of a JPEG, each complete from its FF marker, in file order.</summary>
    public static IReadOnlyList<byte[]> FlirSegments(byte[] jpeg)
    {
        TryReadHeader(jpeg, out var segments);
        return segments
            .Where(segment => segment.Marker == 0xE1 && jpeg.AsSpan(segment.PayloadStart, segment.End - segment.PayloadStart).StartsWith("FLIR\0"u8))
            .Select(segment => (byte[])[0xFF, 0xE1, .. jpeg.AsSpan(segment.PayloadStart - 2, segment.End - segment.PayloadStart + 2)])
            .ToArray();
    }

    private static void CopySkipping(MemoryStream output, byte[] jpeg, int from, int to, List<Segment> skipped)
    {
        foreach (var segment in skipped)
        {
            if (segment.Start < from || segment.Start >= to) continue;
            output.Write(jpeg, from, segment.Start - from);
            from = segment.End;
        }
        output.Write(jpeg, from, to - from);
    }

    private readonly record struct Segment(byte Marker, int Start, int PayloadStart, int End);

    /// <summary>
    /// Walks the segments from SOI up to SOS or EOI. True when the walk reaches one of them; false
    /// for data that is not a JPEG or whose segment chain is broken (the segments before the
    /// break are still listed).
    /// </summary>
    private static bool TryReadHeader(ReadOnlySpan<byte> jpeg, out List<Segment> segments)
    {
        segments = new List<Segment>();
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) return false;
        int position = 2;
        while (position < jpeg.Length && jpeg[position] == 0xFF)
        {
            int start = position;
            while (position < jpeg.Length && jpeg[position] == 0xFF) position++;
            if (position >= jpeg.Length) return false;
            byte marker = jpeg[position++];
            if (marker is 0xD9 or 0xDA) return true;
            // TEM and restart markers carry no length field.
            if (marker == 0x01 || marker is >= 0xD0 and <= 0xD7) continue;
            if (position + 2 > jpeg.Length) return false;
            int length = (jpeg[position] << 8) | jpeg[position + 1];
            if (length < 2 || position + length > jpeg.Length) return false;
            segments.Add(new Segment(marker, start, position + 2, position + length));
            position += length;
        }
        return false;
    }
}
