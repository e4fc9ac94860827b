/*
 * Decodes a Protocol Buffers wire-format message into a flat list of its top-level fields, with no
 * schema. Parse reads each key varint and splits it into field number and wire type. Varint and
 * fixed values go into Raw; for a length-delimited value Raw holds the length and Bytes holds a
 * slice of the input, which can be passed to Parse again for a nested message. Find then picks a
 * field by number, and any truncated data or unsupported wire type throws InvalidDataException.
 */
using System.Buffers.Binary;

namespace AlraTia.Core.Fluke;

/// <summary>Fluke IRW의 `EntityData.ContentDataColl`은 ProtoBuf 바이트열을 따로 저장한다.</summary>
public static class FlukeProtobuf
{
    public enum WireType { Varint = 0, Fixed64 = 1, LengthDelimited = 2, Fixed32 = 5 }
    /// <summary>
    /// Raw holds the varint or fixed value, or the byte count of a length-delimited field.
    /// </summary>
    public readonly record struct Field(int Number, WireType Type, ulong Raw, ReadOnlyMemory<byte> Bytes)
    {
        public long Signed => DecodeZigZag(Raw);
        /// <summary>
        /// Reinterprets the low 32 bits of a Fixed32 value as an IEEE single-precision float.
        /// </summary>
        public float Float32 => BitConverter.Int32BitsToSingle((int)Raw);
    }

    /// <summary>
    /// ZigZag maps 0, 1, 2, 3 to 0, -1, 1, -2; for example 3 gives (3 &gt;&gt; 1) ^ -1 = 1 ^ -1 =
    /// -2.
    /// </summary>
    public static long DecodeZigZag(ulong value) => (long)(value >> 1) ^ -(long)(value & 1);

    public static IReadOnlyList<Field> Parse(ReadOnlyMemory<byte> data)
    {
        List<Field> fields = new();
        ReadOnlySpan<byte> span = data.Span;
        int position = 0;
        while (position < span.Length)
        {
            ulong key = ReadVarint(span, ref position);
            ulong rawNumber = key >> 3;
            // The group wire types 3 and 4, and the values 6 and 7, fall to the default case and
            // throw.
            WireType type = (WireType)(key & 0x7);
            // 0은 예약 번호다.
            if (rawNumber == 0 || rawNumber > int.MaxValue)
                throw new InvalidDataException("Fluke 정보 파일의 필드 번호가 올바르지 않습니다.");
            int number = (int)rawNumber;
            switch (type)
            {
                case WireType.Varint:
                    fields.Add(new Field(number, type, ReadVarint(span, ref position), ReadOnlyMemory<byte>.Empty));
                    break;
                case WireType.Fixed32:
                    Require(span.Length - position >= 4);
                    fields.Add(new Field(number, type, BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(position, 4)), ReadOnlyMemory<byte>.Empty));
                    position += 4;
                    break;
                case WireType.Fixed64:
                    Require(span.Length - position >= 8);
                    fields.Add(new Field(number, type, BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(position, 8)), ReadOnlyMemory<byte>.Empty));
                    position += 8;
                    break;
                case WireType.LengthDelimited:
                    ulong length = ReadVarint(span, ref position);
                    // Compared as ulong so that a huge varint length cannot wrap; passing the
                    // check keeps the int casts below in range.
                    Require(length <= (ulong)(span.Length - position));
                    // Bytes is a slice of data, so it refers to the caller's buffer rather than a
                    // new array.
                    fields.Add(new Field(number, type, length, data.Slice(position, (int)length)));
                    position += (int)length;
                    break;
                default:
                    throw new InvalidDataException("Fluke 정보 파일에 지원하지 않는 형식의 값이 있습니다.");
            }
        }
        return fields;
    }

    /// <summary>
    /// Reads 7-bit groups, lowest first, while the high bit is set, for at most ten bytes. The
    /// bytes AC 02 give 0x2C + (2 &lt;&lt; 7) = 300, and input that ends in the middle of a varint
    /// throws via Require.
    /// </summary>
    private static ulong ReadVarint(ReadOnlySpan<byte> span, ref int position)
    {
        ulong value = 0;
        for (int shift = 0; shift < 64; shift += 7)
        {
            Require(position < span.Length);
            byte b = span[position++];
            value |= (ulong)(b & 0x7F) << shift;
            if (b < 0x80) return value;
        }
        throw new InvalidDataException("Fluke 정보 파일의 정수 값이 너무 깁니다.");
    }

    /// <summary>
    /// Returns the first field with the number, so later repeats of that field are never returned;
    /// null means the field is absent.
    /// </summary>
    public static Field? Find(IReadOnlyList<Field> fields, int number)
    {
        foreach (Field field in fields) if (field.Number == number) return field;
        return null;
    }
    private static void Require(bool condition)
    {
        if (!condition) throw new InvalidDataException("Fluke 정보 파일이 손상되었습니다.");
    }
}
