/*
 * Splits an is2 byte array into JPEG APP9 segments (marker 0xE9) that can be inserted into a JPEG,
 * and puts them back together from a JPEG's header segments. CreateSegments gives every chunk a
 * 25-byte header: the 16-byte signature, a version byte, then the big-endian chunk index, chunk
 * count and total size. TryExtract walks the segments listed by JpegSegments and keeps only those
 * whose payload starts with the signature. It checks that they agree on count and size, then joins
 * them in index order.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace AlraTia.Core.Fluke;

/// <summary>
/// 편집한 JPEG가 CVM으로 돌아간 뒤에도 다시 불규칙 행렬로 읽히도록 전체 Fluke 측정값 묶음을 숨긴다.
/// 앱 마커라 일반 ON1·Photoshop·Raw Therapee는 이 바이트를 읽지도, 출력본에 남기지도 않는다.
/// </summary>
public static class FlukeJpegEmbedding
{
    /// <summary>
    /// 0xE9 is the APP9 application marker; a segment with this marker but without the signature is
    /// skipped on extraction.
    /// </summary>
    public const byte Marker = 0xE9;
    private static ReadOnlySpan<byte> Signature => "MELLEREL_IS2\0\0\0\0"u8;
    private const byte Version = 1;
    private const int SignatureLength = 16;
    /// <summary>
    /// 16 signature bytes, 1 version byte, 2 index bytes, 2 count bytes and 4 total-size bytes.
    /// </summary>
    private const int HeaderLength = 25;
    /// <summary>
    /// The largest data chunk per segment: the 16-bit length field counts its own two bytes, so 2 +
    /// 25 + 65,508 = 65,535.
    /// </summary>
    private const int MaximumChunk = 65_508;
    /// <summary>
    /// At 64 MiB the data needs 1,025 chunks, which fits in the 16-bit index and count fields.
    /// </summary>
    private const int MaximumTotal = 64 * 1024 * 1024;

    public static bool IsCarrierPayload(ReadOnlySpan<byte> payload)
        => payload.Length >= SignatureLength && payload[..SignatureLength].SequenceEqual(Signature);

    public static IReadOnlyList<byte[]> CreateSegments(byte[] is2)
    {
        if (is2.Length == 0 || is2.Length > MaximumTotal)
            throw new InvalidDataException("편집본에 넣을 Fluke 원본 크기가 올바르지 않습니다.");
        // Ceiling division: 100,000 bytes gives (100,000 + 65,507) / 65,508 = 2 chunks, of 65,508
        // and 34,492 bytes.
        int total = (is2.Length + MaximumChunk - 1) / MaximumChunk;
        List<byte[]> segments = new(total);
        for (int i = 0; i < total; i++)
        {
            int offset = i * MaximumChunk;
            int length = Math.Min(MaximumChunk, is2.Length - offset);
            int payloadLength = HeaderLength + length;
            // Two marker bytes and two length bytes come before the payload; the length field
            // written next excludes the marker bytes.
            byte[] segment = new byte[4 + payloadLength];
            segment[0] = 0xFF;
            segment[1] = Marker;
            BinaryPrimitives.WriteUInt16BigEndian(segment.AsSpan(2, 2), (ushort)(payloadLength + 2));
            Span<byte> header = segment.AsSpan(4);
            Signature.CopyTo(header);
            header[SignatureLength] = Version;
            BinaryPrimitives.WriteUInt16BigEndian(header.Slice(17, 2), (ushort)i);
            BinaryPrimitives.WriteUInt16BigEndian(header.Slice(19, 2), (ushort)total);
            BinaryPrimitives.WriteUInt32BigEndian(header.Slice(21, 4), (uint)is2.Length);
            is2.AsSpan(offset, length).CopyTo(header[HeaderLength..]);
            segments.Add(segment);
        }
        return segments;
    }

    public static bool TryExtract(ReadOnlySpan<byte> jpeg, out byte[] is2)
    {
        is2 = Array.Empty<byte>();
        // The chunks are keyed by index, so the values come out in chunk order whatever order the
        // segments have in the file. The offsets point into jpeg, so nothing is copied until every
        // chunk has passed its checks.
        SortedDictionary<int, (int Offset, int Length)> chunks = new();
        int expected = -1;
        long expectedSize = -1;
        foreach ((byte marker, int payloadOffset, int payloadLength) in JpegSegments(jpeg))
        {
            if (marker != Marker || !IsCarrierPayload(jpeg.Slice(payloadOffset, payloadLength))) continue;
            ReadOnlySpan<byte> payload = jpeg.Slice(payloadOffset, payloadLength);
            // A payload that matches the signature but has a short header or another version is an
            // error, not a skip.
            if (payload.Length < HeaderLength || payload[SignatureLength] != Version)
                throw new InvalidDataException("편집본 안의 Fluke 원본 형식을 알 수 없습니다.");
            int index = BinaryPrimitives.ReadUInt16BigEndian(payload.Slice(17, 2));
            int count = BinaryPrimitives.ReadUInt16BigEndian(payload.Slice(19, 2));
            long total = BinaryPrimitives.ReadUInt32BigEndian(payload.Slice(21, 4));
            // Every carrier must repeat the count and total of the first one. An index at or above
            // the count is rejected, and so is a repeated index, which TryAdd refuses.
            if ((expected >= 0 && expected != count) || (expectedSize >= 0 && expectedSize != total) ||
                count == 0 || index >= count || total == 0 || total > MaximumTotal ||
                !chunks.TryAdd(index, (payloadOffset + HeaderLength, payloadLength - HeaderLength)))
                throw new InvalidDataException("편집본 안의 Fluke 원본 조각이 손상되었습니다.");
            expected = count;
            expectedSize = total;
        }
        // Returns false only when no carrier segment exists at all; a partial set throws instead.
        if (chunks.Count == 0) return false;
        // Indices are unique and below the count, so a matching chunk count means 0 through
        // count-1 are all present. The length sum makes sure result is filled exactly.
        if (chunks.Count != expected || chunks.Values.Sum(chunk => (long)chunk.Length) != expectedSize)
            throw new InvalidDataException("편집본 안의 Fluke 원본 조각이 빠져 있습니다.");
        byte[] result = new byte[expectedSize];
        int written = 0;
        foreach ((int offset, int length) in chunks.Values)
        {
            jpeg.Slice(offset, length).CopyTo(result.AsSpan(written));
            written += length;
        }
        is2 = result;
        return true;
    }

    /// <summary>
    /// Lists the marker, payload offset and payload length of each header segment after SOI. It
    /// stops quietly at a malformed byte, at start of scan (0xDA) or at end of image (0xD9),
    /// because entropy-coded data follows SOS. It returns an empty list unless the data begins with
    /// FF D8.
    /// </summary>
    public static IEnumerable<(byte Marker, int PayloadOffset, int PayloadLength)> JpegSegments(ReadOnlySpan<byte> jpeg)
    {
        List<(byte, int, int)> segments = new();
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) return segments;
        int position = 2;
        while (position < jpeg.Length)
        {
            // Any byte other than 0xFF where a marker should be ends the scan; repeated 0xFF fill
            // bytes are skipped after that.
            if (jpeg[position] != 0xFF) break;
            while (position < jpeg.Length && jpeg[position] == 0xFF) position++;
            if (position >= jpeg.Length) break;
            byte marker = jpeg[position++];
            if (marker is 0xD9 or 0xDA) break;
            // TEM and RST0–RST7 are standalone markers with no length field.
            if (marker == 0x01 || marker is >= 0xD0 and <= 0xD7) continue;
            if (position + 2 > jpeg.Length) break;
            int length = (jpeg[position] << 8) | jpeg[position + 1];
            // The length counts its own two bytes, so the payload starts at position + 2 and is
            // length - 2 bytes long.
            if (length < 2 || position + length > jpeg.Length) break;
            segments.Add((marker, position + 2, length - 2));
            position += length;
        }
        return segments;
    }
}
