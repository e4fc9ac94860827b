/*
 * Turns a grid of temperatures, indexed [row, column], into a frozen WPF bitmap. RenderXY
 * normalizes values to 0..1 against a full or trimmed range cached per array instance, with
 * optional histogram equalization, colors them with Palette and may upscale the result. When a
 * real image is given and shadow or lining is on, that image is resampled to output size as
 * luminance, turned into an edge map and blended into the BGRA bytes, shadow before lining. A
 * scale bar labelled with the range can be drawn last, and overlay gray and edge maps for frozen
 * images pass through one shared cache.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using AlraTia.Core.Services;

namespace AlraTia.App.Services;

public static class ThermalRenderer
{
    /// <summary>
    /// Keys each temperature array by reference, so an entry lives only as long as its array and
    /// each range is computed at most once per array; contents changed in place after the first
    /// lookup keep returning the earlier range.
    /// </summary>
    private static readonly ConditionalWeakTable<double[,], ColorRangeCache> RangeCache = new();

    /// <summary>
    /// Takes one alignment value, derives separate X and Y alignment offsets from it using the grid
    /// width (columns) and height (rows), and passes everything else unchanged to RenderXY.
    /// </summary>
    public static BitmapSource Render(double[,] temperatures, string palette, string scaleMode, BitmapSource? realImage, double realToIr,
        double offsetX, double offsetY, bool lining, double liningStrength, string liningWidth, bool shadow, double shadowStrength, string shadowMode, double overlayAlignment,
        bool showScaleBar = false, int minimumLongEdge = 0)
    {
        var offsets = OverlayAlignmentOffsets.FromLegacy(
            overlayAlignment,
            temperatures.GetLength(1),
            temperatures.GetLength(0));
        return RenderXY(
            temperatures, palette, scaleMode, realImage, realToIr,
            offsetX, offsetY, lining, liningStrength, liningWidth,
            shadow, shadowStrength, shadowMode,
            offsets.X, offsets.Y, showScaleBar, minimumLongEdge);
    }

    public static BitmapSource RenderXY(double[,] temperatures, string palette, string scaleMode, BitmapSource? realImage, double realToIr,
        double offsetX, double offsetY, bool lining, double liningStrength, string liningWidth, bool shadow, double shadowStrength, string shadowMode, double overlayAlignmentX, double overlayAlignmentY,
        bool showScaleBar = false, int minimumLongEdge = 0)
    {
        // Rows are the first dimension and columns the second, so temperatures[y, x] addresses one
        // pixel.
        var height = temperatures.GetLength(0);
        var width = temperatures.GetLength(1);
        var normalized = Normalize(temperatures, scaleMode);
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var (r, g, b) = Palette(normalized[y, x], palette);
            var index = (y * width + x) * 4;
            // Bytes go in B, G, R, A order to match PixelFormats.Bgra32, with alpha fully opaque.
            pixels[index] = b;
            pixels[index + 1] = g;
            pixels[index + 2] = r;
            pixels[index + 3] = 255;
        }

        var raw = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        raw.Freeze();
        // Scaling only ever enlarges: a 160x120 grid with minimumLongEdge 640 gives 640/160 = 4
        // and a 640x480 output, minimumLongEdge 100 gives max(1, 0.625) = 1 and no resize, and
        // zero or negative disables scaling.
        var scale = minimumLongEdge <= 0 ? 1.0 : Math.Max(1.0, minimumLongEdge / (double)Math.Max(width, height));
        var outputWidth = Math.Max(width, (int)Math.Round(width * scale));
        var outputHeight = Math.Max(height, (int)Math.Round(height * scale));
        var result = outputWidth == width && outputHeight == height
            ? raw
            : ResizeHighQuality(raw, outputWidth, outputHeight);
        var liningActive = lining && liningStrength > 0;
        var shadowActive = shadow && shadowStrength > 0;
        // Without a real image, or with both effects off or at zero strength, the palette image is
        // returned as is, apart from the optional scale bar.
        if (realImage == null || !liningActive && !shadowActive)
        {
            if (!showScaleBar) return result;
            var plainRange = GetColorRange(temperatures, scaleMode);
            return DrawScaleBar(result, plainRange.Low, plainRange.High, palette);
        }

        // The overlay works on a copy of the possibly resized pixels, so shadow and lining are
        // applied at output resolution rather than grid resolution.
        var pixelsOut = new byte[outputWidth * outputHeight * 4];
        result.CopyPixels(pixelsOut, outputWidth * 4, 0);
        // The geometry carries output size, ratio, offsets and clamped alignment; frozen images go
        // to the shared cache with this geometry, the lining style (null when lining is off) and
        // factories for the gray and edge maps, while unfrozen images are recomputed on every call
        // by ComputeOverlayEdges.
        var geometry = new OverlayGeometry(
            outputWidth,
            outputHeight,
            realToIr,
            offsetX,
            offsetY,
            OverlayAlignmentOffsets.Clamp(overlayAlignmentX),
            OverlayAlignmentOffsets.Clamp(overlayAlignmentY));
        (double[,] Gray, double[,]? Edge) edges = realImage.IsFrozen
            ? OverlayCacheHolder.Cache.Get(
                realImage,
                geometry,
                liningActive ? liningWidth : null,
                () => AlignRealGray(
                    realImage, outputWidth, outputHeight, realToIr,
                    offsetX, offsetY, overlayAlignmentX, overlayAlignmentY),
                (gray, style) => BuildEdges(gray, outputWidth, outputHeight, style))
            : ComputeOverlayEdges();
        // Shadow runs before lining, so lining lightens the already darkened or inverted pixels
        // toward white; swapping the order would change the result.
        if (shadowActive) ApplyShadow(pixelsOut, edges.Gray, outputWidth, outputHeight, shadowStrength, shadowMode);
        if (liningActive) ApplyLining(pixelsOut, edges.Edge!, outputWidth, outputHeight, liningStrength);
        var overlay = BitmapSource.Create(outputWidth, outputHeight, 96, 96, PixelFormats.Bgra32, null, pixelsOut, outputWidth * 4);
        overlay.Freeze();
        if (!showScaleBar) return overlay;
        var range = GetColorRange(temperatures, scaleMode);
        return DrawScaleBar(overlay, range.Low, range.High, palette);

        (double[,] Gray, double[,]? Edge) ComputeOverlayEdges()
        {
            // Builds the gray map on each call and an edge map only when lining is active, leaving
            // Edge null otherwise.
            var gray = AlignRealGray(
                realImage!, outputWidth, outputHeight, realToIr,
                offsetX, offsetY, overlayAlignmentX, overlayAlignmentY);
            return (
                gray,
                liningActive ? BuildEdges(gray, outputWidth, outputHeight, liningWidth) : null);
        }
    }

    /// <summary>
    /// Scales through a DrawingVisual into a RenderTargetBitmap at 96 DPI, so device-independent
    /// units equal pixels; the result is Pbgra32, still four bytes per pixel, which keeps the width
    /// * 4 stride used by RenderXY valid.
    /// </summary>
    private static BitmapSource ResizeHighQuality(
        BitmapSource source,
        int width,
        int height)
    {
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(
            visual,
            BitmapScalingMode.HighQuality);
        using (var context = visual.RenderOpen())
        {
            context.DrawImage(
                source,
                new Rect(0, 0, width, height));
        }
        var bitmap = new RenderTargetBitmap(
            width,
            height,
            96,
            96,
            PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Full range is chosen only for "전체범위"; every other mode string, including "고대비", gets the
    /// trimmed range.
    /// </summary>
    public static (double Low, double High) GetColorRange(double[,] temperatures, string scaleMode)
    {
        var cache = RangeCache.GetValue(temperatures, values => new ColorRangeCache(values));
        return (scaleMode == "전체범위" ? cache.Full : cache.Robust).Value;
    }

    private static (double Low, double High) CalculateColorRange(double[,] temperatures, string scaleMode)
    {
        if (scaleMode == "전체범위")
        {
            // 전체 범위는 비유한값을 제외한 최저·최고 실측값을 색상 기준으로 사용합니다.
            var lowest = double.PositiveInfinity;
            var highest = double.NegativeInfinity;
            foreach (var value in temperatures)
                if (double.IsFinite(value))
                {
                    if (value < lowest) lowest = value;
                    if (value >= highest) highest = value;
                }

            // No finite value yields (0, 1), and a spread under 1e-9 is widened to (lowest, lowest
            // + 1) so later divisions by high - low stay nonzero.
            return double.IsPositiveInfinity(lowest)
                ? (0, 1)
                : highest - lowest < 1e-9 ? (lowest, lowest + 1) : (lowest, highest);
        }

        // The trimmed range drops non-finite values and sorts the rest ascending.
        var finite = new List<double>(temperatures.Length);
        foreach (var value in temperatures)
            if (double.IsFinite(value)) finite.Add(value);
        var ordered = finite.Order().ToArray();
        // A grid with no finite value falls back to (0, 1).
        if (ordered.Length == 0) return (0, 1);

        // 자동 범위는 극단 픽셀 하나가 색상표를 지배하지 않도록 양쪽 2%를 제외하되, 화면의 온도와는 원자료 값을 유지합니다.
        // With 101 finite values, lowIndex is floor(100×0.02)=2 and highIndex is
        // ceil(100×0.98)=98.
        var lowIndex = (int)Math.Floor((ordered.Length - 1) * 0.02);
        // Trimming only starts at 51 finite values: with 10 values lowIndex is floor(0.18) = 0 and
        // highIndex is ceil(8.82) = 9, so the plain minimum and maximum are used.
        var highIndex = (int)Math.Ceiling((ordered.Length - 1) * 0.98);
        var low = ordered[Math.Clamp(lowIndex, 0, ordered.Length - 1)];
        var high = ordered[Math.Clamp(highIndex, 0, ordered.Length - 1)];
        // A flat field is widened to one unit, e.g. all values 25 give (25, 26).
        return high - low < 1e-9 ? (low, low + 1) : (low, high);
    }

    /// <summary>
    /// Gives the same color Palette produces for a 0..1 position; the scale bar uses it for its
    /// segments.
    /// </summary>
    public static Color GetPaletteColor(double value, string palette)
    {
        var (r, g, b) = Palette(value, palette);
        return Color.FromRgb(r, g, b);
    }

    /// <summary>
    /// Maps each temperature to 0..1 against the color range; a grid without any finite value
    /// returns all zeros, and non-finite cells map to 0.
    /// </summary>
    private static double[,] Normalize(double[,] temperatures, string scaleMode)
    {
        var height = temperatures.GetLength(0);
        var width = temperatures.GetLength(1);
        var hasFinite = false;
        foreach (var raw in temperatures)
        {
            if (!double.IsFinite(raw)) continue;
            hasFinite = true;
            break;
        }
        if (!hasFinite) return new double[height, width];
        var (low, high) = GetColorRange(temperatures, scaleMode);
        var values = new double[height, width];
        // The 256-bin histogram of normalized values is allocated only when its condition holds,
        // and the equalization step below reads it only for "고대비".
        var histogram = scaleMode == "고대비" || !(high > low) || !double.IsFinite(high - low) ? new int[256] : null;
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var raw = temperatures[y, x];
            var ratio = double.IsFinite(raw) ? (raw - low) / (high - low) : 0;
            values[y, x] = Math.Clamp(ratio, 0, 1);
            if (histogram != null) histogram[(int)Math.Clamp(values[y, x] * 255, 0, 255)]++;
        }

        if (scaleMode != "고대비") return values;
        // Equalization replaces each bin by the fraction of pixels at or below it, the bin being
        // the truncated value × 255: values 0, 0, 0.5 and 1 fall in bins 0, 0, 127 and 255 and
        // become 0.5, 0.5, 0.75 and 1.
        var cumulative = 0;
        var equalized = new double[256];
        for (var level = 0; level < histogram!.Length; level++)
        {
            cumulative += histogram[level];
            equalized[level] = cumulative / (double)(width * height);
        }

        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
            values[y, x] = equalized[(int)Math.Clamp(values[y, x] * 255, 0, 255)];
        return values;
    }

    private static (byte R, byte G, byte B) Palette(double value, string palette)
    {
        value = Math.Clamp(value, 0, 1);
        // "흑백" and "화이트핫" both give the same linear gray ramp, black at 0 and white at 1.
        if (palette is "흑백" or "화이트핫")
        {
            var gray = (byte)Math.Round(value * 255);
            return (gray, gray, gray);
        }

        // Three triangular ramps centred near 0.25 (blue), 0.5 (green) and 0.75 (red), clipped to
        // 0..1: value 0.5 gives (128, 255, 128), 0 gives (0, 0, 128) and 1 gives (128, 0, 0).
        if (palette == "무지개")
        {
            var red = Math.Clamp(1.5 - Math.Abs(4 * value - 3), 0, 1);
            var green = Math.Clamp(1.5 - Math.Abs(4 * value - 2), 0, 1);
            var blue = Math.Clamp(1.5 - Math.Abs(4 * value - 1), 0, 1);
            return ((byte)Math.Round(red * 255), (byte)Math.Round(green * 255), (byte)Math.Round(blue * 255));
        }

        // Any other palette name uses the anchor table: the first anchor at or above the value is
        // found and interpolated from its predecessor, e.g. 0.3 lies between 0.25 and 0.4 with
        // amount 0.05 / 0.15 = 1/3, giving (132, 7, 120).
        for (var i = 0; i < IronbowAnchors.Length - 1; i++)
        {
            var cur = IronbowAnchors[i];
            var next = IronbowAnchors[i + 1];
            if (value > next.Offset) continue;
            var amount = (value - cur.Offset) / (next.Offset - cur.Offset);
            return (Lerp(cur.R, next.R, amount), Lerp(cur.G, next.G, amount), Lerp(cur.B, next.B, amount));
        }
        // 마지막 항목
        return (255, 255, 240);
    }

    /// <summary>
    /// Offsets must rise strictly from 0 to 1, since the lookup divides by the gap between
    /// neighbours and relies on the last offset covering a clamped value of 1.
    /// </summary>
    private static readonly (double Offset, byte R, byte G, byte B)[] IronbowAnchors = [
        (0, 0, 0, 0),
        (0.1, 32, 0, 66),
        (0.25, 108, 0, 130),
        (0.4, 180, 20, 100),
        (0.55, 231, 76, 38),
        (0.7, 246, 138, 9),
        (0.85, 252, 208, 56),
        (1.0, 255, 255, 240)
    ];

    private static byte Lerp(byte start, byte end, double amount) =>
        (byte)Math.Clamp(Math.Round(start + (end - start) * amount), 0, 255);

    /// <summary>
    /// Holds both ranges for one array as Lazy values, so each is computed only when first
    /// requested; the lambdas capture the array itself.
    /// </summary>
    private sealed class ColorRangeCache
    {
        public ColorRangeCache(double[,] temperatures)
        {
            Full = new Lazy<(double Low, double High)>(() => CalculateColorRange(temperatures, "전체범위"));
            Robust = new Lazy<(double Low, double High)>(() => CalculateColorRange(temperatures, "자동"));
        }

        public Lazy<(double Low, double High)> Full { get; }
        public Lazy<(double Low, double High)> Robust { get; }
    }

    /// <summary>
    /// Samples the real image as luminance onto the output grid: it is converted to Bgra32, a
    /// visible window is chosen, the alignment offsets adjust the window origin, and each output
    /// pixel is interpolated bilinearly.
    /// </summary>
    private static double[,] AlignRealGray(BitmapSource source, int targetWidth, int targetHeight,
        double realToIr, double offsetX, double offsetY, double overlayAlignmentX, double overlayAlignmentY)
    {
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        converted.Freeze();
        var sourceWidth = converted.PixelWidth;
        var sourceHeight = converted.PixelHeight;
        var stride = sourceWidth * 4;
        var pixels = new byte[stride * sourceHeight];
        converted.CopyPixels(pixels, stride, 0);
        // When realToIr exceeds 1 the window is 1/realToIr of the image, centred and shifted by
        // offsetX/offsetY: a 1280x960 image with ratio 2 and zero offsets gives 640x480 at origin
        // (320, 240); at or below 1 the whole image is used and the offsets are ignored.
        var visibleWidth = realToIr > 1 ? sourceWidth / realToIr : sourceWidth;
        var visibleHeight = realToIr > 1 ? sourceHeight / realToIr : sourceHeight;
        var originX = realToIr > 1 ? sourceWidth / 2.0 + offsetX - visibleWidth / 2 : 0;
        var originY = realToIr > 1 ? sourceHeight / 2.0 + offsetY - visibleHeight / 2 : 0;
        (originX, originY) = new OverlayAlignmentOffsets(overlayAlignmentX, overlayAlignmentY)
            .SamplingOrigin(originX, originY, visibleWidth, visibleHeight);

        double GrayAt(int x, int y)
        {
            // Coordinates outside the image are clamped, so samples past an edge repeat the border
            // pixel.
            x = Math.Clamp(x, 0, sourceWidth - 1);
            y = Math.Clamp(y, 0, sourceHeight - 1);
            var index = y * stride + x * 4;
            // Rec. 709 luma weights on R (byte 2), G (byte 1) and B (byte 0), scaled to 0..1.
            return (0.2126 * pixels[index + 2] + 0.7152 * pixels[index + 1] + 0.0722 * pixels[index]) / 255;
        }

        var gray = new double[targetHeight, targetWidth];
        for (var y = 0; y < targetHeight; y++)
        {
            // Maps output pixel centres onto source pixel centres: a 640-wide window at originX
            // 320 over 640 output columns gives sx = 320 + x exactly, so tx is 0 and no blending
            // occurs.
            var sy = originY + (y + .5) / targetHeight * visibleHeight - .5;
            var y0 = (int)Math.Floor(sy);
            var y1 = y0 + 1;
            var ty = sy - y0;
            for (var x = 0; x < targetWidth; x++)
            {
                var sx = originX + (x + .5) / targetWidth * visibleWidth - .5;
                var x0 = (int)Math.Floor(sx);
                var x1 = x0 + 1;
                var tx = sx - x0;
                var a = GrayAt(x0, y0) * (1 - tx) + GrayAt(x1, y0) * tx;
                var b = GrayAt(x0, y1) * (1 - tx) + GrayAt(x1, y1) * tx;
                gray[y, x] = a * (1 - ty) + b * ty;
            }
        }
        return gray;
    }

    private static double[,] BuildEdges(double[,] gray, int width, int height, string liningWidth)
    {
        // 전체 픽셀의 밝기 변화를 연속 강도로 계산하고 99번째 백분위수로 정규화한다.
        var edge = new double[height, width];
        var histogram = new int[2048];
        var scored = 0;
        // Central differences need both neighbours, so the one-pixel border stays 0 and a grid
        // under 3 pixels in either direction scores nothing.
        for (var y = 1; y < height - 1; y++)
        for (var x = 1; x < width - 1; x++)
        {
            var dx = gray[y, x + 1] - gray[y, x - 1];
            var dy = gray[y + 1, x] - gray[y - 1, x];
            var value = Math.Sqrt(dx * dx + dy * dy);
            edge[y, x] = value;
            // Because gray lies in 0..1, the gradient magnitude is at most sqrt(2) ≈ 1.414, so
            // mapping 0..1.5 onto 2048 bins covers every value.
            var level = Math.Clamp((int)Math.Round(value / 1.5 * 2047), 0, 2047);
            histogram[level]++;
            scored++;
        }

        // The first bin at which the running count reaches 99% of scored pixels sets the
        // normalizer at that bin's upper edge, roughly the 99th percentile of gradient strength.
        var target = (int)Math.Ceiling(scored * .99);
        var count = 0;
        var threshold = 0;
        while (threshold < histogram.Length)
        {
            count += histogram[threshold];
            if (count >= target) break;
            threshold++;
        }
        // With nothing scored the normalizer is 0 and the all-zero map is returned unchanged;
        // otherwise, e.g. with normalizer 0.2, a gradient of 0.05 gives ratio 0.25 and (0.25 -
        // 0.1) / 0.35 ≈ 0.43.
        var normalizer = scored == 0 ? 0 : (threshold + 1) / 2048.0 * 1.5;
        // 밝기 변화가 거의 없으면 정규화하지 않고 그대로 반환한다.
        if (normalizer <= 1e-09) return edge;
        // 정규화 강도 0.10~0.45 구간을 0~1로 선형 확장한다.
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
            edge[y, x] = Math.Clamp((edge[y, x] / normalizer - 0.1) / 0.35, 0, 1);

        // "가늘게" thins lines with a 3x3 minimum and "굵게" thickens them with a 3x3 maximum; any
        // other style keeps the map as is.
        return liningWidth switch
        {
            "가늘게" => Morph(edge, width, height, false),
            "굵게" => Morph(edge, width, height, true),
            _ => edge
        };
    }

    /// <summary>
    /// One 3x3 pass of minimum or maximum with the window clipped at the borders; the start values
    /// 1 and 0 are neutral for edge values in 0..1.
    /// </summary>
    private static double[,] Morph(double[,] source, int width, int height, bool takeMaximum)
    {
        var result = new double[height, width];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var accumulated = takeMaximum ? 0.0 : 1.0;
            for (var ky = Math.Max(0, y - 1); ky <= Math.Min(height - 1, y + 1); ky++)
            for (var kx = Math.Max(0, x - 1); kx <= Math.Min(width - 1, x + 1); kx++)
                accumulated = takeMaximum ? Math.Max(accumulated, source[ky, kx]) : Math.Min(accumulated, source[ky, kx]);
            result[y, x] = accumulated;
        }

        return result;
    }

    private static void ApplyShadow(byte[] pixels, double[,] gray, int width, int height, double strength, string mode)
    {
        // Edits the B, G and R bytes in place and leaves alpha untouched.
        strength = Math.Clamp(strength, 0, 1);
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var index = (y * width + x) * 4;
            var value = gray[y, x];
            // Only "반전 오버레이" selects the inverted blend; any other mode string multiplies.
            if (mode == "반전 오버레이")
            {
                // 실화상 밝기에 비례해 반전된 회색 값을 혼합
                var amount = strength * value;
                // At strength 1 a bright real pixel of 0.8 blends with weight 0.8 toward 51, so
                // bright areas of the real image pull the thermal color dark.
                var inverted = (1 - value) * 255;
                for (var channel = 0; channel < 3; channel++)
                    pixels[index + channel] = (byte)Math.Clamp(Math.Round(pixels[index + channel] * (1 - amount) + inverted * amount), 0, 255);
            }
            else
            {
                // 실화상 밝기를 곱해 어둡게 함
                var multiplier = 1 - strength * (1 - value);
                // Strength 0.5 and value 0.2 give 1 - 0.5 × 0.8 = 0.6, while a white real pixel
                // leaves the color unchanged.
                for (var channel = 0; channel < 3; channel++)
                    pixels[index + channel] = (byte)Math.Clamp(Math.Round(pixels[index + channel] * multiplier), 0, 255);
            }
        }
    }

    /// <summary>
    /// Blends each B, G and R byte toward white by edge × strength in place; an edge of 1 at
    /// strength 0.5 turns a channel of 100 into 178.
    /// </summary>
    private static void ApplyLining(byte[] pixels, double[,] edges, int width, int height, double strength)
    {
        strength = Math.Clamp(strength, 0, 1);
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var alpha = edges[y, x] * strength;
            var index = (y * width + x) * 4;
            for (var channel = 0; channel < 3; channel++)
                pixels[index + channel] = (byte)Math.Clamp(Math.Round(pixels[index + channel] * (1 - alpha) + 255 * alpha), 0, 255);
        }
    }

    /// <summary>
    /// Redraws the image with a vertical color bar at the right, the high label above it and the
    /// low label below, all sized from the image width; if the bar would be 20 units tall or less,
    /// the source is returned unchanged.
    /// </summary>
    private static BitmapSource DrawScaleBar(BitmapSource source, double low, double high, string palette)
    {
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        var lineThickness = Math.Max(1, width / 640.0);
        var barWidth = Math.Max(7, width * 0.028);
        var edgeMargin = Math.Max(5, width * 0.022);
        var fontSize = Math.Max(10, width * 0.028);
        var labelGap = Math.Max(4, width * 0.005);
        var highLabel = CreateTemperatureText(high, fontSize);
        var lowLabel = CreateTemperatureText(low, fontSize);
        var barTop = edgeMargin + highLabel.Height + labelGap;
        var lowLabelTop = height - edgeMargin - lowLabel.Height;
        var barBottom = lowLabelTop - labelGap;
        if (barBottom <= barTop + 20) return source;
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            drawing.DrawImage(source, new Rect(0, 0, width, height));
            var labelSlotWidth = Math.Max(barWidth, Math.Max(
                highLabel.WidthIncludingTrailingWhitespace,
                lowLabel.WidthIncludingTrailingWhitespace));
            var labelLeft = width - edgeMargin - labelSlotWidth;
            var x = labelLeft + (labelSlotWidth - barWidth) / 2;
            // One segment per unit of bar height, clamped to 2..256; the top segment uses ratio 1
            // and the bottom 0, so high values sit at the top, and the extra half unit of height
            // overlaps neighbours to hide seams.
            var segmentCount = Math.Clamp((int)Math.Ceiling(barBottom - barTop), 2, 256);
            var segmentHeight = (barBottom - barTop) / segmentCount;
            for (var segment = 0; segment < segmentCount; segment++)
            {
                var ratio = 1 - segment / (double)(segmentCount - 1);
                drawing.DrawRectangle(new SolidColorBrush(GetPaletteColor(ratio, palette)), null,
                    new Rect(x, barTop + segment * segmentHeight, barWidth, segmentHeight + .5));
            }
            // The wider black stroke drawn first leaves a black rim around the white frame.
            drawing.DrawRectangle(null, new Pen(Brushes.Black, lineThickness + 2), new Rect(x, barTop, barWidth, barBottom - barTop));
            drawing.DrawRectangle(null, new Pen(Brushes.White, lineThickness), new Rect(x, barTop, barWidth, barBottom - barTop));
            DrawTemperatureText(drawing, highLabel,
                labelLeft + (labelSlotWidth - highLabel.WidthIncludingTrailingWhitespace) / 2, edgeMargin, alignRight: false);
            DrawTemperatureText(drawing, lowLabel,
                labelLeft + (labelSlotWidth - lowLabel.WidthIncludingTrailingWhitespace) / 2, lowLabelTop, alignRight: false);
        }

        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Formats a raw value and draws it; with alignRight, x is taken as the text's right edge.
    /// </summary>
    internal static void DrawTemperatureText(
        DrawingContext drawing,
        double value,
        double x,
        double y,
        double fontSize,
        bool alignRight)
    {
        DrawTemperatureText(
            drawing,
            CreateTemperatureText(value, fontSize),
            x,
            y,
            alignRight);
    }

    /// <summary>
    /// One decimal with the invariant culture, so the separator is always a dot: 36.24 becomes
    /// "36.2".
    /// </summary>
    private static FormattedText CreateTemperatureText(double value, double fontSize) =>
        new(
            value.ToString("0.0", CultureInfo.InvariantCulture),
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(
                new FontFamily("Malgun Gothic"),
                FontStyles.Normal,
                FontWeights.Bold,
                FontStretches.Normal),
            fontSize,
            Brushes.White,
            1);

    private static void DrawTemperatureText(
        DrawingContext drawing,
        FormattedText text,
        double x,
        double y,
        bool alignRight)
    {
        if (alignRight) x -= text.WidthIncludingTrailingWhitespace;
        // Glyphs are stroked black first and then filled white over it, leaving an outline at
        // least 1.25 wide that grows with text height.
        var geometry = text.BuildGeometry(new Point(x, y));
        var outlineThickness = Math.Max(1.25, text.Height * .06);
        drawing.DrawGeometry(
            Brushes.Black,
            new Pen(Brushes.Black, outlineThickness),
            geometry);
        drawing.DrawGeometry(Brushes.White, null, geometry);
    }

    /// <summary>
    /// Holds the one overlay cache shared by every RenderXY call that takes the frozen-image path.
    /// </summary>
    private static class OverlayCacheHolder
    {
        // 64 MiB 전역 오버레이 캐시.
        internal static readonly OverlayRenderCache<BitmapSource> Cache = new(64L * 1024 * 1024, 2);
    }
}
