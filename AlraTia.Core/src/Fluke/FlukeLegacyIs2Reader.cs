/*
 * Reads an older section-based IS2 container into a FlukeIs2Image. ReadSections turns the header's
 * section table into offsets into the byte array, and Find picks sections by id. ParseCounts,
 * ParseCalibration and ParseCaptureTime then decode the raw count matrix, the calibration bands
 * and the capture time. Layout checks that fail throw FlukeFormatNotSupportedException, so an
 * unfamiliar variant stops the read and no guessed image is built. Only the capture time is
 * optional; when it is invalid it becomes null.
 */
using System.Buffers.Binary;

namespace AlraTia.Core.Fluke;

/// <summary>
/// Fluke 구형 IS2 컨테이너(예: Ti25)를 읽어 새 파일과 같은 모델로 넘긴다.
/// </summary>
public static class FlukeLegacyIs2Reader
{
    /// <summary>
    /// Bytes before the section table; the section count is read from the last two of them.
    /// </summary>
    private const int HeaderBytes = 10;
    /// <summary>
    /// Each table entry is a big-endian 16-bit id followed by a 32-bit section length.
    /// </summary>
    private const int TableEntryBytes = 6;
    /// <summary>
    /// Also used as the upper bound for image width and height in ParseCounts.
    /// </summary>
    private const int MaximumSections = 4096;
    private const ushort InfraredSection = 0x0017;
    private const ushort CompressedInfraredSection = 0x0010;
    private const ushort CalibrationSection = 0x0044;
    private const ushort ObjectParametersSection = 0x0040;
    private const ushort CaptureSection = 0x0042;
    private const int ImageHeaderBytes = 12;
    /// <summary>
    /// The image header must report exactly this many bands, and the same value is the minimum
    /// accepted width.
    /// </summary>
    private const int MaximumCalibrationBands = 16;
    private const int CalibrationEntryBytes = 16;
    private const string Help = "원본 파일과 카메라 모델명을 보내주시면 지원을 추가하겠습니다.";

    public static FlukeIs2Image Read(byte[] is2)
    {
        if (!FlukeIs2Reader.IsLegacyContainer(is2)) throw new InvalidDataException("Fluke 구형 IS2 파일이 아닙니다.");
        List<(ushort Id, int Offset, int Length)> sections = ReadSections(is2);
        ReadOnlySpan<byte> infrared = Find(is2, sections, InfraredSection);
        // Only the uncompressed section is decoded; whether the compressed section exists only
        // decides which error message is shown.
        if (infrared.IsEmpty)
            throw new FlukeFormatNotSupportedException(
                Find(is2, sections, CompressedInfraredSection).IsEmpty
                    ? "이 구형 Fluke IS2 형식은 아직 검증 전이라 불러오지 않았습니다. 원본 파일과 카메라 모델명을 보내주시면 지원을 추가하겠습니다."
                    : "이 구형 Fluke 카메라(Ti55·FLX 계열 등)의 압축된 열화상 형식은 아직 지원하지 않습니다.");
        ushort[,] counts = ParseCounts(infrared);
        FlukeCalibrationCurve curve = ParseCalibration(Find(is2, sections, CalibrationSection));
        ReadOnlySpan<byte> objectParameters = Find(is2, sections, ObjectParametersSection);
        // Emissivity is a big-endian float at byte 0, and the value stored as backgroundC is a
        // float at byte 4, rounded to three decimals.
        if (objectParameters.Length < 8) throw new FlukeFormatNotSupportedException("Fluke 구형 IS2 파일에 방사율·배경 온도 정보가 없습니다.");
        float emissivity = BinaryPrimitives.ReadSingleBigEndian(objectParameters);
        double backgroundC = Math.Round(BinaryPrimitives.ReadSingleBigEndian(objectParameters[4..]), 3);
        // Width is the second array dimension and height the first, which matches the [y, x]
        // layout ParseCounts fills.
        return new FlukeIs2Image(counts.GetLength(1), counts.GetLength(0), counts, curve,
            emissivity, backgroundC, 1.0, ParseCaptureTime(Find(is2, sections, CaptureSection)), null, null, null);
    }

    /// <summary>
    /// Section data follows the table back to back in table order, so each offset is the table end
    /// plus the lengths of the earlier sections. With 3 sections the table ends at 10 + 3 × 6 = 28,
    /// and a first section of 100 bytes makes the second start at 128.
    /// </summary>
    private static List<(ushort Id, int Offset, int Length)> ReadSections(byte[] is2)
    {
        if (is2.Length < HeaderBytes) throw Unverified();
        ushort count = BinaryPrimitives.ReadUInt16BigEndian(is2.AsSpan(8, 2));
        // Computed in long so that a large count cannot overflow before the bounds check.
        long tableEnd = HeaderBytes + (long)TableEntryBytes * count;
        if (count > MaximumSections || count == 0 || tableEnd > is2.Length) throw Unverified();
        List<(ushort, int, int)> sections = new(count);
        for (int i = 0; i < count; i++)
        {
            Span<byte> entry = is2.AsSpan(HeaderBytes + TableEntryBytes * i, TableEntryBytes);
            ushort id = BinaryPrimitives.ReadUInt16BigEndian(entry);
            long length = BinaryPrimitives.ReadUInt32BigEndian(entry[2..]);
            // Every section must end inside the file, which also keeps the int casts on the next
            // line in range.
            if (tableEnd + length > is2.Length) throw Unverified();
            sections.Add((id, (int)tableEnd, (int)length));
            tableEnd += length;
        }
        return sections;
    }

    /// <summary>
    /// Returns the first section with the id and a non-zero length, or an empty span, which callers
    /// treat as absent.
    /// </summary>
    private static ReadOnlySpan<byte> Find(byte[] is2, List<(ushort Id, int Offset, int Length)> sections, ushort id)
    {
        foreach ((ushort candidate, int offset, int length) in sections)
            if (candidate == id && length > 0) return is2.AsSpan(offset, length);
        return default;
    }

    /// <summary>
    /// 12바이트 머리(판 1, 높이, 너비, 보정 칸 16, 예약 0) 다음에
    /// 꽉 찬 `height × width` 부호 없는 16비트 행렬이 온다.
    /// 머리가 다르면 모델별 변형이므로 행렬 크기를 짐작하지 않고 멈춘다.
    /// </summary>
    private static ushort[,] ParseCounts(ReadOnlySpan<byte> section)
    {
        if (section.Length < ImageHeaderBytes) throw Unverified();
        ushort version = BinaryPrimitives.ReadUInt16BigEndian(section);
        ushort height = BinaryPrimitives.ReadUInt16BigEndian(section[2..]);
        ushort width = BinaryPrimitives.ReadUInt16BigEndian(section[4..]);
        ushort bands = BinaryPrimitives.ReadUInt16BigEndian(section[6..]);
        uint reserved = BinaryPrimitives.ReadUInt32BigEndian(section[8..]);
        // The section length must match exactly: width 160 and height 120 need 12 + 160 × 120 × 2
        // = 38,412 bytes.
        if (version != 1 || bands != MaximumCalibrationBands || reserved != 0 ||
            width < MaximumCalibrationBands || width > MaximumSections ||
            height < 2 || height > MaximumSections ||
            section.Length != ImageHeaderBytes + (long)width * height * 2)
            throw new FlukeFormatNotSupportedException("Fluke 구형 IS2의 열화상 원시값 형식이 검증한 형식과 다릅니다. 원본 파일과 카메라 모델명을 보내주시면 지원을 추가하겠습니다.");
        ushort[,] counts = new ushort[height, width];
        int offset = ImageHeaderBytes;
        // Row-major order: each row holds width big-endian values, with y as the outer loop.
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                counts[y, x] = BinaryPrimitives.ReadUInt16BigEndian(section.Slice(offset, 2));
                offset += 2;
            }
        return counts;
    }

    /// <summary>
    /// 보정표는 40바이트 설명자 다음에 16비트 대역 수와 16바이트짜리 대역 항목을 놓는다.
    /// </summary>
    private static FlukeCalibrationCurve ParseCalibration(ReadOnlySpan<byte> section)
    {
        if (section.Length < 42) throw new FlukeFormatNotSupportedException("Fluke 구형 IS2 파일에 보정 정보가 없어 온도를 계산할 수 없습니다.");
        // The band count is the big-endian 16-bit value right after the 40-byte descriptor.
        ushort count = BinaryPrimitives.ReadUInt16BigEndian(section[40..]);
        // Band entries start at byte 42.
        if (count > MaximumCalibrationBands || count == 0 || section.Length < 42 + CalibrationEntryBytes * count)
            throw new FlukeFormatNotSupportedException("Fluke 구형 IS2의 보정표 형식이 검증한 형식과 다릅니다. 원본 파일과 카메라 모델명을 보내주시면 지원을 추가하겠습니다.");
        List<FlukeCalibrationSegment> segments = new(count);
        for (int i = 0; i < count; i++)
        {
            // Entry layout: int16 low and high temperatures in tenths (2345 → 234.5), then float32
            // coefficients C, B and A.
            ReadOnlySpan<byte> entry = section.Slice(42 + CalibrationEntryBytes * i, CalibrationEntryBytes);
            double lowTemp = BinaryPrimitives.ReadInt16BigEndian(entry) / 10.0;
            double highTemp = BinaryPrimitives.ReadInt16BigEndian(entry[2..]) / 10.0;
            double c = BinaryPrimitives.ReadSingleBigEndian(entry[4..]);
            double b = BinaryPrimitives.ReadSingleBigEndian(entry[8..]);
            double a = BinaryPrimitives.ReadSingleBigEndian(entry[12..]);
            // The file stores the coefficients as C, B, A, but the segment takes them in the order
            // a, b, c.
            segments.Add(new FlukeCalibrationSegment(lowTemp, highTemp, a, b, c));
        }
        // An InvalidDataException from the curve constructor is rethrown as
        // FlukeFormatNotSupportedException with the help text, so a rejected table is reported
        // like the other unverified cases.
        try { return new FlukeCalibrationCurve(segments); }
        catch (InvalidDataException e)
        {
            throw new FlukeFormatNotSupportedException($"Fluke 구형 IS2의 보정표를 해석할 수 없습니다({e.Message}) {Help}");
        }
    }

    /// <summary>
    /// 58번째 바이트부터 연·월·일과 하루 안의 밀리초를 읽어 시간대 없는 시각으로 돌려준다.
    /// 값이 맞지 않으면 시각 없이 넘긴다.
    /// </summary>
    private static DateTime? ParseCaptureTime(ReadOnlySpan<byte> section)
    {
        // 66 = 58 + a 2-byte year + a month byte + a day byte + 4 bytes of milliseconds.
        if (section.Length < 66) return null;
        ushort year = BinaryPrimitives.ReadUInt16BigEndian(section[58..]);
        byte month = section[60], day = section[61];
        uint millisecondsOfDay = BinaryPrimitives.ReadUInt32BigEndian(section[62..]);
        // Year and month are checked first because DaysInMonth throws when they are out of range;
        // the || short-circuits before that call is reached.
        if (year is < 1990 or > 9999 || month is < 1 or > 12 || day is < 1 ||
            day > DateTime.DaysInMonth(year, month) || millisecondsOfDay >= 86_400_000) return null;
        // The result has DateTimeKind.Unspecified; for example 45,296,000 ms becomes 12:34:56.
        return new DateTime(year, month, day).AddMilliseconds(millisecondsOfDay);
    }

    /// <summary>
    /// Only builds the exception, so callers write throw Unverified().
    /// </summary>
    private static FlukeFormatNotSupportedException Unverified()
        => new("이 구형 Fluke IS2 파일은 구조가 검증한 형식과 달라 불러오지 않았습니다. 원본 파일과 카메라 모델명을 보내주시면 지원을 추가하겠습니다.");
}
