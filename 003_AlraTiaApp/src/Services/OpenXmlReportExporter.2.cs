using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Pictures;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using AlraTia.App.ViewModels;
using AlraTia.Core.Domain;
using Path = System.IO.Path;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using ParagraphProperties = DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;
using Break = DocumentFormat.OpenXml.Wordprocessing.Break;
using TableCell = DocumentFormat.OpenXml.Wordprocessing.TableCell;
using TableCellProperties = DocumentFormat.OpenXml.Wordprocessing.TableCellProperties;
using Picture = DocumentFormat.OpenXml.Drawing.Pictures.Picture;
using NonVisualPictureProperties = DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties;
using NonVisualDrawingProperties = DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties;
using NonVisualPictureDrawingProperties = DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties;
using BlipFill = DocumentFormat.OpenXml.Drawing.Pictures.BlipFill;
using ShapeProperties = DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties;

namespace AlraTia.App.Services;

public sealed partial class OpenXmlReportExporter
{
    private uint _drawingId = 1;

    public Task<ReportExportResult> ExportAsync(
        IReadOnlyList<PhotoViewModel> photos,
        ReportExportOptions options,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
        => StaTask.Run(() => Export(photos, options, progress, cancellationToken));

    private ReportExportResult Export(
        IReadOnlyList<PhotoViewModel> photos,
        ReportExportOptions options,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (photos.Count == 0) throw new InvalidOperationException("보고서로 만들 사진이 없습니다.");
        ArgumentNullException.ThrowIfNull(options.Templates);

        var outputPlan = ReportOutputPlan.Create(
            options.OutputPath,
            photos.Select(photo => photo.FilePath).ToArray());
        var stagedReportPath = outputPlan.ReportPath + ".tmp-" + Guid.NewGuid().ToString("N");
        var stagingRoot = Path.Combine(Path.GetTempPath(),
            "MelleRel-AWS-Staging-Preview", "Report-" + Guid.NewGuid().ToString("N"));
        var stagedCompositePaths = new string[photos.Count];
        var preparationFailures = new string[photos.Count];
        var saved = new List<string>();
        var failures = new List<string>();
        var reportPublished = false;

        try
        {
            outputPlan.PrepareDestination();
            cancellationToken.ThrowIfCancellationRequested();
            Directory.CreateDirectory(stagingRoot);

            try
            {
                using (var stream = new ClearableMemoryStream())
                {
                    stream.Write(options.Templates.ReportBytes.Span);
                    stream.Position = 0;
                    using (var document = WordprocessingDocument.Open(stream, true))
                    {
                        var main = document.MainDocumentPart
                            ?? throw new InvalidDataException("보고서 양식에 본문이 없습니다.");
                        var body = (main.Document ?? throw new InvalidDataException("보고서 양식 문서를 읽지 못했습니다.")).Body
                            ?? throw new InvalidDataException("보고서 양식의 본문 구조가 손상되었습니다.");
                        var section = body.Elements<SectionProperties>().LastOrDefault();
                        SetReportMargins(section);

                        // The template body is captured once before it is cleared; every photo
                        // page is cloned from these copies, so filling one page never alters the
                        // template of the next.
                        var templateBlocks = body.ChildElements
                            .Where(element => element is not SectionProperties)
                            .Select(element => (OpenXmlElement)element.CloneNode(true))
                            .ToArray();
                        if (templateBlocks.Length == 0)
                            throw new InvalidDataException("보고서 양식의 1쪽 본문이 비어 있습니다.");
                        // Whether any THERMAL or REAL token exists decides which images are
                        // rendered at all, so a template without an image cell skips that
                        // rendering work.
                        var hasThermalImage = templateBlocks.Any(block => ContainsToken(block.InnerText, "THERMAL"));
                        var hasRealImage = templateBlocks.Any(block => ContainsToken(block.InnerText, "REAL"));
                        foreach (var block in body.ChildElements.Where(element => element is not SectionProperties).ToArray())
                            block.Remove();

                        for (var index = 0; index < photos.Count; index++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var photo = photos[index];
                            var artifacts = ThermalExportRenderer.RenderReportArtifacts(
                                photo, hasThermalImage, hasRealImage);
                            var page = templateBlocks.Select(block => (OpenXmlElement)block.CloneNode(true)).ToList();
                            // Only pages after the first get a page break; the first page starts
                            // where the body starts.
                            if (index > 0) AddPageBreakBefore(page);
                            foreach (var element in page)
                            {
                                // Pages go before the final section properties so that element
                                // stays last in the body, where it must sit to define the
                                // document's last section.
                                if (section is not null) body.InsertBefore(element, section);
                                else body.Append(element);
                            }

                            // The page is filled after insertion into the body, since image parts
                            // are added to the main part and the cloned elements are already
                            // attached.
                            FillPhotoPage(main, page, photo, options, artifacts);
                            cancellationToken.ThrowIfCancellationRequested();
                            // A failed composite JPEG does not abort the report; the failure is
                            // recorded per index and passed on to the radiometric writer.
                            try
                            {
                                var jpeg = ThermalExportRenderer.RenderCompositeJpeg(
                                    photo, artifacts.ReusableCompositeImage);
                                var stagedCompositePath = Path.Combine(
                                    stagingRoot, $"{index:D6}.jpg");
                                File.WriteAllBytes(stagedCompositePath, jpeg);
                                stagedCompositePaths[index] = stagedCompositePath;
                            }
                            catch (Exception exception)
                            {
                                AppLog.Write(exception, "합성 JPEG 준비 실패: " + photo.FileName);
                                preparationFailures[index] = photo.FileName + ": " + exception.Message;
                            }
                            // The report phase covers the first 72% of progress; for 10 photos the
                            // fourth reports 4 / 10 * 0.72 = 0.288. The remainder belongs to image
                            // saving.
                            progress?.Report((index + 1) / (double)photos.Count * 0.72);
                        }

                        cancellationToken.ThrowIfCancellationRequested();
                        // The cover is prepended after all pages exist so it lands ahead of the
                        // first photo page.
                        if (options.IncludeCover)
                            PrependCover(document, options.Templates.CoverBytes, BuildCoverMapping(photos, options));
                        WeatherReportSource.Append(main, options.WeatherAttribution);
                        ReportOfficeCompatibility.Normalize(main);
                        main.Document.Save();
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // The package is written to a uniquely named staging file with CreateNew and
                    // flushed to disk before the commit, so a partly written report never replaces
                    // the destination.
                    stream.Position = 0;
                    using (var output = new FileStream(
                        stagedReportPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        stream.CopyTo(output);
                        output.Flush(true);
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    outputPlan.CommitReport(stagedReportPath);
                    reportPublished = true;
                }
            }
            finally
            {
                ReportOutputPlan.TryDeleteFile(stagedReportPath);
            }

            var cancelled = SaveRadiometricImages(
                photos,
                stagedCompositePaths,
                preparationFailures,
                options,
                outputPlan,
                saved,
                failures,
                progress,
                cancellationToken);
            if (!cancelled) progress?.Report(1);
            return new ReportExportResult(
                outputPlan.ReportPath,
                outputPlan.ImageFolder,
                saved,
                failures,
                cancelled,
                photos.Count - saved.Count - failures.Count);
        }
        catch (Exception exception) when (reportPublished)
        {
            AppLog.Write(exception, "보고서 저장 후 이미지 처리 중단");
            // Remaining is clamped at zero because saved and failure counts are not guaranteed to
            // sum to at most the photo count.
            var remaining = photos.Count - saved.Count - failures.Count;
            // Only cancellation requested through this token counts as cancelled; any other
            // exception, including a cancellation from elsewhere, is recorded as a failure.
            var itemCancellation = exception is OperationCanceledException
                && cancellationToken.IsCancellationRequested;
            if (!itemCancellation) failures.Add("이미지 처리 중단: " + exception.Message);
            return new ReportExportResult(
                outputPlan.ReportPath,
                outputPlan.ImageFolder,
                saved,
                failures,
                itemCancellation,
                Math.Max(0, remaining));
        }
        finally
        {
            // The staged report is deleted again here because an exception before the inner
            // finally runs, or a failed first delete, could leave it behind.
            ReportOutputPlan.TryDeleteFile(stagedReportPath);
            outputPlan.RemoveEmptyImageFolder();
            try
            {
                if (Directory.Exists(stagingRoot)) Directory.Delete(stagingRoot, true);
            }
            catch (Exception exception)
            {
                AppLog.Write(exception, "보고서 임시 렌더 정리 실패: " + stagingRoot);
            }
        }
    }

    private void FillPhotoPage(
        MainDocumentPart main,
        IReadOnlyList<OpenXmlElement> blocks,
        PhotoViewModel photo,
        ReportExportOptions options,
        ThermalReportArtifacts artifacts)
    {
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

        foreach (var cell in blocks.SelectMany(DescendantsAndSelf<TableCell>).ToArray())
        {
            if (ContainsToken(cell.InnerText, "THERMAL"))
                FillImageCell(main, cell, artifacts.ThermalPng, "열화상");
            else if (ContainsToken(cell.InnerText, "REAL"))
                FillImageCell(main, cell, artifacts.RealPng, "실화상");
        }

        foreach (var paragraph in blocks.SelectMany(DescendantsAndSelf<Paragraph>))
            ReplaceTokens(paragraph, mapping, "-");
    }

    private void PrependCover(
        WordprocessingDocument targetDocument,
        ReadOnlyMemory<byte> coverBytes,
        IReadOnlyDictionary<string, string?> mapping)
    {
        using var stream = new ClearableMemoryStream();
        stream.Write(coverBytes.Span);
        stream.Position = 0;
        using var cover = WordprocessingDocument.Open(stream, false);
        var coverMain = cover.MainDocumentPart
            ?? throw new InvalidDataException("갑지 양식에 본문이 없습니다.");
        var targetMain = targetDocument.MainDocumentPart!;
        var coverBody = coverMain.Document?.Body
            ?? throw new InvalidDataException("갑지 양식 본문을 읽지 못했습니다.");
        var targetBody = targetMain.Document?.Body
            ?? throw new InvalidDataException("보고서 본문을 읽지 못했습니다.");
        // Taken before insertion so all cover blocks land, in order, ahead of the first existing
        // non-section element.
        var insertionPoint = targetBody.ChildElements.FirstOrDefault(element => element is not SectionProperties);
        var blocks = coverBody.ChildElements
            .Where(element => element is not SectionProperties)
            .Select(element => (OpenXmlElement)element.CloneNode(true))
            .ToList();
        // Cover images live in the cover package; their parts are copied and blip ids rewritten,
        // or the pictures would point at relationships missing from the report.
        CopyImageRelationships(coverMain, targetMain, blocks);
        foreach (var paragraph in blocks.SelectMany(DescendantsAndSelf<Paragraph>))
            ReplaceTokens(paragraph, mapping, string.Empty);

        // A cover with its own section properties keeps its page setup by carrying them in a
        // trailing paragraph, which also ends the cover's section. Without them, a page break
        // separates the cover from the report.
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

    private static Dictionary<string, string?> BuildCoverMapping(
        IReadOnlyList<PhotoViewModel> photos,
        ReportExportOptions options)
    {
        var pass = photos.Count(photo => photo.GradeValue == JudgementGrade.Recoverable);
        var ng = photos.Count(photo => photo.GradeValue == JudgementGrade.Unrecoverable);
        var nc = photos.Count(photo => photo.GradeValue == JudgementGrade.IndeterminateManualReview);
        // The ratio counts every photo not graded recoverable, including unrecoverable and
        // manual-review ones. For 8 photos with 6 recoverable it is 2 / 8 * 100 = 25, shown as
        // "25".
        var ratio = photos.Count == 0 ? 0 : (photos.Count - pass) / (double)photos.Count * 100;
        // The cover date is taken from the first photo only.
        var date = options.DateForPhoto(photos[0]);
        return new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["LOCATION"] = options.CustomerName, ["MANAGER"] = options.InspectorName,
            ["YEAR"] = date.Year.ToString(CultureInfo.InvariantCulture),
            ["MONTH"] = date.Month.ToString(CultureInfo.InvariantCulture),
            ["TOTAL"] = photos.Count.ToString(CultureInfo.InvariantCulture),
            ["PASS"] = pass.ToString(CultureInfo.InvariantCulture),
            ["NG"] = ng.ToString(CultureInfo.InvariantCulture),
            ["NC"] = nc.ToString(CultureInfo.InvariantCulture),
            ["RATIO"] = ratio.ToString("0.#", CultureInfo.InvariantCulture)
        };
    }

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
                photo.FilePath, photo.FileName, stagedCompositePaths[index],
                preparationFailures[index], () => photo.CreateSaveMetadata(options.CustomerName))).ToArray(),
            plan, saved, failures, progress, cancellationToken);

    private void FillImageCell(MainDocumentPart main, TableCell cell, byte[] imageBytes, string name)
    {
        // The cell's existing properties, such as width, are kept while all its content is
        // replaced; a cell needs at least one paragraph, which is added next.
        _ = cell.TableCellProperties;
        foreach (var paragraph in cell.ChildElements.Where(element => element is not TableCellProperties).ToArray())
            paragraph.Remove();
        var paragraphNode = new Paragraph(
            new ParagraphProperties(new Justification { Val = JustificationValues.Center }));
        cell.Append(paragraphNode);
        SetCellMargins(cell);
        if (imageBytes is null || imageBytes.Length == 0)
        {
            paragraphNode.Append(new Run(new Text("(이미지 없음)")));
            return;
        }
        var imagePart = main.AddImagePart(ImagePartType.Png);
        using (var imageStream = new MemoryStream(imageBytes))
            imagePart.FeedData(imageStream);
        var relationshipId = main.GetIdOfPart(imagePart);
        var pixel = ImageSize(imageBytes);
        // Twips are converted to EMU at 635 per twip; 4961 twips gives 3150235 EMU. The fallback
        // is used when the cell has no parsable width.
        var maxWidth = CellWidthEmu(cell) ?? 3150000L;
        // Removes 72000 EMU of padding, with a floor of 720000 EMU so a very narrow cell still
        // gets a usable image.
        maxWidth = Math.Max(720000, maxWidth - 72000);
        // Height follows the pixel aspect ratio; a 640x480 image at 3078000 EMU wide becomes
        // 2308500 EMU high, never less than 360000.
        var maxHeight = Math.Max(360000, (long)Math.Round(maxWidth * pixel.Height / (double)pixel.Width));
        paragraphNode.Append(new Run(CreateDrawing(relationshipId, name, maxWidth, maxHeight)));
    }

    private Drawing CreateDrawing(string relationshipId, string name, long width, long height)
    {
        var picture = new Picture(
            new NonVisualPictureProperties(
                new NonVisualDrawingProperties { Id = 0, Name = name + ".png" },
                new NonVisualPictureDrawingProperties()),
            new BlipFill(
                new Blip { Embed = relationshipId, CompressionState = BlipCompressionValues.Print },
                new Stretch(new FillRectangle())),
            new ShapeProperties(
                new Transform2D(new Offset { X = 0, Y = 0 }, new Extents { Cx = width, Cy = height }),
                new PresetGeometry(new AdjustValueList()) { Preset = ShapeTypeValues.Rectangle }));
        var drawing = new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent { Cx = width, Cy = height },
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.EffectExtent
            {
                LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0
            },
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties { Id = _drawingId++, Name = name },
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(
                new GraphicFrameLocks { NoChangeAspect = true }),
            new Graphic(new GraphicData(picture)
            {
                Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture"
            }))
        {
            DistanceFromTop = 0,
            DistanceFromBottom = 0,
            DistanceFromLeft = 0,
            DistanceFromRight = 0
        };
        return new Drawing(drawing);
    }

    private static void ReplaceTokens(
        Paragraph paragraph,
        IReadOnlyDictionary<string, string?> mapping,
        string noneText)
    {
        var texts = paragraph.Descendants<Text>().ToList();
        if (texts.Count == 0) return;
        var source = string.Concat(texts.Select(text => text.Text));
        if (!source.Contains("{{", StringComparison.Ordinal)) return;
        // Matches are applied from last to first so that replacing one token never shifts the
        // character offsets of earlier matches, which are still computed against the original
        // concatenated text.
        var matches = TokenPattern().Matches(source).Cast<Match>()
            .Where(match => mapping.ContainsKey(match.Groups[1].Value))
            .Reverse()
            .ToArray();
        if (matches.Length == 0) return;

        var bounds = new List<(int Start, int End)>();
        var offset = 0;
        foreach (var text in texts)
        {
            bounds.Add((offset, offset + text.Text.Length));
            offset += text.Text.Length;
        }

        (int Node, int Offset) Locate(int character)
        {
            for (var index = 0; index < bounds.Count; index++)
                if (character >= bounds[index].Start && character < bounds[index].End)
                    return (index, character - bounds[index].Start);
            return (texts.Count - 1, texts[^1].Text.Length);
        }

        foreach (var match in matches)
        {
            // A token whose key maps to null is written as noneText: "-" on photo pages so empty
            // cells stay visibly blank, an empty string on the cover.
            var replacement = mapping[match.Groups[1].Value] ?? noneText;
            var start = Locate(match.Index);
            var end = Locate(match.Index + match.Length - 1);
            if (start.Node == end.Node)
            {
                var value = texts[start.Node].Text;
                texts[start.Node].Text = value[..start.Offset] + replacement + value[(end.Offset + 1)..];
                continue;
            }

            // A token split across runs keeps the replacement in the first run, empties the runs
            // fully inside the token, and trims the token's tail from the last run, so formatting
            // of the surrounding runs is kept.
            texts[start.Node].Text = texts[start.Node].Text[..start.Offset] + replacement;
            for (var index = start.Node + 1; index < end.Node; index++) texts[index].Text = string.Empty;
            texts[end.Node].Text = texts[end.Node].Text[(end.Offset + 1)..];
        }

        // Replacement values may contain line breaks; Word ignores raw newlines in text, so each
        // line becomes its own Text with a Break between them. Preserve keeps leading and trailing
        // spaces of each line.
        foreach (var text in paragraph.Descendants<Text>().Where(value =>
                     value.Text.Contains('\n') || value.Text.Contains('\r')).ToArray())
        {
            if (text.Parent is not Run run) continue;
            var lines = text.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            text.Text = lines[0];
            text.Space = SpaceProcessingModeValues.Preserve;
            OpenXmlElement insertAfter = text;
            foreach (var line in lines.Skip(1))
            {
                var breakProperty = new DocumentFormat.OpenXml.Wordprocessing.Break();
                run.InsertAfter(breakProperty, insertAfter);
                var next = new Text(line) { Space = SpaceProcessingModeValues.Preserve };
                run.InsertAfter(next, breakProperty);
                insertAfter = next;
            }
        }
    }

    private static void CopyImageRelationships(
        MainDocumentPart source,
        MainDocumentPart target,
        IReadOnlyList<OpenXmlElement> blocks)
    {
        var mapped = new Dictionary<string, string>();
        foreach (var blip in blocks.SelectMany(DescendantsAndSelf<Blip>))
        {
            var sourceId = blip.Embed?.Value;
            if (string.IsNullOrWhiteSpace(sourceId)) continue;
            // Images shared by several blips are copied once and the new id reused.
            if (!mapped.TryGetValue(sourceId, out var targetId))
            {
                if (source.GetPartById(sourceId) is not ImagePart sourcePart) continue;
                var targetPart = target.AddImagePart(sourcePart.ContentType);
                using var imageStream = sourcePart.GetStream(FileMode.Open, FileAccess.Read);
                targetPart.FeedData(imageStream);
                targetId = target.GetIdOfPart(targetPart);
                mapped[sourceId] = targetId;
            }
            blip.Embed = targetId;
        }
    }

    private static IEnumerable<T> DescendantsAndSelf<T>(OpenXmlElement element) where T : OpenXmlElement
    {
        if (element is T one) yield return one;
        foreach (var child in element.Descendants<T>()) yield return child;
    }

    private static void AddPageBreakBefore(IList<OpenXmlElement> blocks)
    {
        var target = blocks.SelectMany(DescendantsAndSelf<Paragraph>).FirstOrDefault();
        if (target is null)
        {
            target = new Paragraph();
            blocks.Insert(0, target);
        }
        target.ParagraphProperties ??= new ParagraphProperties();
        target.ParagraphProperties.PageBreakBefore = new PageBreakBefore();
    }

    private static void SetReportMargins(SectionProperties? section)
    {
        if (section is null) return;
        var margin = section.GetFirstChild<PageMargin>() ?? section.AppendChild(new PageMargin());
        // Values are in twips: 1417 is about 2.5 cm at the top, 680 about 1.2 cm at the bottom.
        margin.Top = 1417;
        margin.Bottom = 680;
    }

    private static void SetCellMargins(TableCell cell)
    {
        var properties = cell.TableCellProperties ?? cell.PrependChild(new TableCellProperties());
        properties.TableCellMargin = new TableCellMargin(
            new TopMargin { Width = "28", Type = TableWidthUnitValues.Dxa },
            new LeftMargin { Width = "28", Type = TableWidthUnitValues.Dxa },
            new BottomMargin { Width = "28", Type = TableWidthUnitValues.Dxa },
            new RightMargin { Width = "28", Type = TableWidthUnitValues.Dxa });
    }

    private static long? CellWidthEmu(TableCell cell)
    {
        var width = cell.TableCellProperties?.TableCellWidth?.Width?.Value;
        return int.TryParse(width, out var twips) ? twips * 635L : null;
    }

    private static (int Width, int Height) ImageSize(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, false);
        var decoder = BitmapDecoder.Create(
            stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // Dimensions are clamped to at least 1 so the aspect ratio calculation never divides by
        // zero.
        return (Math.Max(1, decoder.Frames[0].PixelWidth), Math.Max(1, decoder.Frames[0].PixelHeight));
    }

    private static bool ContainsToken(string text, string key)
        => TokenPattern().Matches(text ?? string.Empty).Cast<Match>().Any(match =>
               string.Equals(match.Groups[1].Value, key, StringComparison.OrdinalIgnoreCase));

    private static string? Spot(PhotoViewModel photo, int index)
        => index >= photo.SpotTemperatures.Count
            ? null
            : photo.SpotTemperatures[index].ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Blank or whitespace-only values become null so the page shows the placeholder text instead.
    /// </summary>
    private static string? NullIfEmpty(string value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Tokens look like {{ NAME }}: a letter first, then letters, digits or underscores, with
    /// optional spaces inside the braces. Keys are compared case-insensitively.
    /// </summary>
    [GeneratedRegex(@"\{\{\s*([A-Za-z][A-Za-z0-9_]*)\s*\}\}", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex TokenPattern();
}
