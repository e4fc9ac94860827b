/*
 * Builds a multi-page Word inspection report from photos: a Word template's body is copied once
 * per photo, its `{{KEY}}` tokens are filled with that photo's values, and THERMAL/REAL table
 * cells get embedded images. An optional cover is placed first, and the finished package is
 * written to a staging file before being committed through `ReportOutputPlan`. During page
 * building, a composite JPEG is rendered for each photo into a temporary folder. After the report
 * is committed, those staged files go to `RadiometricImageWriter`, so image failures after the
 * commit become entries in a partial result rather than exceptions. `ReplaceTokens` is shared by
 * page and cover filling and works on a paragraph's concatenated text, so tokens split across runs
 * are still found.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using AlraTia.App.ViewModels;
using AlraTia.Core.Domain;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AlraTia.App.Services;

/// 기존 체계의 Word 파일을 저장되는 구조까지 복제해 채우는 다중 사진 보고서 내보내기.
public sealed partial class OpenXmlReportExporter
{
    /// <summary>
    /// Source of `DocProperties` ids for inserted drawings; it only grows and is never reset, so
    /// every picture added by this instance gets a distinct id.
    /// </summary>
    private uint _drawingId = 1;

    public Task<ReportExportResult> ExportAsync(
        IReadOnlyList<PhotoViewModel> photos,
        ReportExportOptions options,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Windows 이미지 인코더가 STA를 전제로 하므로 STA 스레드에서 내보낸다.
        return StaTask.Run(() => Export(photos, options, progress, cancellationToken));
    }

    private ReportExportResult Export(
        IReadOnlyList<PhotoViewModel> photos,
        ReportExportOptions options,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // Validation comes before `PrepareDestination`, so an empty photo list or missing
        // templates fails without touching the output location.
        cancellationToken.ThrowIfCancellationRequested();
        if (photos.Count == 0) throw new InvalidOperationException("보고서로 만들 사진이 없습니다.");
        ArgumentNullException.ThrowIfNull(options.Templates);

        // The plan works out where the report and the image folder go from the output path and all
        // photo file paths; the commit, cleanup and folder removal below go through it.
        var plan = ReportOutputPlan.Create(
            options.OutputPath,
            photos.Select(static photo => photo.FilePath).ToArray());
        // Unique suffix so a concurrent or leftover staging file is never reused; the file is
        // opened with `CreateNew` below.
        var stagingPath = plan.ReportPath + ".tmp-" + Guid.NewGuid().ToString("N");
        // Per-export scratch folder for the composite JPEGs; the outer finally deletes it however
        // the export ends.
        var renderRoot = Path.Combine(
            Path.GetTempPath(),
            AwsPreviewBuildProfile.StorageNamespace,
            "Report-" + Guid.NewGuid().ToString("N"));
        // Both arrays are indexed like `photos`: each index holds either a prepared composite path
        // or a failure message, or neither if rendering never reached it.
        var preparedCompositePaths = new string?[photos.Count];
        var preparationFailures = new string?[photos.Count];
        var saved = new List<string>();
        var failures = new List<string>();
        var reportCommitted = false;

        try
        {
            // Everything up to `CommitReport` sits in the inner try, so the staging file is
            // deleted even when building the document throws.
            plan.PrepareDestination();
            cancellationToken.ThrowIfCancellationRequested();
            Directory.CreateDirectory(renderRoot);

            try
            {
                // Word/ZipArchive가 보고서 원본을 저장하는 중간 요청/응답 버퍼도 공개 위치에 남기지 않는다.
                using var report = new ClearableMemoryStream();
                // The template is edited in memory, so the template bytes themselves are never
                // modified.
                report.Write(options.Templates.ReportBytes.Span);
                report.Position = 0;

                using (var document = WordprocessingDocument.Open(report, isEditable: true))
                {
                    var main = document.MainDocumentPart
                        ?? throw new InvalidDataException("보고서 양식에 본문이 없습니다.");
                    var body = (main.Document
                        ?? throw new InvalidDataException("보고서 양식 문서를 읽지 못했습니다.")).Body
                        ?? throw new InvalidDataException("보고서 양식의 본문 구조가 손상되었습니다.");
                    // The body-level section properties are kept aside; new page blocks are
                    // inserted before them so they remain the body's last child.
                    var sectionProperties = body.Elements<SectionProperties>().LastOrDefault();
                    SetReportMargins(sectionProperties);
                    // Deep clones of the page-one content serve as a master copy; each photo page
                    // is cloned again from it, because the originals are removed from the body
                    // next.
                    var templateBlocks = body.ChildElements
                        .Where(static element => element is not SectionProperties)
                        .Select(static element => element.CloneNode(true))
                        .ToArray();
                    if (templateBlocks.Length == 0)
                        throw new InvalidDataException("보고서 양식의 1쪽 본문이 비어 있습니다.");
                    // Slot detection lets the renderer skip an image kind the template has no cell
                    // for.
                    var hasThermalSlot = templateBlocks.Any(static block => ContainsToken(block.InnerText, "THERMAL"));
                    var hasRealSlot = templateBlocks.Any(static block => ContainsToken(block.InnerText, "REAL"));

                    // Only the template content is removed, so the body is left holding just its
                    // section properties before pages are added.
                    foreach (var block in body.ChildElements.Where(static element => element is not SectionProperties).ToArray())
                        block.Remove();

                    for (var index = 0; index < photos.Count; index++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var photo = photos[index];
                        // Artifacts hold the per-page images plus a reusable composite that is
                        // passed to `RenderCompositeJpeg` below.
                        var artifacts = ThermalExportRenderer.RenderReportArtifacts(
                            photo,
                            hasThermalSlot,
                            hasRealSlot,
                            options.ImageEncoding);
                        // A fresh clone per photo, so filling one page never alters the master
                        // blocks or other pages.
                        var page = templateBlocks.Select(static element => element.CloneNode(true)).ToList();
                        // Applied before insertion because `AddPageBreakBefore` may prepend a new
                        // paragraph to this list, and that paragraph must be inserted too.
                        if (index > 0) AddPageBreakBefore(page);
                        foreach (var element in page)
                        {
                            if (sectionProperties is not null)
                                body.InsertBefore(element, sectionProperties);
                            else
                                body.Append(element);
                        }

                        // Pages are filled after insertion into the body, so image parts are added
                        // to the main part that owns the body.
                        FillPhotoPage(main, page, photo, options, artifacts);
                        cancellationToken.ThrowIfCancellationRequested();
                        try
                        {
                            // A failed composite does not stop the report: the message is stored
                            // per index and passed to the image writer later.
                            var preparedJpeg = ThermalExportRenderer.RenderCompositeJpeg(
                                photo,
                                artifacts.ReusableCompositeImage);
                            var preparedPath = Path.Combine(renderRoot, $"{index:D6}.jpg");
                            File.WriteAllBytes(preparedPath, preparedJpeg);
                            preparedCompositePaths[index] = preparedPath;
                        }
                        catch (Exception exception)
                        {
                            AppLog.Write(exception, "합성 JPEG 준비 실패: " + photo.FileName);
                            preparationFailures[index] =
                                photo.FileName + ": " +
                                ImageSaveFailureMessage.FromException(exception);
                        }
                        // Page building covers the first 72% of progress, e.g. page 5 of 10
                        // reports 5/10 × 0.72 = 0.36.
                        progress?.Report((index + 1.0) / photos.Count * 0.72);
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // The cover is added last so it is inserted ahead of the already built pages
                    // and is filled with totals over all photos.
                    if (options.IncludeCover)
                        PrependCover(document, options.Templates.CoverBytes,
                            BuildCoverMapping(photos, options));
                    // Normalization and `Save` happen inside the `using`, before the package is
                    // disposed and flushed into `report`.
                    ReportOfficeCompatibility.Normalize(main);
                    main.Document!.Save();
                }

                cancellationToken.ThrowIfCancellationRequested();
                report.Position = 0;
                // `CreateNew` fails if a file with the staging name already exists, and
                // `flushToDisk` forces the bytes to disk before the commit.
                using (var staged = new FileStream(
                    stagingPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                {
                    report.CopyTo(staged);
                    staged.Flush(flushToDisk: true);
                }
                cancellationToken.ThrowIfCancellationRequested();
                // From here on the report exists at its destination, and the catch filter below
                // depends on this flag.
                plan.CommitReport(stagingPath);
                reportCommitted = true;
            }
            finally
            {
                ReportOutputPlan.TryDeleteFile(stagingPath);
            }

            // Saving the radiometric images runs outside the inner try, because the staging file
            // is no longer needed once the report is committed.
            var cancelled = SaveRadiometricImages(
                photos,
                preparedCompositePaths,
                preparationFailures,
                options,
                plan,
                saved,
                failures,
                progress,
                cancellationToken);

            // A cancelled run keeps the last progress value reported by the writer instead of
            // jumping to completion.
            if (!cancelled) progress?.Report(1);
            return new ReportExportResult(
                plan.ReportPath,
                plan.ImageFolder,
                saved,
                failures,
                cancelled,
                photos.Count - saved.Count - failures.Count);
        }
        catch (Exception exception) when (reportCommitted)
        {
            // Reached only after the commit; earlier exceptions skip this handler and propagate to
            // the caller.
            AppLog.Write(exception, "보고서 저장 후 이미지 처리 중단");
            // Photos neither saved nor failed are reported as not processed; `Math.Max` below
            // keeps that count from going negative.
            var count = photos.Count - saved.Count - failures.Count;
            // Only a cancellation requested through this token counts as a cancel; any other
            // exception is recorded as a failure.
            var canceled = exception is OperationCanceledException && cancellationToken.IsCancellationRequested;
            if (!canceled)
                failures.Add(
                    "이미지 처리 중단: " +
                    ImageSaveFailureMessage.FromException(exception));
            return new ReportExportResult(
                plan.ReportPath,
                plan.ImageFolder,
                saved,
                failures,
                canceled,
                Math.Max(0, count));
        }
        finally
        {
            // Repeated here so a failure between the inner finally and this point still leaves no
            // staging file.
            ReportOutputPlan.TryDeleteFile(stagingPath);
            // Removes the image folder if it stayed empty, e.g. when every image failed or the
            // export stopped early.
            plan.RemoveEmptyImageFolder();
            try
            {
                if (Directory.Exists(renderRoot))
                    Directory.Delete(renderRoot, recursive: true);
            }
            catch (Exception exception)
            {
                AppLog.Write(exception, "보고서 임시 렌더 정리 실패: " + renderRoot);
            }
        }
    }

    /// <summary>
    /// Fills one photo page: image cells are replaced first, then text tokens in the remaining
    /// paragraphs are substituted with "-" for missing values.
    /// </summary>
    private void FillPhotoPage(
        MainDocumentPart main,
        IReadOnlyList<OpenXmlElement> blocks,
        PhotoViewModel photo,
        ReportExportOptions options,
        ThermalReportArtifacts artifacts)
    {
        // Keys are case-insensitive, matching the case-insensitive `TokenPattern`, so `{{name}}`
        // and `{{NAME}}` both resolve.
        var date = options.DateForPhoto(photo);
        var mapping = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["DATE"] = $"{date.Year}년 {date.Month:00}월 {date.Day:00}일",
            ["LOCATION"] = NullIfEmpty(options.CustomerName),
            ["NAME"] = NullIfEmpty(photo.TargetName),
            ["TEMP"] = options.AmbientTemperature?.ToString("0.0", CultureInfo.InvariantCulture),
            ["DIFF"] = photo.SpotDifferenceValue?.ToString("0.0", CultureInfo.InvariantCulture),
            ["BOXDIFF"] = photo.BoxStats?.Difference.ToString("0.0", CultureInfo.InvariantCulture),
            ["MAX"] = photo.BoxStats?.Maximum.ToString("0.0", CultureInfo.InvariantCulture),
            ["MIN"] = photo.BoxStats?.Minimum.ToString("0.0", CultureInfo.InvariantCulture),
            ["AVG"] = photo.BoxStats?.Average.ToString("0.0", CultureInfo.InvariantCulture),
            ["SP1"] = Spot(photo, 0),
            ["SP2"] = Spot(photo, 1),
            ["SP3"] = Spot(photo, 2),
            ["RESULT"] = photo.ResultText
        };
        // A temperature fetched per photo, from its own region and date, replaces the typed one.
        if (options.AmbientTemperatureForPhoto is { } ambient)
            mapping["TEMP"] = ambient(photo)?.ToString("0.0", CultureInfo.InvariantCulture);

        // The cells are materialized first because `FillImageCell` removes their content, which
        // would otherwise disturb enumeration. Cells are processed before paragraphs, so their
        // token text is gone before replacement.
        foreach (var cell in blocks.SelectMany(DescendantsAndSelf<TableCell>).ToArray())
        {
            if (ContainsToken(cell.InnerText, "THERMAL"))
                FillImageCell(main, cell, artifacts.ThermalImage, "열화상");
            else if (ContainsToken(cell.InnerText, "REAL"))
                FillImageCell(main, cell, artifacts.RealImage, "실화상");
        }
        // `omitInvalidSpotUnits` is turned on only for photo pages; the cover never hides unit
        // text.
        foreach (var paragraph in blocks.SelectMany(DescendantsAndSelf<Paragraph>))
            ReplaceTokens(paragraph, mapping, "-", omitInvalidSpotUnits: true);
    }

    /// <summary>
    /// Copies the cover template's body to the front of the report, moving its images along and
    /// substituting tokens with empty text for missing values.
    /// </summary>
    private void PrependCover(
        WordprocessingDocument targetDocument,
        ReadOnlyMemory<byte> coverBytes,
        IReadOnlyDictionary<string, string?> mapping)
    {
        using var stream = new ClearableMemoryStream();
        stream.Write(coverBytes.Span);
        stream.Position = 0;
        // Opened read-only; the cloned blocks are changed, not the cover package.
        using var cover = WordprocessingDocument.Open(stream, false);
        var coverMain = cover.MainDocumentPart
            ?? throw new InvalidDataException("갑지 양식에 본문이 없습니다.");
        var targetMain = targetDocument.MainDocumentPart!;
        var coverBody = coverMain.Document?.Body
            ?? throw new InvalidDataException("갑지 양식 본문을 읽지 못했습니다.");
        var targetBody = targetMain.Document?.Body
            ?? throw new InvalidDataException("보고서 본문을 읽지 못했습니다.");
        // The first existing content element, so each cover block goes before it and the cover
        // keeps its own order.
        var insertionPoint = targetBody.ChildElements.FirstOrDefault(element => element is not SectionProperties);
        var blocks = coverBody.ChildElements
            .Where(element => element is not SectionProperties)
            .Select(element => element.CloneNode(true))
            .ToList();
        // Runs before the blocks are inserted, because the cover's `Embed` ids refer to the cover
        // package and have to be remapped to parts in the report.
        CopyImageRelationships(coverMain, targetMain, blocks);
        foreach (var paragraph in blocks.SelectMany(DescendantsAndSelf<Paragraph>))
            ReplaceTokens(paragraph, mapping, string.Empty);

        // The cover's section settings are carried in a paragraph's properties, which ends the
        // cover as its own section with its own page setup; without them a plain page break
        // separates it from page one.
        var coverSection = ((SectionProperties?)coverBody.Elements<SectionProperties>().LastOrDefault()
            ?.CloneNode(true));
        if (coverSection is not null)
        {
            var sectionParagraph = new Paragraph(new ParagraphProperties(coverSection));
            blocks.Add(sectionParagraph);
        }
        else blocks.Add(new Paragraph(new Run(new Break { Type = BreakValues.Page })));

        foreach (var block in blocks)
        {
            if (insertionPoint is not null) targetBody.InsertBefore(block, insertionPoint);
            else targetBody.PrependChild(block);
        }
    }

    /// <summary>
    /// Totals are graded per photo: NG counts Caution and NC counts Fail.
    /// </summary>
    private static Dictionary<string, string?> BuildCoverMapping(
        IReadOnlyList<PhotoViewModel> photos,
        ReportExportOptions options)
    {
        // Ungraded photos count as Pass through `EffectiveGrade`.
        var passed = photos.Count(photo => EffectiveGrade(photo) == JudgementGrade.Pass);
        var warnings = photos.Count(photo => EffectiveGrade(photo) == JudgementGrade.Caution);
        var critical = photos.Count(photo => EffectiveGrade(photo) == JudgementGrade.Fail);
        // Percentage of photos that are not Pass. For example, 3 photos with 1 pass give 2/3 × 100
        // = 66.67, shown as "66.7" by the "0.#" format.
        var ratio = photos.Count == 0 ? 0 : (photos.Count - passed) / (double)photos.Count * 100;
        // The cover year and month come from the first photo's date.
        var date = options.DateForPhoto(photos[0]);
        return new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["LOCATION"] = options.CustomerName,
            ["MANAGER"] = options.InspectorName,
            ["YEAR"] = date.Year.ToString(CultureInfo.InvariantCulture),
            ["MONTH"] = date.Month.ToString(CultureInfo.InvariantCulture),
            ["TOTAL"] = photos.Count.ToString(CultureInfo.InvariantCulture),
            ["PASS"] = passed.ToString(CultureInfo.InvariantCulture),
            ["NG"] = warnings.ToString(CultureInfo.InvariantCulture),
            ["NC"] = critical.ToString(CultureInfo.InvariantCulture),
            ["RATIO"] = ratio.ToString("0.#", CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// The default grade value means no grade was set, and it is treated as Pass.
    /// </summary>
    internal static JudgementGrade EffectiveGrade(PhotoViewModel photo)
        => photo.GradeValue != default ? photo.GradeValue : JudgementGrade.Pass;

    /// <summary>
    /// Turns each photo into a writer job using the same index as the preparation arrays; metadata
    /// is built lazily through a delegate. The result is the writer's cancelled flag.
    /// </summary>
    private bool SaveRadiometricImages(
        IReadOnlyList<PhotoViewModel> photos,
        IReadOnlyList<string?> stagedCompositePaths,
        IReadOnlyList<string?> preparationFailures,
        ReportExportOptions options,
        ReportOutputPlan plan,
        List<string> saved,
        List<string> failures,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
        => RadiometricImageWriter.Write(
            photos.Select((photo, index) => new RadiometricImageJob(
                photo.FilePath,
                photo.FileName,
                stagedCompositePaths[index],
                preparationFailures[index],
                () => photo.CreateSaveMetadata(options.CustomerName))).ToArray(),
            plan,
            saved,
            failures,
            progress,
            cancellationToken);

    /// <summary>
    /// Replaces a token cell's content with one centered paragraph holding the image, or
    /// placeholder text when there are no bytes.
    /// </summary>
    private void FillImageCell(
        MainDocumentPart main,
        TableCell cell,
        ReportImage? image,
        string name)
    {
        // Cell properties are kept so width and borders survive; everything else, including the
        // token paragraph, is removed.
        foreach (var element in cell.ChildElements.Where(static element => element is not TableCellProperties).ToArray())
            element.Remove();

        var paragraph = new Paragraph(new ParagraphProperties(new Justification
        {
            Val = JustificationValues.Center
        }));
        cell.Append(paragraph);
        // Fixed cell padding makes the cell's inner width predictable for the image sizing below.
        SetCellMargins(cell);

        // A missing image and an empty byte array are handled the same way, so no empty image part
        // is added.
        if (image is null || image.Bytes.Length == 0)
        {
            paragraph.Append(new Run(new Text("(이미지 없음)")));
            return;
        }

        var bytes = image.Bytes;
        // Every call adds a new part, so the same picture used on several pages is stored once per
        // page.
        var imagePart = main.AddImagePart(image.ContentType);
        using (var imageStream = new MemoryStream(bytes))
            imagePart.FeedData(imageStream);
        var relationshipId = main.GetIdOfPart(imagePart);
        (var imageWidth, var imageHeight) = ImageSize(bytes);
        // Width comes from the cell in EMU, or 3,150,000 EMU when the cell declares none or it
        // does not parse.
        var availableCellWidth = CellWidthEmu(cell) ?? 3_150_000L;
        // 72,000 EMU is taken off for padding, with a 720,000 EMU floor. For example, a 3,150,000
        // EMU cell gives 3,078,000.
        var width = Math.Max(720_000, availableCellWidth - 72_000);
        // Height keeps the pixel aspect ratio, with a 360,000 EMU floor. For example, a 640×480
        // image in a 3,078,000 EMU width gives round(3,078,000 × 480 / 640) = 2,308,500.
        var height = Math.Max(360_000, (long)Math.Round(width * imageHeight / (double)imageWidth));
        paragraph.Append(new Run(CreateDrawing(relationshipId, name, image.Extension, width, height)));
    }

    /// <summary>
    /// Builds an inline DrawingML picture pointing at the embedded image part by relationship id,
    /// with zero effect extents and wrap distances so it sits flush in the paragraph.
    /// </summary>
    private Drawing CreateDrawing(
        string relationshipId,
        string name,
        string extension,
        long width,
        long height)
        => new(
            new DW.Inline(
                new DW.Extent { Cx = width, Cy = height },
                new DW.EffectExtent
                {
                    LeftEdge = 0,
                    TopEdge = 0,
                    RightEdge = 0,
                    BottomEdge = 0
                },
                new DW.DocProperties { Id = _drawingId++, Name = name },
                new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks
                {
                    NoChangeAspect = true
                }),
                new A.Graphic(new A.GraphicData(
                    new PIC.Picture(
                        new PIC.NonVisualPictureProperties(
                            new PIC.NonVisualDrawingProperties { Id = 0, Name = name + extension },
                            new PIC.NonVisualPictureDrawingProperties()),
                        new PIC.BlipFill(
                            new A.Blip
                            {
                                Embed = relationshipId,
                                CompressionState = A.BlipCompressionValues.Print
                            },
                            new A.Stretch(new A.FillRectangle())),
                        new PIC.ShapeProperties(
                            new A.Transform2D
                            {
                                Offset = new A.Offset { X = 0, Y = 0 },
                                Extents = new A.Extents { Cx = width, Cy = height }
                            },
                            new A.PresetGeometry(new A.AdjustValueList())
                            {
                                Preset = A.ShapeTypeValues.Rectangle
                            })))
                {
                    // The graphic data URI is the DrawingML picture namespace, which marks the
                    // content as a `pic:pic` element.
                    Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture"
                })
            )
            {
                // Zero distances keep text from being pushed away from the inline picture.
                DistanceFromTop = 0,
                DistanceFromBottom = 0,
                DistanceFromLeft = 0,
                DistanceFromRight = 0
            }
        );

    /// XML 1.0이 허용하지 않는 제어 문자는 보고서를 손상시키지 않도록 제거한다.
    internal static string XmlSafe(string value)
    {
        // The output can only shrink or stay the same length: characters are copied, dropped, or
        // mapped one for one to '\n'.
        var builder = new StringBuilder(value.Length);
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (char.IsHighSurrogate(character) &&
                index + 1 < value.Length &&
                char.IsLowSurrogate(value[index + 1]))
            {
                builder.Append(character).Append(value[++index]);
            }
            else if (character is '\u000B' or '\u000C' or '\u0085' or '\u2028' or '\u2029')
            {
                // 세로/용지 바꿈과 Unicode 줄·문단 구분자는 한 줄 안의 공백으로 폄하지 않고
                // WordprocessingML의 명시적인 줄바꿈으로 보존한다.
                builder.Append('\n');
            }
            else if (XmlConvert.IsXmlChar(character))
            {
                // Tab, CR and LF pass here; CR and LF are turned into `Break` elements later by
                // `ReplaceTokens`.
                builder.Append(character);
            }
        }

        return builder.ToString();
    }

    /// 토큰이 여러 Run에 나뉘어도 텍스트 요소 다수에 걸친 위치를 보존해 서식은 첫 Run의 것을 유지한다.
    private static void ReplaceTokens(
        Paragraph paragraph,
        IReadOnlyDictionary<string, string?> mapping,
        string noneText,
        bool omitInvalidSpotUnits = false)
    {
        // All `Text` descendants are treated as one string, in document order, so a token split
        // across runs is still matched.
        var texts = paragraph.Descendants<Text>().ToList();
        if (texts.Count == 0) return;

        // Unknown keys stay as they are; only tokens present in `mapping` are matched and
        // replaced.
        var original = string.Concat(texts.Select(static text => text.Text));
        // Fast exit for paragraphs that contain no token opener.
        if (!original.Contains("{{", StringComparison.Ordinal)) return;
        // Matches come from the unmodified concatenation, so their indices refer to `original` and
        // `bounds`, not to the texts being edited.
        var matches = TokenPattern().Matches(original).Cast<Match>()
            .Where(match => mapping.ContainsKey(match.Groups[1].Value))
            .Reverse()
            .ToArray();
        if (matches.Length == 0) return;

        // Each text's half-open range in `original`. For example, texts "Name: {{NA" and "ME}}"
        // give (0,10) and (10,14).
        var bounds = new List<(int Start, int End)>();
        var offset = 0;
        foreach (var text in texts)
        {
            bounds.Add((offset, offset + text.Text.Length));
            offset += text.Text.Length;
        }

        // 같은 원본에서 찾은 뒤 뒤에서 바꾸면 앞쪽 토큰의 위치가 흔들리지 않는다.
        foreach (var match in matches)
        {
            // The key is taken as written; lookups still succeed for any casing because the
            // mapping dictionaries are case-insensitive.
            var token = match.Groups[1].Value;
            // Null values become `noneText` ("-" on pages, empty on the cover) before control
            // characters are cleaned.
            var replacement = XmlSafe(mapping[token] ?? noneText);
            var length = match.Length;
            // 온도를 계산하지 못한 스폿은 뒤따르는 단위 표기까지 숨겨
            // 보고서에서 온도로 오해되지 않게 한다.
            if (omitInvalidSpotUnits &&
                replacement == "계산 불가" &&
                (token.Equals("SP1", StringComparison.OrdinalIgnoreCase) ||
                 token.Equals("SP2", StringComparison.OrdinalIgnoreCase) ||
                 token.Equals("SP3", StringComparison.OrdinalIgnoreCase)))
            {
                // `\G` anchors the unit match right after the token, so only a unit written next
                // to it, with optional spaces, tab or NBSP, is removed. For example, "{{SP1}} °C"
                // loses both parts.
                var unit = SpotUnitSuffix().Match(original, match.Index + length);
                if (unit.Success)
                    length += unit.Length;
            }
            // The end is the index of the last removed character. Tracing the example above,
            // `{{NAME}}` at 6 with length 8 gives start (0,6) and end (1,3).
            var start = TextLocation(match.Index);
            var end = TextLocation(match.Index + length - 1);
            // Within one text, the span is cut out and the replacement placed there.
            if (start.TextIndex == end.TextIndex)
            {
                var text = texts[start.TextIndex].Text;
                texts[start.TextIndex].Text = text[..start.Character] + replacement + text[(end.Character + 1)..];
            }
            else
            {
                // Across texts, the replacement goes into the first text, so it takes that run's
                // formatting; middle texts are emptied and the last keeps only what follows the
                // token. In the example, text 0 becomes "Name: " + value and text 1 becomes "".
                texts[start.TextIndex].Text = texts[start.TextIndex].Text[..start.Character] + replacement;
                for (var between = start.TextIndex + 1; between < end.TextIndex; between++)
                    texts[between].Text = string.Empty;
                texts[end.TextIndex].Text = texts[end.TextIndex].Text[(end.Character + 1)..];
            }
        }

        (int TextIndex, int Character) TextLocation(int character)
        {
            // Linear search over `bounds`; a position in an empty text is never found there, since
            // its range has zero length.
            for (var index = 0; index < bounds.Count; index++)
            {
                if (character >= bounds[index].Start && character < bounds[index].End)
                    return (index, character - bounds[index].Start);
            }
            // Fallback for a position outside every range: the end of the last text.
            return (texts.Count - 1, texts[^1].Text.Length);
        }

        // 실제 줄바꿈 문자를 같은 형식의 줄바꿈으로 바꿔 XML 출력 기기의 문자 해석에 의존하지 않는다.
        foreach (var text in paragraph.Descendants<Text>().Where(
            static value => value.Text.Contains('\n') || value.Text.Contains('\r')).ToArray())
        {
            // Only texts directly inside a `Run` are split, because `Break` siblings are inserted
            // into that run.
            if (text.Parent is not Run run) continue;
            // CRLF is reduced first so that it yields one break, not two.
            var lines = text.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            text.Text = lines[0];
            // Preserve keeps leading or trailing spaces of each line from being collapsed by Word.
            text.Space = SpaceProcessingModeValues.Preserve;
            OpenXmlElement insertion = text;
            foreach (var line in lines.Skip(1))
            {
                var lineBreak = new Break();
                run.InsertAfter(lineBreak, insertion);
                var lineText = new Text(line) { Space = SpaceProcessingModeValues.Preserve };
                run.InsertAfter(lineText, lineBreak);
                insertion = lineText;
            }
        }
    }

    /// <summary>
    /// Copies each image referenced by a cloned block from the cover package into the report and
    /// points the `Blip` at the new part. Ids that do not resolve to an `ImagePart` are left
    /// unchanged.
    /// </summary>
    private static void CopyImageRelationships(
        MainDocumentPart source,
        MainDocumentPart target,
        IReadOnlyList<OpenXmlElement> blocks)
    {
        // Caches source-to-target ids, so an image referenced several times is copied only once.
        var copiedIds = new Dictionary<string, string>();
        foreach (var blip in blocks.SelectMany(DescendantsAndSelf<A.Blip>))
        {
            var sourceId = blip.Embed?.Value;
            if (string.IsNullOrWhiteSpace(sourceId)) continue;
            if (!copiedIds.TryGetValue(sourceId, out var targetId))
            {
                // Only `ImagePart` targets are copied.
                if (source.GetPartById(sourceId) is not ImagePart image) continue;
                var targetPart = target.AddImagePart(image.ContentType);
                using var stream = image.GetStream(FileMode.Open, FileAccess.Read);
                targetPart.FeedData(stream);
                targetId = target.GetIdOfPart(targetPart);
                copiedIds[sourceId] = targetId;
            }
            // Assigned on every `Blip`, including cached ones, so every reference to a source
            // image points at the same target part.
            blip.Embed = targetId;
        }
    }

    /// <summary>
    /// Includes the element itself, unlike `Descendants`, so a top-level paragraph or table cell in
    /// a block list is also visited.
    /// </summary>
    private static IEnumerable<T> DescendantsAndSelf<T>(OpenXmlElement element) where T : OpenXmlElement
    {
        if (element is T value)
            yield return value;
        foreach (var descendant in element.Descendants<T>())
            yield return descendant;
    }

    /// <summary>
    /// Marks the first paragraph of a page so it starts on a new page, without adding a separate
    /// break element.
    /// </summary>
    private static void AddPageBreakBefore(IList<OpenXmlElement> blocks)
    {
        // The first paragraph at any depth, so a page whose first block is a table gets the break
        // on a paragraph inside that table.
        var paragraph = blocks.SelectMany(DescendantsAndSelf<Paragraph>).FirstOrDefault();
        if (paragraph is null)
        {
            paragraph = new Paragraph();
            blocks.Insert(0, paragraph);
        }
        paragraph.ParagraphProperties ??= new ParagraphProperties();
        paragraph.ParagraphProperties.PageBreakBefore = new PageBreakBefore();
    }

    /// 보고서 본문의 위/아래 여백을 고정한다.
    private static void SetReportMargins(SectionProperties? section)
    {
        // With no section properties, the template's margins are left as they are.
        if (section is null) return;
        // Existing left and right margins are kept; only top and bottom are overwritten.
        var margin = section.GetFirstChild<PageMargin>() ?? section.AppendChild(new PageMargin());
        // Values are in twentieths of a point, as WordprocessingML page margins use: 1417 is about
        // 70.9 pt and 680 is 34 pt.
        margin.Top = 1417;
        margin.Bottom = 680;
    }

    /// <summary>
    /// 28 dxa (1.4 pt) padding on each side of an image cell.
    /// </summary>
    private static void SetCellMargins(TableCell cell)
    {
        // Cell properties are prepended because they have to be a cell's first child.
        var properties = cell.TableCellProperties ?? cell.PrependChild(new TableCellProperties());
        properties.TableCellMargin = new TableCellMargin(
            new TopMargin { Width = "28", Type = TableWidthUnitValues.Dxa },
            new LeftMargin { Width = "28", Type = TableWidthUnitValues.Dxa },
            new BottomMargin { Width = "28", Type = TableWidthUnitValues.Dxa },
            new RightMargin { Width = "28", Type = TableWidthUnitValues.Dxa });
    }

    /// <summary>
    /// Reads the cell width as twentieths of a point and converts it at 635 EMU each. For example,
    /// 4961 becomes 3,150,235 EMU. Null when the width is missing or not an integer.
    /// </summary>
    private static long? CellWidthEmu(TableCell cell)
        => int.TryParse(cell.TableCellProperties?.TableCellWidth?.Width?.Value, out var width)
            ? width * 635L : null;

    /// <summary>
    /// Decodes the bytes with WPF to read pixel size, which is why the export runs on an STA
    /// thread.
    /// </summary>
    private static (int Width, int Height) ImageSize(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, false);
        var decoder = BitmapDecoder.Create(
            stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // Both sides are at least 1, so the aspect-ratio division in `FillImageCell` never divides
        // by zero.
        return (Math.Max(1, decoder.Frames[0].PixelWidth), Math.Max(1, decoder.Frames[0].PixelHeight));
    }

    /// <summary>
    /// True when any `{{ key }}` token in the text names the key, ignoring case and inner
    /// whitespace.
    /// </summary>
    private static bool ContainsToken(string? text, string key)
        => TokenPattern().Matches(text ?? string.Empty)
            .Cast<Match>()
            .Any(match => string.Equals(match.Groups[1].Value, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Null when the photo has fewer spots than the index, which becomes "-" on the page; a spot
    /// that is not finite gives "계산 불가", which also hides the unit after it.
    /// </summary>
    private static string? Spot(PhotoViewModel photo, int index)
    {
        // Spot indices are zero-based, so SP1 through SP3 map to 0, 1 and 2.
        if (index >= photo.SpotTemperatures.Count) return null;
        return double.IsFinite(photo.SpotTemperatures[index])
            ? photo.SpotTemperatures[index].ToString("0.0", CultureInfo.InvariantCulture)
            : "계산 불가";
    }

    /// <summary>
    /// Whitespace-only text becomes null so the page shows "-"; other text is trimmed.
    /// </summary>
    private static string? NullIfEmpty(string value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Matches an optional run of spaces, tabs or NBSP, then "°C" (with optional spacing) or "℃",
    /// not followed by a Latin letter.
    /// </summary>
    [GeneratedRegex(
        @"\G[\t\u00A0 ]*(?:°[\t\u00A0 ]*C|℃)(?![A-Za-z])",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SpotUnitSuffix();

    /// <summary>
    /// A key starts with a letter, followed by letters, digits or underscores; the braces may have
    /// whitespace inside them, and group 1 is the key.
    /// </summary>
    [GeneratedRegex(@"\{\{\s*([A-Za-z][A-Za-z0-9_]*)\s*\}\}", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex TokenPattern();
}
