/*
 * Uses a temporary directory per test to check report export. The radiometric image writer saves a
 * Fluke IS2 as an edited JPEG carrying the IS2, and a FLIR JPEG with its FLIR and EXIF segments
 * kept, each with the app's metadata record. The output plan numbers image names by source order
 * and refuses a destination equal to a source. The target-name paste plan fills the selected rows
 * but refuses rows that changed since it was made.
 */
using System.IO;
using AlraTia.App.Services;
using AlraTia.Core.Fluke;
using AlraTia.Core.Services;

namespace AlraTia.Tests;

public sealed class ReportExportTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own root, removed with
    /// everything in it by Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("alratia-report-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void RadiometricImageWriterSavesFlukeAndFlirSourcesAsImagesThatLoadAgain()
    {
        // A ZIP signature makes the file an IS2 to the detector; its size needs two carrier segments.
        var is2 = new byte[100_000];
        // A fixed seed keeps the random bytes the same on every run; the ZIP signature then
        // overwrites the first four.
        new Random(7).NextBytes(is2);
        "PK\x03\x04"u8.CopyTo(is2);
        var fluke = Path.Combine(_root, "IR_0001.is2");
        File.WriteAllBytes(fluke, is2);
        byte[] flirSegment = [0xFF, 0xE1, 0, 9, .. "FLIR\0"u8, 1, 2];
        // The EXIF segment holds the orientation that the saved rotation counts from.
        byte[] exifSegment = [0xFF, 0xE1, 0, 10, .. "Exif\0\0"u8, 6, 0];
        var flir = Path.Combine(_root, "FLIR0002.jpg");
        // Start marker, EXIF, FLIR segment, a minimal scan with one data byte, end marker.
        File.WriteAllBytes(flir, [0xFF, 0xD8, .. exifSegment, .. flirSegment, 0xFF, 0xDA, 0, 2, 0x11, 0xFF, 0xD9]);
        var composite = Path.Combine(_root, "000000.jpg");
        File.WriteAllBytes(composite, [0xFF, 0xD8, 0xFF, 0xE0, 0, 4, 0x4A, 0x46, 0xFF, 0xDA, 0, 2, 0x11, 0xFF, 0xD9]);
        var plan = ReportOutputPlan.Create(Path.Combine(_root, "out", "보고서.docx"), [fluke, flir]);
        plan.PrepareDestination();
        var saved = new List<string>();
        var failures = new List<string>();

        // Both jobs share one composite image; each metadata factory supplies the Target that must
        // appear in its saved file. Write returns whether it was cancelled.
        var cancelled = RadiometricImageWriter.Write(
            [new RadiometricImageJob(fluke, "IR_0001.is2", composite, null, () => new AlraTiaMetadata { Target = "변압기 A" }),
             new RadiometricImageJob(flir, "FLIR0002.jpg", composite, null, () => new AlraTiaMetadata { Target = "변압기 B" })],
            plan, saved, failures, null, CancellationToken.None);

        Assert.False(cancelled);
        Assert.Empty(failures);
        Assert.Equal(2, saved.Count);
        Assert.Equal(ThermalFileKind.FlukeEditedJpeg, ThermalFileDetector.Detect(saved[0]));
        Assert.True(FlukeJpegEmbedding.TryExtract(File.ReadAllBytes(saved[0]), out var extracted));
        // The saved Fluke image must carry the exact IS2 bytes, not a re-encoding.
        Assert.Equal(is2, extracted);
        Assert.Equal("변압기 A", JpegMetadataService.Read(saved[0], out _)?.Target);
        Assert.Equal(ThermalFileKind.FlirJpeg, ThermalFileDetector.Detect(saved[1]));
        // Both segments must appear somewhere after the start marker in the saved FLIR file.
        Assert.True(File.ReadAllBytes(saved[1]).AsSpan().IndexOf(flirSegment) > 0);
        Assert.True(File.ReadAllBytes(saved[1]).AsSpan().IndexOf(exifSegment) > 0);
        Assert.Equal("변압기 B", JpegMetadataService.Read(saved[1], out _)?.Target);
    }

    [Fact]
    public void ReportOutputPlanNamesImagesInOrderAndRefusesToWriteOverASourcePhoto()
    {
        // The first source already carries a numbered prefix and an edit suffix, yet its output is
        // numbered by position: 수정001_IR_0001.JPG.
        string[] sources = [Path.Combine(_root, "수정002_IR_0001_편집.jpg"), Path.Combine(_root, "IR_0002.is2")];

        var plan = ReportOutputPlan.Create(Path.Combine(_root, "보고서.docx"), sources);

        Assert.Equal(["수정001_IR_0001.JPG", "수정002_IR_0002.JPG"], plan.ImagePaths.Select(Path.GetFileName));
        // Using the IS2 source itself as the report path must throw before anything is written.
        Assert.Throws<IOException>(() => ReportOutputPlan.Create(sources[1], sources));
    }

    [Fact]
    public void TargetNamePastePlanFillsTheSelectedRowsAndRefusesRowsChangedSinceThePlan()
    {
        Row[] rows = [new("A"), new(""), new("C")];
        string Name(Row row) => row.Name;
        void SetName(Row row, string name) => row.Name = name;

        // The selected indices [2, 1] are filled in row order: row 1 gets 가, row 2 gets 나.
        var plan = TargetNamePastePlan<Row>.Create(rows, [2, 1], ["가", "나"], Name, row => "사진.jpg");
        Assert.True(plan.TryApply(rows, Name, SetName, out _));
        Assert.Equal(["A", "가", "나"], rows.Select(Name));

        var renamed = TargetNamePastePlan<Row>.Create(rows, [0], ["다"], Name, row => "사진.jpg");
        rows[0].Name = "B";
        // Row 0 was renamed after the plan was made, so applying it is refused.
        Assert.False(renamed.TryApply(rows, Name, SetName, out _));
        var reordered = TargetNamePastePlan<Row>.Create(rows, [0], ["다"], Name, row => "사진.jpg");
        Assert.False(reordered.TryApply(rows.Reverse().ToArray(), Name, SetName, out _));
        Assert.Equal(["B", "가", "나"], rows.Select(Name));
    }

    private sealed class Row(string name)
    {
        public string Name { get; set; } = name;
    }
}
