/*
 * Turns a thermal photo into a per-pixel Celsius grid, plus its visible picture, spot and box
 * marks, capture date, alignment values and orientation, using the metadata and binary blocks an
 * exiftool reader extracts. LoadAsync copies the file to a temporary path and reads that copy. It
 * rejects photos that lack thermal or raw-thermal keys, decodes the raw image to 16-bit counts,
 * and fixes the byte order for PNG data. It then converts counts to temperatures with the Planck
 * constants and the atmosphere, window and reflection settings, using defaults for any missing
 * key. Every metadata value is read through the Text and Number helpers, and deletion of the
 * temporary copy is attempted whether loading succeeds or throws.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using AlraTia.Core.Domain;

namespace AlraTia.App.Services;

public sealed partial class ExifToolThermalLoader
{
    /// <summary>
    /// One reader serves every call; the availability check and each extraction both go through it.
    /// </summary>
    private readonly ExifToolExtractionReader _reader;

    /// <summary>
    /// A null path falls back to FindExifTool, which returns a path even when no file exists there,
    /// so construction does not fail when the tool is missing.
    /// </summary>
    public ExifToolThermalLoader(string? exifToolPath = null)
    {
        _reader = new ExifToolExtractionReader(exifToolPath ?? FindExifTool(), null, null);
    }

    public bool IsAvailable => _reader.IsAvailable;

    /// <summary>
    /// 첫 열화상을 읽기 전에 exiftool 실행 가능성을 한 번만 점검한다.
    /// </summary>
    public Task CheckAvailabilityAsync(CancellationToken cancellationToken = default) =>
        _reader.CheckAvailabilityAsync(cancellationToken);

    public async Task<LoadedThermalPhoto> LoadAsync(
        string sourcePath,
        CancellationToken cancellationToken = default)
    {
        // Checked before the temp directory is created and the file copied, so an early cancel
        // does no file work.
        cancellationToken.ThrowIfCancellationRequested();

        // 사용자의 원본을 직접 건네고 대기하던 중 외부 프로그램이 같은 경로를 잠가 실패할 수 있다.
        // exiftool 전용 임시 사본을 읽고 원본 경로는 끝까지 화면 데이터와 출력 파일명에만 사용한다.
        var tempDirectory = Path.Combine(Path.GetTempPath(), AwsPreviewBuildProfile.StorageNamespace);
        Directory.CreateDirectory(tempDirectory);
        // A new GUID name per call keeps concurrent loads from sharing a temp file, and the copy
        // keeps the source's extension.
        var tempPath = Path.Combine(tempDirectory, $"{Guid.NewGuid():N}{Path.GetExtension(sourcePath)}");

        try
        {
            File.Copy(sourcePath, tempPath, overwrite: true);
            cancellationToken.ThrowIfCancellationRequested();
            // ConfigureAwait(true) resumes on the caller's captured context, so the WPF bitmap
            // decoding and conversion below run there rather than on a pool thread.
            var extraction = await _reader.ReadAsync(tempPath, cancellationToken).ConfigureAwait(true);
            var metadata = extraction.Metadata;

            // Both checks must pass. The first accepts any Planck or Meas key or any listed
            // calibration key, and the second needs one of the RawThermalImage keys. Failing
            // either is reported as an ordinary photo through NotThermalImageException.
            if (!HasThermalMetadata(metadata) || !HasRawThermalMetadata(metadata))
            {
                throw new NotThermalImageException("FLIR RAW 온도 데이터가 없는 일반 사진입니다.");
            }

            var rawBytes = extraction.RawThermalImage;
            // Metadata can name a raw image while the extracted block is empty. That case throws
            // InvalidDataException, which separates it from the plain-photo case above.
            if (rawBytes.Length == 0)
            {
                throw new InvalidDataException("FLIR RAW 온도 데이터가 없는 사진입니다.");
            }

            var raw = DecodeRaw(rawBytes);
            cancellationToken.ThrowIfCancellationRequested();
            // The swap test runs when metadata says PNG or the block starts with the first four
            // bytes of the PNG signature, so it still applies when the type key is missing; other
            // encodings keep the decoded order.
            if (Text(metadata, "RawThermalImageType").ToUpperInvariant() == "PNG" ||
                rawBytes.Length >= 4 && rawBytes.AsSpan(0, 4).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47 }))
            {
                raw = SelectSmootherByteOrder(raw);
            }
            // Temperatures are computed from the possibly swapped counts, so the byte-order choice
            // must come before this call.
            var temperature = ConvertRawToTemperature(raw, metadata);
            cancellationToken.ThrowIfCancellationRequested();

            var embeddedBytes = extraction.EmbeddedImage;
            System.Windows.Media.Imaging.BitmapSource? visibleImage = null;
            // An empty embedded block leaves visibleImage null. Decode failures of the listed
            // kinds are logged and also leave it null, while any other exception type still aborts
            // the load.
            if (embeddedBytes.Length > 0)
            {
                try { visibleImage = DecodeBitmap(embeddedBytes); }
                catch (Exception imageEx) when (imageEx is not null and
                    (NotSupportedException or FormatException or IOException or ArgumentException or InvalidOperationException or OverflowException or System.Runtime.InteropServices.ExternalException))
                {
                    // 실화상 EmbeddedImage가 손상돼도 측정 데이터는 유지해 RAW 열화상을 계속 사용할 수 있게 한다.
                    AppLog.Write(imageEx, "실화상 해석 실패(열화상은 유지): " + Path.GetFileName(sourcePath));
                }
            }

            var (points, box) = ParseMeasurements(metadata);

            // 표준 JPEG GPS/방향은 FLIR 원본에도 있는 경우가 많으므로 읽기 전용으로 읽는다.
            // 읽기/해석 실패가 원본 열화상 로드 자체를 막지 않도록 상태만 보관하고, 쓰기는 내보내기에서만 명시 처리한다.
            var savedMetadata = JpegMetadataService.Read(sourcePath, out var standardJpegMetadataSupported);

            cancellationToken.ThrowIfCancellationRequested();

            // Real2IR, OffsetX and OffsetY become 0 when they are absent or hold no number.
            return new LoadedThermalPhoto(
                sourcePath,
                Path.GetFileName(sourcePath),
                temperature,
                visibleImage,
                points,
                box,
                ParseCaptureDate(metadata),
                Number(metadata, "Real2IR", 0),
                Number(metadata, "OffsetX", 0),
                Number(metadata, "OffsetY", 0),
                ParseOrientationQuarterTurns(metadata),
                savedMetadata,
                standardJpegMetadataSupported);
        }
        finally
        {
            // Runs on success and on every exception, including cancellation; only IO and access
            // errors from the delete are swallowed.
            try { File.Delete(tempPath); }
            catch (Exception cleanupEx) when (cleanupEx is not null and (IOException or UnauthorizedAccessException))
            {
                // Windows Temp는 주기 정리 대상이므로 정리 실패가 분석 결과를 바꾸지는 않는다.
            }
        }
    }

    /// <summary>
    /// Decodes the first frame of the raw block, converts it to Gray16 and copies it into a [row,
    /// column] array of 16-bit counts. OnLoad caching reads all pixels before the MemoryStream is
    /// disposed.
    /// </summary>
    private static ushort[,] DecodeRaw(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(
                stream,
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
        var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            frame,
            System.Windows.Media.PixelFormats.Gray16,
            null,
            0);
        converted.Freeze();

        int width = converted.PixelWidth;
        int height = converted.PixelHeight;
        // Gray16 uses two bytes per pixel, and passing this exact stride to CopyPixels packs rows
        // with no padding, so pixel (x, y) starts at y * stride + x * 2.
        int stride = width * 2;
        byte[] pixelBytes = new byte[stride * height];
        converted.CopyPixels(pixelBytes, stride, 0);

        var result = new ushort[height, width];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int offset = y * stride + x * 2;
                // Each pair is read low byte first; for example, bytes 0x34 then 0x12 give 0x1234.
                result[y, x] = (ushort)(pixelBytes[offset] | (pixelBytes[offset + 1] << 8));
            }
        }
        return result;
    }

    /// <summary>
    /// Builds a byte-swapped copy, so 0x1234 becomes 0x3412, and keeps it only if its neighbour
    /// differences are strictly smaller. On a tie, including images too small to sample, the
    /// decoded order is kept.
    /// </summary>
    private static ushort[,] SelectSmootherByteOrder(ushort[,] raw)
    {
        int rows = raw.GetLength(0);
        int columns = raw.GetLength(1);
        var swapped = new ushort[rows, columns];
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                ushort value = raw[row, column];
                swapped[row, column] = (ushort)((value >> 8) | ((value & 0x00FF) << 8));
            }
        }

        return Smoothness(swapped) < Smoothness(raw) ? swapped : raw;
    }

    /// <summary>
    /// Returns the mean absolute difference between a pixel and its lower and right neighbours,
    /// sampled at even rows and columns only. A 4 by 4 grid yields four samples and eight
    /// differences. Fewer than two rows or columns gives double.MaxValue.
    /// </summary>
    private static double Smoothness(ushort[,] values)
    {
        int rows = values.GetLength(0);
        int columns = values.GetLength(1);
        double difference = 0;
        long count = 0;
        for (int y = 0; y < rows - 1; y += 2)
        {
            for (int x = 0; x < columns - 1; x += 2)
            {
                difference += Math.Abs(values[y + 1, x] - values[y, x]);
                difference += Math.Abs(values[y, x + 1] - values[y, x]);
                count += 2;
            }
        }
        return count == 0 ? double.MaxValue : difference / count;
    }

    /// <summary>
    /// Reads emissivity, distance, temperatures, window transmission, humidity and Planck constants
    /// from metadata, with fixed defaults. It folds them into constant correction terms once, then
    /// inverts the Planck curve for each pixel.
    /// </summary>
    private static double[,] ConvertRawToTemperature(
        ushort[,] raw,
        IReadOnlyDictionary<string, System.Text.Json.JsonElement> metadata)
    {
        // Positive replaces zero or negative values with the default, so emissivity and window
        // transmission are never zero divisors. Distance tries ObjectDistance, then
        // SubjectDistance, then 1 m.
        double emissivity = Positive(Number(metadata, "Emissivity", 0.95), 0.95);
        double distanceMeters = Positive(Number(
            metadata,
            "ObjectDistance",
            Number(metadata, "SubjectDistance", 1.0)), 1.0);
        double reflectedCelsius = Number(metadata, "ReflectedApparentTemperature", 20.0);
        // Atmospheric and window temperatures default to the reflected temperature, which itself
        // defaults to 20 °C.
        double atmosphericCelsius = Number(metadata, "AtmosphericTemperature", reflectedCelsius);
        double windowCelsius = Number(metadata, "IRWindowTemperature", reflectedCelsius);
        double windowTransmission = Positive(Number(metadata, "IRWindowTransmission", 1.0), 1.0);
        double relativeHumidity = Number(metadata, "RelativeHumidity", 50.0);

        double planckR1 = Number(metadata, "PlanckR1", 21_106.77);
        double planckB = Number(metadata, "PlanckB", 1_501.0);
        double planckF = Number(metadata, "PlanckF", 1.0);
        double planckO = Number(metadata, "PlanckO", -7_340.0);
        double planckR2 = Number(metadata, "PlanckR2", 0.012545258);

        // FLIR PublicUtilityFunctions의 대기/소멸 모델 계수를 그대로 사용한다.
        double atmosphericWater =
            relativeHumidity / 100.0 * Math.Exp(1.5587 +
                0.06939 * atmosphericCelsius -
                0.00027816 * Math.Pow(atmosphericCelsius, 2) +
                0.00000068455 * Math.Pow(atmosphericCelsius, 3));
        // The weights 1.9 and -0.9 sum to 1, so at zero distance both exponentials equal 1 and the
        // transmission is exactly 1.
        double atmosphericTransmission =
            1.9 * Math.Exp(-Math.Sqrt(distanceMeters / 2.0) *
                (0.006569 + -0.002276 * Math.Sqrt(atmosphericWater))) +
            (1 - 1.9) * Math.Exp(-Math.Sqrt(distanceMeters / 2.0) *
                (0.01262 + -0.00667 * Math.Sqrt(atmosphericWater)));

        // visible/open 측정 경로에서는 대기 소멸 계수가 분자/분모에서 서로 상쇄된다.
        // 그러나 Planck 역변환의 기준 R(TObj)를 계산하는 수식에는 대기 보정항이 남는다.
        double objectTransmission = atmosphericTransmission;

        // Radiance gives the raw count a surface at the given Celsius temperature would produce,
        // so the reflected, atmospheric and window terms share the pixels' units. With emissivity
        // 1 the reflected term is 0, and with window transmission 1 the window term is 0.
        double reflected = Radiance(
            planckR1, planckR2, planckB, planckF, planckO, reflectedCelsius);
        double reflectedTerm = (1 - emissivity) / emissivity * reflected;
        double atmospheric = Radiance(
            planckR1, planckR2, planckB, planckF, planckO, atmosphericCelsius);
        double atmosphericTerm =
            (1 - atmosphericTransmission) / emissivity / atmosphericTransmission * atmospheric;
        double window = Radiance(
            planckR1, planckR2, planckB, planckF, planckO, windowCelsius);
        double windowTerm =
            (1 - windowTransmission) / emissivity / atmosphericTransmission /
            windowTransmission * window;
        double atmosphericPath =
            (1 - objectTransmission) / emissivity / atmosphericTransmission /
            windowTransmission / objectTransmission * atmospheric;

        int rows = raw.GetLength(0);
        int columns = raw.GetLength(1);
        var temperature = new double[rows, columns];
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                // The count is scaled up by emissivity and the transmissions, and the constant
                // terms are subtracted, leaving the signal attributed to the object.
                double corrected =
                    raw[row, column] / emissivity / atmosphericTransmission /
                    windowTransmission / objectTransmission -
                    atmosphericTerm - atmosphericPath - windowTerm - reflectedTerm;
                // The variable kelvin holds the argument of the logarithm, not a temperature. The
                // next line gives B / ln(argument) - 273.15, the inverse of Radiance, and a
                // non-positive argument yields NaN for that pixel.
                double kelvin = planckR1 / (planckR2 * (corrected + planckO)) + planckF;
                temperature[row, column] = kelvin > 0
                    ? planckB / Math.Log(kelvin) - 273.15
                    : double.NaN;
            }
        }
        return temperature;
    }

    /// <summary>
    /// Forward Planck mapping from Celsius to raw counts. Passing its result through the per-pixel
    /// formula with no corrections returns the same temperature, because the exponential reappears
    /// as the log argument.
    /// </summary>
    private static double Radiance(
        double planckR1,
        double planckR2,
        double planckB,
        double planckF,
        double planckO,
        double celsius) =>
        planckR1 / (planckR2 * (Math.Exp(planckB / (celsius + 273.15)) - planckF)) - planckO;

    /// <summary>
    /// Used so that zero or negative metadata falls back to a default instead of entering the
    /// divisions.
    /// </summary>
    private static double Positive(double value, double fallback) =>
        value > 0 ? value : fallback;

    /// <summary>
    /// Decodes an image fully into memory (OnLoad) before the stream is disposed, and freezes it so
    /// it can be used from other threads.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource DecodeBitmap(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Scans Meas1 to Meas9, lowercasing label and type. A measurement whose Params text holds any
    /// non-integer token is skipped whole.
    /// </summary>
    private static (IReadOnlyList<ThermalPoint> Points, ThermalBox? Box) ParseMeasurements(
        IReadOnlyDictionary<string, System.Text.Json.JsonElement> metadata)
    {
        var points = new List<ThermalPoint>();
        ThermalBox? box = null;

        for (int index = 1; index <= 9; index++)
        {
            string label = Text(metadata, $"Meas{index}Label").ToLowerInvariant();
            string type = Text(metadata, $"Meas{index}Type").ToLowerInvariant();
            var parameters = Text(metadata, $"Meas{index}Params")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(value => int.TryParse(value, out var number) ? number : (int?)null)
                .ToArray();
            if (parameters.Any(value => value is null))
            {
                continue;
            }

            // A spot needs type spot, a label starting with sp and at least two parameters, taken
            // as x and y; only the first three qualifying spots are kept.
            if (type == "spot" && label.StartsWith("sp", StringComparison.Ordinal) &&
                parameters.Length >= 2 && points.Count < 3)
            {
                points.Add(new ThermalPoint(parameters[0]!.Value, parameters[1]!.Value));
            }
            else if ((type == "box" || type == "area") && label.StartsWith("bx", StringComparison.Ordinal) &&
                parameters.Length == 4 && box is null)
            {
                // A box takes exactly four parameters as x, y, width and height and stores the far
                // corner, so 10 20 30 40 gives (10, 20) to (40, 60). Later boxes are ignored.
                int x = parameters[0]!.Value;
                int y = parameters[1]!.Value;
                box = new ThermalBox(x, y, x + parameters[2]!.Value, y + parameters[3]!.Value);
            }
        }

        return (points, box);
    }

    /// <summary>
    /// Tries DateTimeOriginal, CreateDate and then FileModifyDate, and returns the first whose
    /// first yyyy:MM:dd run parses as a real calendar date. A match with an impossible month or day
    /// falls through to the next key, and null means none parsed; the time part is dropped.
    /// </summary>
    private static DateOnly? ParseCaptureDate(
        IReadOnlyDictionary<string, System.Text.Json.JsonElement> metadata)
    {
        foreach (var key in new[] { "DateTimeOriginal", "CreateDate", "FileModifyDate" })
        {
            var text = Text(metadata, key);
            var match = DatePrefix().Match(text);
            if (!match.Success)
            {
                continue;
            }
            if (DateOnly.TryParseExact(
                    match.Value.Replace(':', '-'),
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var date))
            {
                return date;
            }
        }
        return null;
    }


    /// <summary>
    /// 원본 카메라의 표시 방향(EXIF Orientation)을 90도 회전 횟수로 치환한다.
    /// ExifTool은 숫자 또는 텍스트로 방향을 노출할 수 있다.
    /// </summary>
    private static int ParseOrientationQuarterTurns(
        IReadOnlyDictionary<string, System.Text.Json.JsonElement> metadata)
    {
        var value = Text(metadata, "Orientation").Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        // ExifTool 숫자형(1~8)
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var orientation))
        {
            // Following the EXIF orientation codes, 3 is a half turn, 6 one clockwise quarter turn
            // and 8 three. The mirrored codes 2, 4, 5 and 7, and unknown numbers, give 0.
            return orientation switch
            {
                3 => 2,
                6 => 1,
                8 => 3,
                _ => 0
            };
        }

        // ExifTool 텍스트형 값
        if (value.Contains("mirror", StringComparison.OrdinalIgnoreCase))
        {
            // Any mirrored description returns 0 before the rotation checks, so text combining
            // mirroring with rotation is not rotated.
            return 0;
        }
        if (value.Contains("180", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }
        if (value.Contains("270 CW", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("90 CCW", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }
        if (value.Contains("90 CW", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("270 CCW", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        // Unrecognised text gives 0 turns.
        return 0;
    }
    /// <summary>
    /// True when any listed calibration key has a non-blank value, or when any key starts with
    /// Planck or Meas, ignoring case, even if that key's value is blank.
    /// </summary>
    private static bool HasThermalMetadata(
        IReadOnlyDictionary<string, System.Text.Json.JsonElement> metadata) =>
        new[]
            {
                "Emissivity", "RawThermalImageType", "RawThermalImageWidth",
                "PlanckR1", "PlanckB", "AtmosphericTemperature",
                "ReflectedApparentTemperature"
            }
            .Any(key => metadata.TryGetValue(key, out var value) &&
                !string.IsNullOrWhiteSpace(value.ToString()))
        || metadata.Keys.Any(key =>
            key.StartsWith("Planck", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("Meas", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True when any of the four RawThermalImage keys has a non-blank value; the extracted bytes
    /// are checked separately in LoadAsync.
    /// </summary>
    private static bool HasRawThermalMetadata(
        IReadOnlyDictionary<string, System.Text.Json.JsonElement> metadata) =>
        new[]
            {
                "RawThermalImage", "RawThermalImageType",
                "RawThermalImageWidth", "RawThermalImageHeight"
            }
            .Any(key => metadata.TryGetValue(key, out var value) &&
                !string.IsNullOrWhiteSpace(value.ToString()));

    /// <summary>
    /// A missing key reads as an empty string. A JSON string gives its text, and every other kind
    /// gives its raw JSON text, so a number reads as its digits.
    /// </summary>
    private static string Text(
        IReadOnlyDictionary<string, System.Text.Json.JsonElement> metadata,
        string key)
    {
        if (!metadata.TryGetValue(key, out var value))
        {
            return "";
        }
        return value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() ?? ""
            : value.ToString();
    }

    /// <summary>
    /// JSON numbers are used directly; otherwise the first number in the text is taken, so "1.5 m"
    /// gives 1.5. A missing key or text with no number gives the fallback.
    /// </summary>
    private static double Number(
        IReadOnlyDictionary<string, System.Text.Json.JsonElement> metadata,
        string key,
        double fallback)
    {
        if (!metadata.TryGetValue(key, out var value))
        {
            return fallback;
        }
        if (value.ValueKind == System.Text.Json.JsonValueKind.Number &&
            value.TryGetDouble(out var number))
        {
            return number;
        }
        var match = NumberPattern().Match(Text(metadata, key));
        return match.Success && double.TryParse(
            match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
            ? number
            : fallback;
    }

    /// <summary>
    /// Checks a Tools subfolder of the app directory before the app directory itself; when neither
    /// file exists it still returns the Tools path.
    /// </summary>
    private static string FindExifTool()
    {
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Tools", "exiftool.exe"),
            Path.Combine(AppContext.BaseDirectory, "exiftool.exe")
        };
        return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
    }


    /// <summary>
    /// Matches an optional minus, digits and an optional decimal part; Number uses only the first
    /// match.
    /// </summary>
    [GeneratedRegex(@"-?\d+(?:\.\d+)?", RegexOptions.CultureInvariant)]
    private static partial Regex NumberPattern();

    /// <summary>
    /// Matches four, two and two digits joined by colons anywhere in the text; ParseCaptureDate
    /// turns the colons into dashes.
    /// </summary>
    [GeneratedRegex(@"\d{4}:\d{2}:\d{2}", RegexOptions.CultureInvariant)]
    private static partial Regex DatePrefix();
}
