/*
 * Builds minimal Fluke IS2 files in memory and checks how they read. One is a ZIP container of
 * small protobuf messages plus raw IR counts, the other a legacy file of numbered binary sections.
 * The reader must turn both into the same temperatures, and the legacy emissivity and background
 * must land in their own properties. The file detector must tell IS2, legacy IS2, FLIR, plain and
 * Fluke-edited JPEGs apart, and an IS2 carried inside JPEG segments must extract byte for byte.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using AlraTia.Core.Fluke;
using AlraTia.Core.Services;

namespace AlraTia.Tests;

public class FlukeTests
{
    // Both containers use one calibration segment of 10 counts per degree, emissivity 0.5 and a 20 °C
    // background, so measured counts are 5·t + 100: 225 reads as 25 °C and 350 as 50 °C.
    private static readonly ushort[] Pixels = [225, 350, .. Enumerable.Repeat((ushort)225, 14)];

    [Fact]
    public void ZipContainerReadsToTemperatures()
    {
        var image = FlukeIs2Reader.Read(ZipIs2());

        var temperatures = image.ToTemperatures();
        // The image info declares two rows, but the first 32 bytes of IR.data hold the header
        // written at offset 0. Only one row of 16 temperatures is expected.
        Assert.Equal((1, 16), (temperatures.GetLength(0), temperatures.GetLength(1)));
        Assert.Equal(25.0, temperatures[0, 0], 6);
        Assert.Equal(50.0, temperatures[0, 1], 6);
    }

    [Fact]
    public void LegacyContainerKeepsEmissivityAndBackgroundInTheirPlaces()
    {
        var image = FlukeIs2Reader.Read(LegacyIs2());

        Assert.Equal((0.5, 20.0), (image.Emissivity, image.BackgroundCelsius));
        // The legacy file repeats the pixel row twice, so [1, 1] is count 350 again and reads as
        // 50 °C.
        Assert.Equal(50.0, image.ToTemperatures()[1, 1], 6);
    }

    [Fact]
    public void DetectorTellsFileKindsAndEmbeddedIs2ExtractsByteForByte()
    {
        // Large enough for two carrier segments.
        var is2 = ZipIs2(padding: 70_000);
        var edited = Jpeg([.. FlukeJpegEmbedding.CreateSegments(is2)]);
        // An APP1 segment whose length 9 counts its own two length bytes, the five bytes of
        // "FLIR\0" and two payload bytes.
        var flir = Jpeg([0xFF, 0xE1, 0, 9, .. "FLIR\0"u8, 1, 2]);

        Assert.Equal(ThermalFileKind.FlukeEditedJpeg, Detect(edited));
        Assert.True(FlukeJpegEmbedding.TryExtract(edited, out var extracted));
        Assert.Equal(is2, extracted);
        // An APP0 segment without a Fluke or FLIR marker must be classed as a plain JPEG.
        Assert.Equal(ThermalFileKind.OtherJpeg, Detect(Jpeg([0xFF, 0xE0, 0, 4, 0, 0])));
        Assert.Equal(ThermalFileKind.FlirJpeg, Detect(flir));
        Assert.Equal(ThermalFileKind.FlukeIs2, Detect(is2));
        Assert.Equal(ThermalFileKind.FlukeIs2Legacy, Detect(LegacyIs2()));
    }

    private static ThermalFileKind Detect(byte[] file) => ThermalFileDetector.Detect(new MemoryStream(file));

    /// <summary>
    /// Wraps the given segments between the start marker and a minimal scan header with end marker,
    /// which is enough for detection and extraction.
    /// </summary>
    private static byte[] Jpeg(params byte[][] segments) =>
        [0xFF, 0xD8, .. segments.SelectMany(segment => segment), 0xFF, 0xDA, 0, 2, 0xFF, 0xD9];

    private static byte[] ZipIs2(int padding = 0)
    {
        byte[] segment = [.. F32(1, -20), .. F32(2, 120), .. F32(3, 0), .. F32(4, 10), .. F32(5, 0)];
        // 0x20 and 0x28 are the varint keys of fields 4 and 5; floats 10 and 11 carry emissivity
        // 0.5 and background 20.
        byte[] info = [0x20, 32, 0x28, 4, .. F32(10, 0.5f), .. F32(11, 20)]; // width 16, height 2 (zigzag)
        // 64 bytes: the header row at offset 0, then 16 little-endian counts from offset 32.
        byte[] data = new byte[16 * 2 * 2];
        "\u0001RIMT"u8.CopyTo(data);
        for (int i = 0; i < 16; i++) BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(32 + 2 * i), Pixels[i]);

        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            Add(zip, "CalibrationData.gpbenc", Ld(3, Ld(9, segment)));
            Add(zip, "Images/Main/IRImageInfo.gpbenc", info);
            Add(zip, "Images/Main/IR.data", data);
            // Padding is stored uncompressed so the archive really grows past one carrier segment.
            if (padding > 0) Add(zip, "Padding.bin", new byte[padding], CompressionLevel.NoCompression);
        }
        return stream.ToArray();
    }

    private static byte[] LegacyIs2()
    {
        // A 12-byte header, of which only the first four big-endian ushorts are set, followed by
        // two rows of 16 counts.
        byte[] infrared = new byte[12 + 16 * 2 * 2];
        ushort[] header = [1, 2, 16, 16]; // version, height, width, calibration bands
        for (int i = 0; i < 4; i++) BinaryPrimitives.WriteUInt16BigEndian(infrared.AsSpan(2 * i), header[i]);
        for (int i = 0; i < 32; i++) BinaryPrimitives.WriteUInt16BigEndian(infrared.AsSpan(12 + 2 * i), Pixels[i % 16]);
        // One band, -20.0..120.0 °C; the reader takes its three floats as C, B and A.
        byte[] calibration = new byte[42 + 16];
        calibration[41] = 1;
        // Range limits are written in tenths: -200 and 1200 give -20.0 and 120.0 °C.
        BinaryPrimitives.WriteInt16BigEndian(calibration.AsSpan(42), -200);
        BinaryPrimitives.WriteInt16BigEndian(calibration.AsSpan(44), 1200);
        BinaryPrimitives.WriteSingleBigEndian(calibration.AsSpan(50), 10);
        byte[] objectParameters = new byte[8];
        // Object parameters in order: emissivity 0.5, then background 20 °C, both big-endian
        // floats.
        BinaryPrimitives.WriteSingleBigEndian(objectParameters, 0.5f);
        BinaryPrimitives.WriteSingleBigEndian(objectParameters.AsSpan(4), 20);

        (ushort Id, byte[] Body)[] sections = [(0x0017, infrared), (0x0044, calibration), (0x0040, objectParameters)];
        // The ten-byte file header ends with the section count, here 3.
        var file = new List<byte> { 0, 1, 0, 1, 0, 0, 0, 0, 0, (byte)sections.Length };
        foreach (var (id, body) in sections)
            file.AddRange([(byte)(id >> 8), (byte)id, 0, (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length]);
        foreach (var (_, body) in sections) file.AddRange(body);
        return file.ToArray();
    }

    private static void Add(ZipArchive zip, string name, byte[] bytes, CompressionLevel level = CompressionLevel.Optimal)
    {
        using var entry = zip.CreateEntry(name, level).Open();
        entry.Write(bytes);
    }

    // Protobuf fields with one-byte keys and lengths, which is all these small messages need.
    private static byte[] F32(int number, float value)
    {
        // The key byte is the field number shifted left three bits, OR wire type 5 (32-bit); field
        // 10 gives 0x55.
        byte[] field = [(byte)(number << 3 | 5), 0, 0, 0, 0];
        BinaryPrimitives.WriteSingleLittleEndian(field.AsSpan(1), value);
        return field;
    }

    /// <summary>
    /// Wire type 2 with a one-byte length, so a body must stay under 128 bytes. The nested
    /// calibration is 27 bytes inside, 29 outside.
    /// </summary>
    private static byte[] Ld(int number, byte[] body) => [(byte)(number << 3 | 2), (byte)body.Length, .. body];
}
