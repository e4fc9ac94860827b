/*
 * Builds a tiny baseline JPEG in memory and temporary files to test photo loading. The ExifTool
 * reader returns metadata of a plain JPEG with empty thermal and embedded images, and a missing
 * ExifTool binary reports ToolMissing. The app's saved-edit record round-trips through Write and
 * Read. A damaged record reads as unreadable, while a JPEG without a record reads as null.
 */
using System.Text;
using System.Text.Json;
using AlraTia.App.Services;
using AlraTia.Core.Domain;

namespace AlraTia.Tests;

public class PhotoLoadingTests
{
    /// <summary>An 8x8 grey baseline JPEG: JFIF, one quantisation table, one-code Huffman tables, a flat block.</summary>
    private static byte[] TinyJpeg() =>
    [
        0xFF, 0xD8,
        0xFF, 0xE0, 0x00, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0x00, 0x01, 0x01, 0x00, 0x00, 0x01, 0x00, 0x01, 0x00, 0x00,
        0xFF, 0xDB, 0x00, 0x43, 0x00, .. Enumerable.Repeat((byte)1, 64),
        0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x00, 0x08, 0x00, 0x08, 0x01, 0x01, 0x11, 0x00,
        0xFF, 0xC4, 0x00, 0x14, 0x00, 0x01, .. new byte[15], 0x00,
        0xFF, 0xC4, 0x00, 0x14, 0x10, 0x01, .. new byte[15], 0x00,
        0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00,
        0x3F,
        0xFF, 0xD9
    ];

    private static string TempJpeg(byte[] bytes)
    {
        // A Guid in the name keeps parallel tests apart; each caller deletes the file in its
        // finally block.
        var path = Path.Combine(Path.GetTempPath(), $"alratia-test-{Guid.NewGuid():N}.jpg");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task ExifToolReaderReturnsMetadataOfAPlainJpeg()
    {
        var path = TempJpeg(TinyJpeg());
        try
        {
            // Runs ExifTool from a fixed path, so the test needs the tool installed there.
            var extraction = await new ExifToolExtractionReader("/usr/bin/exiftool").ReadAsync(path);

            Assert.Equal("JPEG", extraction.Metadata["FileType"].GetString());
            Assert.Equal(8, extraction.Metadata["ImageWidth"].GetInt32());
            // A plain JPEG carries no thermal data, so both byte arrays come back empty rather
            // than null.
            Assert.Empty(extraction.RawThermalImage!);
            Assert.Empty(extraction.EmbeddedImage!);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task MissingExifToolIsReportedAsToolMissing()
    {
        // A path that does not exist, so the availability check must report the tool as missing.
        var reader = new ExifToolExtractionReader(Path.Combine(Path.GetTempPath(), "no-such-exiftool"));

        var error = await Assert.ThrowsAsync<ExifToolException>(() => reader.CheckAvailabilityAsync());

        Assert.Equal(ExifToolFailureKind.ToolMissing, error.Kind);
    }

    [Fact]
    public void SavedEditsReadBackFromTheJpeg()
    {
        var region = JsonDocument.Parse("""{"schemaVersion":1,"regionCode":"x"}""").RootElement;
        var saved = JpegMetadataService.CreateMetadata("고객", "대상", [new(1, 2), new(3, 4)], new ThermalBox(1, 1, 5, 6), 3,
            "흑백", "hist", true, 0.4, "thin", false, 0, "shade", orientationNormalized: true, overlayAlignment: 0,
            overlayAlignmentX: 0.1, overlayAlignmentY: -0.2, previewScaleBar: true, weatherRegion: region, gradeSelection: "fail");
        var path = TempJpeg(JpegMetadataService.Write(TinyJpeg(), saved));
        try
        {
            var read = JpegMetadataService.Read(path, out _);

            Assert.NotNull(read);
            Assert.False(read.IsUnreadable);
            Assert.Equal([[1, 2], [3, 4]], read.Spots);
            Assert.Equal([1, 1, 5, 6], read.Box);
            Assert.Equal((3, "흑백", "fail", "고객", 0.1), (read.Rotation, read.Palette, read.GradeSelection, read.Location, read.OverlayAlignmentX));
            // The weather region JSON must come back with its raw text unchanged.
            Assert.Equal(region.GetRawText(), read.WeatherRegion?.GetRawText());
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void DamagedRecordReadsAsUnreadableAndAbsentRecordAsNone()
    {
        var saved = JpegMetadataService.CreateMetadata("", "", [], null, 0, "", "", false, 0, "", false, 0, "",
            orientationNormalized: true, overlayAlignment: 0, overlayAlignmentX: 0, overlayAlignmentY: 0,
            previewScaleBar: false, weatherRegion: null);
        var jpeg = JpegMetadataService.Write(TinyJpeg(), saved);
        // Skips the eight bytes of the record marker to reach the start of its JSON.
        var json = jpeg.AsSpan().IndexOf("ALRATIA\0"u8) + 8;
        // Overwrites the first three JSON bytes with "{{{" while leaving the marker in place. The
        // record is found but cannot be parsed, so it reads as unreadable instead of null.
        Encoding.ASCII.GetBytes("{{{").CopyTo(jpeg, json);

        Assert.True(JpegMetadataService.Read(jpeg, out _)!.IsUnreadable);
        Assert.Null(JpegMetadataService.Read(TinyJpeg(), out _));
    }
}
