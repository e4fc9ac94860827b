using System.IO;
using AlraTia.Core.Fluke;
using AlraTia.Core.Services;

namespace AlraTia.App.Services;

/// <summary>
/// One image to save beside the report: the source photo, its display name, the composite JPEG
/// staged for it (null when preparing it failed, with the message in PreparationFailure) and the
/// edit record to store in it.
/// </summary>
public sealed record RadiometricImageJob(
    string SourcePath,
    string FileName,
    string? StagedCompositePath,
    string? PreparationFailure,
    Func<AlraTiaMetadata> CreateMetadata);

/// <summary>
/// Saves the staged composite JPEGs as radiometric images: each carries its source's measurement
/// data (the Fluke IS2, or the FLIR APP1 segments) and the edit record, so a saved image loads
/// again as a thermal photo with its edits. Pure byte work.
/// </summary>
public static class RadiometricImageWriter
{
    /// <summary>
    /// Saved paths go to saved and messages to failures; progress runs from 0.72 to 1. Returns
    /// true when cancelled before every job was handled.
    /// </summary>
    public static bool Write(
        IReadOnlyList<RadiometricImageJob> jobs,
        ReportOutputPlan plan,
        List<string> saved,
        List<string> failures,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        for (var index = 0; index < jobs.Count; index++)
        {
            if (cancellationToken.IsCancellationRequested) return true;
            var job = jobs[index];
            if (job.StagedCompositePath is null)
            {
                failures.Add(job.PreparationFailure ?? job.FileName + ": 합성 이미지를 준비하지 못했습니다.");
            }
            else
            {
                string? temporary = null;
                try
                {
                    var jpeg = JpegMetadataService.Write(
                        File.ReadAllBytes(job.StagedCompositePath),
                        job.CreateMetadata(),
                        RadiometricSegments(job.SourcePath));
                    temporary = plan.TemporaryImagePath(index);
                    using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(jpeg);
                        stream.Flush(flushToDisk: true);
                    }
                    plan.CommitImage(temporary, index);
                    saved.Add(plan.ImagePaths[index]);
                }
                catch (Exception exception)
                {
                    AppLog.Write(exception, "열화상 이미지 저장 실패: " + job.FileName);
                    failures.Add(job.FileName + ": " + ImageSaveFailureMessage.FromException(exception));
                }
                finally
                {
                    // After a commit the temporary file has moved, so this deletes only leftovers.
                    ReportOutputPlan.TryDeleteFile(temporary);
                }
            }
            progress?.Report(0.72 + 0.28 * (index + 1) / jobs.Count);
        }
        return false;
    }

    /// <summary>
    /// The source's measurement data as complete JPEG segments: a Fluke IS2 (or the one carried in
    /// an edited JPEG) in carrier segments, or the FLIR APP1 segments with the source's EXIF.
    /// </summary>
    private static IReadOnlyList<byte[]> RadiometricSegments(string sourcePath)
    {
        var source = File.ReadAllBytes(sourcePath);
        using var probe = new MemoryStream(source, writable: false);
        switch (ThermalFileDetector.Detect(probe))
        {
            case ThermalFileKind.FlukeIs2 or ThermalFileKind.FlukeIs2Legacy:
                return FlukeJpegEmbedding.CreateSegments(source);
            case ThermalFileKind.FlukeEditedJpeg when FlukeJpegEmbedding.TryExtract(source, out var is2):
                return FlukeJpegEmbedding.CreateSegments(is2);
            case ThermalFileKind.FlirJpeg:
                return JpegMetadataService.FlirSegments(source);
            default:
                throw new InvalidDataException("원본 사진에서 열화상 측정 정보를 찾지 못했습니다.");
        }
    }
}
