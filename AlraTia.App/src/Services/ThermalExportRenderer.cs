using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraTia.App.ViewModels;
using AlraTia.Core.Domain;

namespace AlraTia.App.Services;

/// <summary>
/// Renders a photo's images for export: the thermal image with its spots, box and scale bar (as
/// PNG, or as the composite JPEG that is saved beside the report), the real image with the same
/// marks, and the pair of images placed in a report page. Images keep the grid's frame, the one
/// the photo's rotation gives.
/// </summary>
public static class ThermalExportRenderer
{
    /// <summary>
    /// The thermal image is enlarged to this long edge; a larger real image is shrunk to it.
    /// </summary>
    private const int ExportLongEdge = 1280;
    private const int JpegQuality = 95;

    public static byte[] RenderThermalPng(PhotoViewModel photo) => EncodePng(RenderThermal(photo));

    /// <summary>
    /// A composite already rendered for the report (ThermalReportArtifacts.ReusableCompositeImage)
    /// is encoded as it is instead of being rendered again.
    /// </summary>
    public static byte[] RenderCompositeJpeg(PhotoViewModel photo, BitmapSource? reusableComposite = null) =>
        EncodeJpeg(reusableComposite ?? RenderThermal(photo));

    /// <summary>
    /// Null when the photo has no real image.
    /// </summary>
    public static byte[]? RenderRealPng(PhotoViewModel photo) =>
        RenderReal(photo) is { } real ? EncodePng(real) : null;

    /// <summary>
    /// Renders only the slots the template holds; a slot not asked for, or a real slot of a photo
    /// without a real image, stays null.
    /// </summary>
    public static ThermalReportArtifacts RenderReportArtifacts(
        PhotoViewModel photo,
        bool thermal,
        bool real,
        ReportImageEncodingOptions? encoding = null)
    {
        var composite = thermal ? RenderThermal(photo) : null;
        var realImage = real ? RenderReal(photo) : null;
        return new ThermalReportArtifacts(
            composite is null ? null : Encode(composite, encoding),
            realImage is null ? null : Encode(realImage, encoding),
            composite);
    }

    private static BitmapSource RenderThermal(PhotoViewModel photo)
    {
        var image = photo.RenderBaseThermal(includePreviewScaleBar: true, minimumLongEdge: ExportLongEdge);
        return DrawMarks(photo, image, image.PixelWidth, image.PixelHeight, toRealImage: false);
    }

    private static BitmapSource? RenderReal(PhotoViewModel photo)
    {
        if (photo.RealImage is not { } real) return null;
        var scale = Math.Min(1.0, ExportLongEdge / (double)Math.Max(real.PixelWidth, real.PixelHeight));
        var width = Math.Max(1, (int)Math.Round(real.PixelWidth * scale));
        var height = Math.Max(1, (int)Math.Round(real.PixelHeight * scale));
        return DrawMarks(photo, real, width, height, toRealImage: true);
    }

    /// <summary>
    /// Draws the image at the given size with the box (dashed yellow, hottest and coldest points as
    /// red and blue pointers) and the spots (white crosses with their temperature), each with a
    /// dark edge so it shows on any palette. Sizes follow the image width.
    /// </summary>
    private static BitmapSource DrawMarks(PhotoViewModel photo, BitmapSource image, int width, int height, bool toRealImage)
    {
        Point ToImage(ThermalPoint point)
        {
            var (x, y) = photo.MapThermalToNormalized(point, toRealImage);
            return new Point(x * width, y * height);
        }

        var unit = Math.Max(1, width / 640.0);
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var drawing = visual.RenderOpen())
        {
            drawing.DrawImage(image, new Rect(0, 0, width, height));
            if (photo.Box is { } box)
            {
                var area = new Rect(ToImage(new ThermalPoint(box.Left, box.Top)), ToImage(new ThermalPoint(box.Right, box.Bottom)));
                drawing.DrawRectangle(null, new Pen(Brushes.Black, 4 * unit), area);
                var dashed = new Pen(Brushes.Yellow, 2 * unit) { DashStyle = new DashStyle([3, 2], 0) };
                drawing.DrawRectangle(null, dashed, area);
                if (photo.GetBoxExtrema() is { } extrema)
                {
                    DrawPointer(drawing, ToImage(extrema.Hot), true, Brushes.Red, 10 * unit);
                    DrawPointer(drawing, ToImage(extrema.Cold), false, Brushes.DodgerBlue, 10 * unit);
                }
            }

            var arm = 11 * unit;
            var fontSize = 15 * unit;
            foreach (var spot in photo.Spots)
            {
                var center = ToImage(spot);
                var cross = new GeometryGroup();
                cross.Children.Add(new LineGeometry(new Point(center.X - arm, center.Y), new Point(center.X + arm, center.Y)));
                cross.Children.Add(new LineGeometry(new Point(center.X, center.Y - arm), new Point(center.X, center.Y + arm)));
                drawing.DrawGeometry(null, new Pen(Brushes.Black, 5.2 * unit) { StartLineCap = PenLineCap.Square, EndLineCap = PenLineCap.Square }, cross);
                drawing.DrawGeometry(null, new Pen(Brushes.White, 2.2 * unit) { StartLineCap = PenLineCap.Square, EndLineCap = PenLineCap.Square }, cross);
                if (photo.TemperatureAt(spot) is not { } temperature || !double.IsFinite(temperature)) continue;
                // The label sits right of the cross, or left of it in the image's right half, so it
                // stays inside the image.
                var alignRight = center.X > width / 2.0;
                var labelX = alignRight ? center.X - arm - 4 * unit : center.X + arm + 4 * unit;
                ThermalRenderer.DrawTemperatureText(drawing, temperature, labelX, center.Y - fontSize * 0.7, fontSize, alignRight);
            }
        }
        var rendered = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        rendered.Render(visual);
        rendered.Freeze();
        return rendered;
    }

    /// <summary>
    /// A triangle whose tip is on the point, pointing down (above the point) or up (below it).
    /// </summary>
    private static void DrawPointer(DrawingContext drawing, Point tip, bool downward, Brush fill, double size)
    {
        var baseY = downward ? tip.Y - size : tip.Y + size;
        var figure = new PathFigure(tip, [
            new LineSegment(new Point(tip.X - size, baseY), true),
            new LineSegment(new Point(tip.X + size, baseY), true)
        ], true);
        drawing.DrawGeometry(fill, new Pen(Brushes.Black, size / 5), new PathGeometry([figure]));
    }

    private static ReportImage Encode(BitmapSource image, ReportImageEncodingOptions? encoding) =>
        encoding?.Format == ReportImageFormat.Jpeg
            ? new ReportImage(EncodeJpeg(image), ReportImageFormat.Jpeg)
            : new ReportImage(EncodePng(image), ReportImageFormat.Png);

    private static byte[] EncodePng(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        return Save(encoder);
    }

    /// <summary>
    /// JPEG has no alpha, so the image is converted to 24-bit colour first.
    /// </summary>
    private static byte[] EncodeJpeg(BitmapSource image)
    {
        var opaque = new FormatConvertedBitmap(image, PixelFormats.Bgr24, null, 0);
        opaque.Freeze();
        var encoder = new JpegBitmapEncoder { QualityLevel = JpegQuality };
        encoder.Frames.Add(BitmapFrame.Create(opaque));
        return Save(encoder);
    }

    private static byte[] Save(BitmapEncoder encoder)
    {
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
