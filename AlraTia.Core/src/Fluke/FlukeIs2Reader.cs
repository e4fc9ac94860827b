/*
 * Converts a Fluke IS2 byte array into a FlukeIs2Image. Files whose first eight bytes match the
 * legacy pattern go to FlukeLegacyIs2Reader. Other files must be ZIP archives, whose calibration,
 * IR info and raw IR entries are required. The protobuf-encoded entries are decoded with
 * FlukeProtobuf into a calibration curve, a count grid, emissivity, background and transmission.
 * When the raw data's header tag is not one of the verified signatures, temperatures computed from
 * the curve must match the camera's recorded min, max and average before the image is accepted.
 * Capture time, the largest visible JPEG, its field of view and the serial number are optional and
 * fall back to null or empty.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace AlraTia.Core.Fluke;

/// <summary>Reads verified Fluke IS2 variants: the legacy binary container first, then the ZIP container. Any layout that has not been verified is rejected with an explicit “not supported yet” error instead of a guess.</summary>
public static class FlukeIs2Reader
{
    /// <summary>
    /// Raw IR data starting with either of these five-byte tags is accepted without cross-checking
    /// against the camera summary.
    /// </summary>
    private static readonly byte[][] VerifiedHeaderSignatures = [[1, (byte)'R', (byte)'I', (byte)'M', (byte)'T'], [1, (byte)'B', (byte)'S', (byte)'C', (byte)'e']];
    /// <summary>
    /// Checks for the standard ZIP local-file-header magic "PK\x03\x04".
    /// </summary>
    public static bool IsZipContainer(ReadOnlySpan<byte> header) =>
        header.Length >= 4 && header[0] == 0x50 && header[1] == 0x4b && header[2] == 0x03 && header[3] == 0x04;

    /// <summary>
    /// Only an exact match of all eight leading bytes counts; shorter input is never legacy.
    /// </summary>
    public static bool IsLegacyContainer(ReadOnlySpan<byte> header) =>
        header.Length >= 8 && header[..8].SequenceEqual(stackalloc byte[] { 0, 1, 0, 1, 0, 0, 0, 0 });

    public static FlukeIs2Image Read(byte[] is2)
    {
        // The legacy test runs first because a legacy file would also fail the ZIP magic check.
        if (IsLegacyContainer(is2)) return FlukeLegacyIs2Reader.Read(is2);
        if (!IsZipContainer(is2)) throw new InvalidDataException("Fluke IS2 파일이 아닙니다.");

        ZipArchive archive;
        // The MemoryStream is read-only over the caller's array; ZipArchive's own
        // InvalidDataException is rethrown with a readable message while keeping the cause.
        try { archive = new ZipArchive(new MemoryStream(is2, false), ZipArchiveMode.Read); }
        catch (InvalidDataException error) { throw new InvalidDataException("Fluke IS2 파일이 손상되어 열 수 없습니다.", error); }
        using (archive)
        {
            var calibrationBytes = ReadEntry(archive, CalibrationEntry);
            // A missing calibration entry is reported differently when a CalTempDataRex entry
            // exists, so that unverified variant is not described as lacking calibration.
            if (calibrationBytes is null)
                throw new FlukeFormatNotSupportedException(archive.GetEntry("CalTempDataRex.gpbenc") is not null
                    ? "이 Fluke 카메라의 보정 방식(CalTempDataRex)은 아직 검증 전이라 불러오지 않았습니다. 원본 파일을 보내주시면 지원을 추가하겠습니다."
                    : "Fluke IS2 파일에 보정 정보가 없어 온도를 계산할 수 없습니다.");
            var irInfoBytes = ReadEntry(archive, IrInfoEntry)
                ?? throw new FlukeFormatNotSupportedException("Fluke IS2 파일에 열화상 정보(IRImageInfo)가 없습니다.");
            var irData = ReadEntry(archive, IrDataEntry)
                ?? throw new FlukeFormatNotSupportedException("Fluke IS2 파일에 열화상 원시값(IR.data)이 없습니다.");

            var curve = ParseCalibration(calibrationBytes);
            var irInfo = FlukeProtobuf.Parse(irInfoBytes);
            var (width, height, rawCounts, usesKnownHeader) = ParseCounts(irInfo, irData);
            var emissivity = Float(irInfo, 10) ?? throw new FlukeFormatNotSupportedException("Fluke IS2 파일에 방사율 정보가 없습니다.");
            var background = Float(irInfo, 11) ?? throw new FlukeFormatNotSupportedException("Fluke IS2 파일에 배경 온도 정보가 없습니다.");
            // Field 12 is optional; without it the transmission factor 1 is passed on unchanged.
            var transmission = Float(irInfo, 12) ?? 1;
            // Only unverified header tags reach this check; verified tags are trusted without a
            // camera summary.
            if (!usesKnownHeader) EnsureMatchesCameraSummary(archive, rawCounts, curve, emissivity, background, transmission);
            // The protobuf timestamp takes precedence; the JSON properties date is only a
            // fallback.
            var capturedAt = ParseCaptureTime(irInfo) ?? ParsePropertiesCaptureTime(archive);
            var (visible, visibleFieldOfView) = ReadVisible(archive);
            var serial = ParseSerial(archive);

            return new FlukeIs2Image(width, height, rawCounts, curve, emissivity, background, transmission, capturedAt, visible, visibleFieldOfView, serial);
        }
    }

    private static FlukeCalibrationCurve ParseCalibration(byte[] bytes)
    {
        // Exactly one table (field 3, length-delimited) is accepted; zero and several are rejected
        // with separate messages.
        var tables = FlukeProtobuf.Parse(bytes).Where(static field => field.Number is 3 && field.Type == FlukeProtobuf.WireType.LengthDelimited).ToArray();
        if (tables.Length != 1)
            throw new FlukeFormatNotSupportedException(tables.Length == 0
                ? "Fluke 보정표를 찾지 못했습니다."
                : "보정표가 여러 개인 Fluke 카메라 형식은 아직 검증 전이라 불러오지 않았습니다. 원본 파일을 보내주시면 지원을 추가하겠습니다.");

        var segments = new List<FlukeCalibrationSegment>();
        foreach (var field in FlukeProtobuf.Parse(tables[0].Bytes))
        {
            // Only field 9 sub-messages are segments; other fields of the table are ignored.
            if (field.Number != 9 || field.Type != FlukeProtobuf.WireType.LengthDelimited) continue;
            var values = new Dictionary<int, double>();
            foreach (var child in FlukeProtobuf.Parse(field.Bytes))
                if (child.Type == FlukeProtobuf.WireType.Fixed32) values.TryAdd(child.Number, child.Float32);
            // Fields 1 to 5 become t0, t1, a, b and c in that order; a segment missing any of them
            // rejects the whole file.
            if (!values.TryGetValue(1, out var t0) || !values.TryGetValue(2, out var t1) || !values.TryGetValue(3, out var a) || !values.TryGetValue(4, out var b) || !values.TryGetValue(5, out var c))
                throw new FlukeFormatNotSupportedException("Fluke 보정표 구간 형식이 예상과 다릅니다.");
            // A segment is dropped only when all three coefficients are within 1e-6 of zero; if
            // any one is larger it is kept.
            if (!(Math.Abs(a) <= PlaceholderCoefficientLimit) || !(Math.Abs(b) <= PlaceholderCoefficientLimit) || !(Math.Abs(c) <= PlaceholderCoefficientLimit))
                segments.Add(new FlukeCalibrationSegment(t0, t1, a, b, c));
        }
        if (segments.Count == 0) throw new FlukeFormatNotSupportedException("Fluke 보정표에 구간 정보가 없습니다.");
        return new FlukeCalibrationCurve(segments);
    }

    private static void EnsureMatchesCameraSummary(ZipArchive archive, ushort[,] counts, FlukeCalibrationCurve calibration, double emissivity, double background, double transmission)
    {
        if (ReadCameraSummary(archive) is not { } expected)
            throw new FlukeFormatNotSupportedException("처음 보는 Fluke 카메라 형식이고, 파일에 카메라 기록값이 없어 온도를 확인할 수 없어 불러오지 않았습니다. 원본 파일과 카메라 모델명을 보내주시면 지원을 추가하겠습니다.");
        // Temperatures are recomputed exactly as a caller would, then reduced to min, max and
        // average for comparison.
        var temperatures = FlukeRadiometry.ToTemperatures(counts, calibration, emissivity, background, transmission);
        var minimum = double.MaxValue; var maximum = double.MinValue; var total = 0d;
        foreach (var value in temperatures)
        {
            // Setting minimum to NaN makes the comparison below fail, because !(NaN <= tolerance)
            // is true, so any non-finite temperature rejects the file.
            if (!double.IsFinite(value)) { minimum = double.NaN; break; }
            minimum = Math.Min(minimum, value); maximum = Math.Max(maximum, value); total += value;
        }
        // The divisor is never zero: ParseCounts yields at least 16 columns and at least 1 row.
        var average = total / temperatures.Length;
        if (!(Math.Abs(minimum - expected.Min) <= CameraSummaryTolerance)
            || !(Math.Abs(maximum - expected.Max) <= CameraSummaryTolerance)
            || !(Math.Abs(average - expected.Average) <= CameraSummaryTolerance))
            throw new FlukeFormatNotSupportedException("처음 보는 Fluke 카메라 형식이고, 계산한 온도가 카메라 기록값과 달라 불러오지 않았습니다. 원본 파일과 카메라 모델명을 보내주시면 지원을 추가하겠습니다.");
    }

    private static (double Min, double Max, double Average)? ReadCameraSummary(ZipArchive archive)
    {
        if (ReadEntry(archive, PropertiesEntry) is not { } bytes) return null;
        try
        {
            using var document = JsonDocument.Parse(DecodeText(bytes));
            double? Number(string name)
            {
                // The camera stores these numbers as JSON strings, sometimes with embedded quotes
                // or spaces, hence the Trim; non-string, unparsable or non-finite values count as
                // absent.
                if (!document.RootElement.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String
                    || !double.TryParse(value.GetString()?.Trim('"', ' '), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                    || !double.IsFinite(parsed)) return null;
                return parsed;
            }
            // All three values must be present on an object root, otherwise no summary is returned
            // and the caller rejects the file.
            return document.RootElement.ValueKind == JsonValueKind.Object && Number("IRPROP_THERMAL_IMAGE_MIN_TEMP_C") is { } min
                && Number("IRPROP_THERMAL_IMAGE_MAX_TEMP_C") is { } max && Number("IRPROP_THERMAL_IMAGE_AVG_TEMP_C") is { } average
                ? (min, max, average) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Accepts any tag shaped like the verified ones: a 1 byte followed by four ASCII letters or
    /// digits.
    /// </summary>
    private static bool LooksLikeHeaderTag(ReadOnlySpan<byte> data)
    {
        if (data.Length < 5 || data[0] != 1) return false;
        foreach (var value in data.Slice(1, 4))
            if (!char.IsAsciiLetterOrDigit((char)value)) return false;
        return true;
    }

    private static (int Width, int Height, ushort[,] Counts, bool UsesKnownHeader) ParseCounts(IReadOnlyList<FlukeProtobuf.Field> irInfo, byte[] data)
    {
        var width = Signed(irInfo, 4) ?? 0; var height = Signed(irInfo, 5) ?? 0;
        // Size check example: width 320 and height 241 require exactly 320 × 241 × 2 = 154,240
        // bytes of 16-bit samples, including the header row.
        if (width is < 16 or > 4096 || height is < 2 or > 4097 || width * height * 2 != data.Length)
            throw new FlukeFormatNotSupportedException("Fluke 열화상 원시값 크기가 검증한 형식과 다릅니다.");
        var knownHeader = VerifiedHeaderSignatures.Any(signature => data.AsSpan().StartsWith(signature));
        // Data with an unknown but plausible tag continues with knownHeader false, which makes
        // Read verify temperatures against the camera summary.
        if (!knownHeader && !LooksLikeHeaderTag(data))
        {
            throw new FlukeFormatNotSupportedException("Fluke 열화상 원시값 머리말이 검증한 형식과 다릅니다.");
        }
        const int headerRows = 1;
        var rows = (int)height - headerRows;
        var counts = new ushort[rows, (int)width];
        // The first row of width × 2 bytes holds the header tag and is skipped, so the returned
        // height is one less than the declared height.
        var offset = headerRows * (int)width * 2;
        for (var row = 0; row < rows; row++)
            for (var column = 0; column < width; column++)
            {
                // Each sample is an unsigned 16-bit little-endian value, read row by row.
                counts[row, column] = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset, 2));
                offset += 2;
            }
        return ((int)width, rows, counts, knownHeader);
    }

    private static DateTime? ParseCaptureTime(IReadOnlyList<FlukeProtobuf.Field> irInfo)
    {
        if (FlukeProtobuf.Find(irInfo, 3) is not { Type: FlukeProtobuf.WireType.LengthDelimited } time) return null;
        // For each varint field number only the first occurrence is kept.
        var values = FlukeProtobuf.Parse(time.Bytes).Where(value => value.Type == FlukeProtobuf.WireType.Varint)
            .GroupBy(value => value.Number).ToDictionary(group => group.Key, group => group.First().Signed);
        // Year and month are range-checked before DaysInMonth is called, and short-circuiting
        // keeps it from throwing on invalid values.
        if (!values.TryGetValue(1, out var millisecond) || !values.TryGetValue(2, out var day) || !values.TryGetValue(3, out var month) || !values.TryGetValue(4, out var year)
            || year is < 1 or > 9999 || month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth((int)year, (int)month) || millisecond is < 0 or >= 24L * 60 * 60 * 1000)
            return null;
        // Field 1 is milliseconds since midnight, so 45,296,000 gives 12:34:56 on the given date.
        return new DateTime((int)year, (int)month, (int)day, 0, 0, 0, DateTimeKind.Unspecified).AddMilliseconds(millisecond);
    }

    private static DateTime? ParsePropertiesCaptureTime(ZipArchive archive)
    {
        if (ReadEntry(archive, PropertiesEntry) is not { } bytes) return null;
        try
        {
            using var document = JsonDocument.Parse(DecodeText(bytes));
            if (document.RootElement.TryGetProperty("IRPROP_THERMAL_IMAGE_CAPTURE_DATE_TIME", out var value)
                && value.ValueKind == JsonValueKind.String
                && DateTime.TryParseExact(value.GetString()?.Trim('"', ' ') ?? string.Empty, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var capturedAt))
                return capturedAt;
        }
        catch (JsonException) { }
        return null;
    }

    private static (byte[]? Bytes, FlukeVisibleFieldOfView? FieldOfView) ReadVisible(ZipArchive archive)
    {
        // Candidates are JPEGs under Images/Main, ordered by pixel area parsed from their names,
        // with uncompressed length breaking ties; names that yield (0, 0) sort last.
        var entries = archive.Entries
            .Where(entry => entry.FullName.StartsWith("Images/Main/", StringComparison.OrdinalIgnoreCase) && entry.FullName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
            .Select(entry => (Entry: entry, Size: SizeFromName(entry.Name)))
            .OrderByDescending(item => (long)item.Size.Width * item.Size.Height).ThenByDescending(item => item.Entry.Length).ToArray();
        if (entries.Length == 0) return (null, null);
        var entry = entries[0];
        byte[]? visible;
        // A failed read of the visible image returns no image and no field of view, rather than
        // failing the whole IS2 read.
        try { visible = ReadEntry(archive, entry.Entry.FullName); }
        catch (Exception error) when (error is IOException or InvalidDataException or NotSupportedException) { return (null, null); }
        FlukeVisibleFieldOfView? fieldOfView = null;
        try
        {
            if (ReadEntry(archive, VisibleInfoEntry) is { } bytes)
            {
                var fields = FlukeProtobuf.Parse(bytes);
                // The field of view is kept only when the pan size is 1 to 20,000 pixels per side
                // and the optical rectangle lies fully inside it; otherwise it stays null while
                // the image is still returned.
                if (Signed(fields, 1) is { } panWidth and > 0 and <= 20_000 && Signed(fields, 2) is { } panHeight and > 0 and <= 20_000
                    && Signed(fields, 15) is { } opticalX and >= 0 && Signed(fields, 16) is { } opticalY and >= 0
                    && Signed(fields, 17) is { } opticalWidth and > 0 && Signed(fields, 18) is { } opticalHeight and > 0
                    && opticalX + opticalWidth <= panWidth && opticalY + opticalHeight <= panHeight)
                    fieldOfView = new FlukeVisibleFieldOfView((int)opticalX, (int)opticalY, (int)opticalWidth, (int)opticalHeight, (int)panWidth, (int)panHeight);
            }
        }
        catch (Exception error) when (error is IOException or InvalidDataException or NotSupportedException) { fieldOfView = null; }
        return (visible, fieldOfView);
    }

    private static (int Width, int Height) SizeFromName(string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        // An eight-character stem is read as two four-digit hex numbers, e.g. "05000400" gives
        // 1280 × 1024; any other name gives (0, 0).
        return stem.Length == 8
            && int.TryParse(stem[..4], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var width)
            && int.TryParse(stem[4..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var height)
                ? (width, height)
                : (0, 0);
    }

    private static string ParseSerial(ZipArchive archive)
    {
        if (ReadEntry(archive, CameraInfoEntry) is not { } bytes) return string.Empty;
        // Field 23 is decoded as UTF-8 and trimmed; an absent field, the wrong wire type or an
        // InvalidDataException yields an empty serial.
        try { return FlukeProtobuf.Find(FlukeProtobuf.Parse(bytes), 23) is { Type: FlukeProtobuf.WireType.LengthDelimited } value ? Encoding.UTF8.GetString(value.Bytes.Span).Trim() : string.Empty; }
        catch (InvalidDataException) { return string.Empty; }
    }

    /// <summary>
    /// A field present with a different wire type is treated the same as a missing one.
    /// </summary>
    private static long? Signed(IReadOnlyList<FlukeProtobuf.Field> fields, int number) =>
        FlukeProtobuf.Find(fields, number) is { Type: FlukeProtobuf.WireType.Varint } value ? value.Signed : null;

    private static double? Float(IReadOnlyList<FlukeProtobuf.Field> fields, int number) =>
        FlukeProtobuf.Find(fields, number) is { Type: FlukeProtobuf.WireType.Fixed32 } value ? value.Float32 : null;

    private static byte[]? ReadEntry(ZipArchive archive, string name)
    {
        var entry = archive.GetEntry(name);
        if (entry is null) return null;
        // The declared size is checked first and also sizes the buffer, which stays within int
        // range below the 64 MiB limit.
        if (entry.Length > MaximumEntryBytes) throw new InvalidDataException("Fluke IS2 파일 안의 항목이 너무 큽니다.");
        using var source = entry.Open();
        using var destination = new MemoryStream((int)entry.Length);
        var buffer = new byte[81920]; int count;
        while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The running total is checked again while copying, so data longer than the declared
            // length still cannot exceed the limit.
            if (destination.Length + count > MaximumEntryBytes)
                throw new InvalidDataException("Fluke IS2 파일 안의 항목이 너무 큽니다.");
            destination.Write(buffer, 0, count);
        }
        return destination.ToArray();
    }

    private static string DecodeText(byte[] bytes)
    {
        // A UTF-16 little-endian byte-order mark selects Encoding.Unicode, and a UTF-8 mark is
        // skipped; otherwise the bytes are read as plain UTF-8.
        if (bytes.Length >= 2 && bytes[0] == 0xff && bytes[1] == 0xfe) return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        if (bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf) return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Segments whose coefficients all fall within this magnitude of zero are discarded.
    /// </summary>
    private const double PlaceholderCoefficientLimit = 1e-6;
    /// <summary>
    /// Largest allowed difference between computed and recorded min, max or average, in the units
    /// of the _C properties.
    /// </summary>
    private const double CameraSummaryTolerance = 0.1;
    private const string UnknownVariantHelp = "원본 파일과 카메라 모델명을 보내주시면 지원을 추가하겠습니다.";
    private const string CalibrationEntry = "CalibrationData.gpbenc";
    private const string IrInfoEntry = "Images/Main/IRImageInfo.gpbenc";
    private const string IrDataEntry = "Images/Main/IR.data";
    private const string VisibleInfoEntry = "Images/Main/VLImageInfo.gpbenc";
    private const string CameraInfoEntry = "CameraInfo.gpbenc";
    private const string PropertiesEntry = "ImageProperties.json";
    /// <summary>
    /// Upper bound of 64 MiB for any single ZIP entry, checked both before and during
    /// decompression.
    /// </summary>
    private const long MaximumEntryBytes = 64L * 1024 * 1024;
}
