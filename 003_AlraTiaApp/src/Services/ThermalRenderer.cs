using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlraTia.App.Services;

/// <summary>
/// Turns a temperature grid into an opaque Bgra32 bitmap. A matching photo can add shading and edge
/// lines, and a scale bar can be drawn on top. Every returned bitmap is frozen.
/// </summary>
public static class ThermalRenderer
{
    public static BitmapSource Render(double[,] temperatures, string palette, string scaleMode, BitmapSource? realImage, double realToIr, double offsetX, double offsetY, bool lining, double liningStrength, string liningWidth, bool shadow, double shadowStrength, string shadowMode, double overlayAlignment, bool showScaleBar = false, int minimumLongEdge = 0)
    {
        // Single-value alignment is split into X and Y offsets. Width is GetLength(1) and height
        // is GetLength(0), the same order RenderXY uses.
        var alignment = AlraTia.Core.Services.OverlayAlignmentOffsets.FromLegacy(overlayAlignment, temperatures.GetLength(1), temperatures.GetLength(0));
        return RenderXY(temperatures, palette, scaleMode, realImage, realToIr, offsetX, offsetY, lining, liningStrength, liningWidth, shadow, shadowStrength, shadowMode, alignment.X, alignment.Y, showScaleBar, minimumLongEdge);
    }

    public static BitmapSource RenderXY(double[,] temperatures, string palette, string scaleMode, BitmapSource? realImage, double realToIr, double offsetX, double offsetY, bool lining, double liningStrength, string liningWidth, bool shadow, double shadowStrength, string shadowMode, double overlayAlignmentX, double overlayAlignmentY, bool showScaleBar = false, int minimumLongEdge = 0)
    {
        var height = temperatures.GetLength(0);
        var width = temperatures.GetLength(1);
        var normalized = Normalize(temperatures, scaleMode);
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var (red, green, blue) = Palette(normalized[y, x], palette);
                // Bgra32 stores bytes as blue, green, red, alpha, so red goes third.
                var offset = (y * width + x) * 4;
                pixels[offset] = blue;
                pixels[offset + 1] = green;
                pixels[offset + 2] = red;
                pixels[offset + 3] = 255;
            }

        var source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        source.Freeze();
        // Scaling only enlarges, never shrinks. A 320×240 grid with minimumLongEdge 1280 gives
        // scale 4, so 1280×960. A limit at or below the long edge gives scale 1, and the unscaled
        // source is reused.
        var scale = minimumLongEdge <= 0 ? 1.0 : Math.Max(1.0, minimumLongEdge / (double)Math.Max(width, height));
        var targetWidth = Math.Max(width, (int)Math.Round(width * scale));
        var targetHeight = Math.Max(height, (int)Math.Round(height * scale));
        var bitmap = targetWidth == width && targetHeight == height ? source : ResizeHighQuality(source, targetWidth, targetHeight);
        var liningActive = lining && liningStrength > 0;
        var shadowActive = shadow && shadowStrength > 0;
        // The photo is only read when shading or lining would change the pixels. Zero strength
        // counts as off.
        if (realImage is null || !liningActive && !shadowActive)
        {
            if (!showScaleBar) return bitmap;
            var fallbackRange = GetColorRange(temperatures, scaleMode);
            return DrawScaleBar(bitmap, fallbackRange.Low, fallbackRange.High, palette);
        }

        var composite = new byte[targetWidth * targetHeight * 4];
        // The resized bitmap is Pbgra32, but the composite is rebuilt as Bgra32. Both use the same
        // byte order, and their values agree wherever alpha is 255.
        bitmap.CopyPixels(composite, targetWidth * 4, 0);
        // The photo, this geometry and the lining width (null when lining is off) together key the
        // overlay cache. Only frozen photos go through the cache, because a frozen bitmap cannot
        // change between calls. Unfrozen photos are realigned on every render.
        var geometry = new OverlayGeometry(targetWidth, targetHeight, realToIr, offsetX, offsetY, AlraTia.Core.Services.OverlayAlignmentOffsets.Clamp(overlayAlignmentX), AlraTia.Core.Services.OverlayAlignmentOffsets.Clamp(overlayAlignmentY));
        (double[,] Gray, double[,]? Edges) preparation()
        {
            var alignedGray = AlignRealGray(realImage, targetWidth, targetHeight, realToIr, offsetX, offsetY, overlayAlignmentX, overlayAlignmentY);
            return (alignedGray, liningActive ? BuildEdges(alignedGray, targetWidth, targetHeight, liningWidth) : null);
        }

        (double[,] Gray, double[,]? Edges) results = realImage.IsFrozen
            ? OverlayCacheHolder.Cache.Get(realImage, geometry, liningActive ? liningWidth : null,
                () => AlignRealGray(realImage, targetWidth, targetHeight, realToIr, offsetX, offsetY, overlayAlignmentX, overlayAlignmentY),
                (gray, style) => BuildEdges(gray, targetWidth, targetHeight, style))
            : preparation();
        // Shading must run before lining. Lining then lightens already-shaded pixels, so the lines
        // stay bright over dark areas.
        if (shadowActive) ApplyShadow(composite, results.Gray, targetWidth, targetHeight, shadowStrength, shadowMode);
        // Edges are requested whenever lining is active: preparation builds them, and the cache
        // receives the lining width.
        if (liningActive) ApplyLining(composite, results.Edges!, targetWidth, targetHeight, liningStrength);

        var combined = BitmapSource.Create(targetWidth, targetHeight, 96, 96, PixelFormats.Bgra32, null, composite, targetWidth * 4);
        combined.Freeze();
        if (!showScaleBar) return combined;
        // This reads the same cached range that Normalize used, so the labels match the colour
        // mapping.
        var range = GetColorRange(temperatures, scaleMode);
        return DrawScaleBar(combined, range.Low, range.High, palette);
    }

    /// <summary>
    /// Returns Pbgra32, not Bgra32.
    /// </summary>
    private static BitmapSource ResizeHighQuality(BitmapSource source, int width, int height)
    {
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var drawing = visual.RenderOpen())
            drawing.DrawImage(source, new Rect(0, 0, width, height));
        var resized = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        resized.Render(visual);
        resized.Freeze();
        return resized;
    }

    /// <summary>
    /// Each range is computed at most once per grid, and only when first asked for.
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

    private static class OverlayCacheHolder
    {
        internal static readonly OverlayRenderCache<BitmapSource> Cache = new(64L * 1024 * 1024, 2);
    }

    /// <summary>
    /// Entries are keyed by array identity and disappear with the array. Changing a grid's values
    /// after its first render leaves the old range in use.
    /// </summary>
    private static readonly ConditionalWeakTable<double[,], ColorRangeCache> RangeCache = new();

    public static (double Low, double High) GetColorRange(double[,] temperatures, string scaleMode)
    {
        var cache = RangeCache.GetValue(temperatures, values => new ColorRangeCache(values));
        // Every mode except 전체범위, including 고대비, uses the 2nd–98th percentile range.
        return (scaleMode == "전체범위" ? cache.Full : cache.Robust).Value;
    }

    private static (double Low, double High) CalculateColorRange(double[,] temperatures, string scaleMode)
    {
        if (scaleMode == "전체범위")
        {
            var minimum = double.PositiveInfinity;
            var maximum = double.NegativeInfinity;
            foreach (var value in temperatures)
                if (double.IsFinite(value))
                {
                    minimum = Math.Min(minimum, value);
                    maximum = Math.Max(maximum, value);
                }
            // With no finite values, fall back to 0–1 so the later division stays defined.
            if (double.IsPositiveInfinity(minimum)) return (0, 1);
            // A flat grid is widened to one degree so high minus low is never zero.
            return maximum - minimum < 1e-9 ? (minimum, minimum + 1) : (minimum, maximum);
        }

        var values = new List<double>(temperatures.Length);
        foreach (var value in temperatures)
            if (double.IsFinite(value)) values.Add(value);
        var sorted = values.Order().ToArray();
        if (sorted.Length == 0) return (0, 1);
        // With 1001 finite values, the low index is 20 and the high index is 980.
        var lowIndex = scaleMode == "전체범위" ? 0 : (int)Math.Floor((sorted.Length - 1) * .02);
        var highIndex = scaleMode == "전체범위" ? sorted.Length - 1 : (int)Math.Ceiling((sorted.Length - 1) * .98);
        var low = sorted[Math.Clamp(lowIndex, 0, sorted.Length - 1)];
        var high = sorted[Math.Clamp(highIndex, 0, sorted.Length - 1)];
        return high - low < 1e-9 ? (low, low + 1) : (low, high);
    }

    public static Color GetPaletteColor(double value, string palette)
    {
        var (red, green, blue) = Palette(value, palette);
        return Color.FromRgb(red, green, blue);
    }

    private static double[,] Normalize(double[,] temperatures, string scaleMode)
    {
        var height = temperatures.GetLength(0);
        var width = temperatures.GetLength(1);
        var hasFinite = false;
        foreach (var value in temperatures)
            if (double.IsFinite(value)) { hasFinite = true; break; }
        // A grid with no finite values renders entirely in the palette's lowest colour.
        if (!hasFinite) return new double[height, width];
        var range = GetColorRange(temperatures, scaleMode);
        var low = range.Low;
        var high = range.High;
        var normalized = new double[height, width];
        int[]? histogram = scaleMode == "고대비" || high <= low || !double.IsFinite(high - low) ? new int[256] : null;
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var value = temperatures[y, x];
                // Non-finite cells map to 0, the coldest colour. In 고대비 mode they are also counted
                // in bin 0.
                var scaled = double.IsFinite(value) ? (value - low) / (high - low) : 0;
                normalized[y, x] = Math.Clamp(scaled, 0, 1);
                if (histogram is not null) histogram[(int)Math.Clamp(normalized[y, x] * 255, 0, 255)]++;
            }
        if (scaleMode != "고대비") return normalized;
        var cumulative = new double[256];
        var running = 0;
        // Each bin maps to the share of cells at or below it. If 50 of 100 cells sit in bin 0,
        // those cells become 0.5.
        for (var i = 0; i < histogram!.Length; i++)
        {
            running += histogram[i];
            cumulative[i] = running / (double)(width * height);
        }
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                normalized[y, x] = cumulative[(int)Math.Clamp(normalized[y, x] * 255, 0, 255)];
        return normalized;
    }

    /// <summary>
    /// Positions must rise from 0 to 1, because Palette takes the first segment whose end is not
    /// below the value.
    /// </summary>
    private static readonly (double Position, byte Red, byte Green, byte Blue)[] IronbowAnchors =
    [
        (0.00, 0, 0, 0), (0.10, 32, 0, 66), (0.25, 108, 0, 130),
        (0.40, 180, 20, 100), (0.55, 231, 76, 38), (0.70, 246, 138, 9),
        (0.85, 252, 208, 56), (1.00, 255, 255, 240)
    ];

    private static (byte Red, byte Green, byte Blue) Palette(double value, string palette)
    {
        value = Math.Clamp(value, 0, 1);
        // Both names give the same ramp, with hot shown as white.
        if (palette is "흑백" or "화이트핫")
        {
            var gray = (byte)Math.Round(value * 255);
            return (gray, gray, gray);
        }
        if (palette == "무지개")
        {
            // Each channel is a clipped triangle peaking at a different point. Value 0 gives
            // (0,0,128), 0.5 gives (128,255,128), and 1 gives (128,0,0).
            var red = Math.Clamp(1.5 - Math.Abs(4 * value - 3), 0, 1);
            var green = Math.Clamp(1.5 - Math.Abs(4 * value - 2), 0, 1);
            var blue = Math.Clamp(1.5 - Math.Abs(4 * value - 1), 0, 1);
            return ((byte)Math.Round(red * 255), (byte)Math.Round(green * 255), (byte)Math.Round(blue * 255));
        }
        // Any other palette name falls through to the ironbow anchors.
        for (var i = 0; i < IronbowAnchors.Length - 1; i++)
        {
            var start = IronbowAnchors[i];
            var end = IronbowAnchors[i + 1];
            if (value > end.Position) continue;
            var amount = (value - start.Position) / (end.Position - start.Position);
            return (Lerp(start.Red, end.Red, amount), Lerp(start.Green, end.Green, amount), Lerp(start.Blue, end.Blue, amount));
        }
        // Matches the final anchor.
        return (255, 255, 240);
    }

    private static byte Lerp(byte start, byte end, double amount) =>
        (byte)Math.Clamp(Math.Round(start + (end - start) * amount), 0, 255);

    /// <summary>
    /// Crops the part of the photo that the infrared view covers and resamples it bilinearly to the
    /// target size. The output is BT.709 luminance from 0 to 1.
    /// </summary>
    private static double[,] AlignRealGray(BitmapSource source, int targetWidth, int targetHeight, double realToIr, double offsetX, double offsetY, double overlayAlignmentX, double overlayAlignmentY)
    {
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        converted.Freeze();
        var sourceWidth = converted.PixelWidth;
        var sourceHeight = converted.PixelHeight;
        var stride = sourceWidth * 4;
        var pixels = new byte[stride * sourceHeight];
        converted.CopyPixels(pixels, stride, 0);
        double GrayAt(int x, int y)
        {
            // Samples outside the photo repeat its border pixels.
            x = Math.Clamp(x, 0, sourceWidth - 1);
            y = Math.Clamp(y, 0, sourceHeight - 1);
            var offset = y * stride + x * 4;
            var blue = pixels[offset];
            var green = pixels[offset + 1];
            var red = pixels[offset + 2];
            return (0.2126 * red + 0.7152 * green + 0.0722 * blue) / 255.0;
        }

        // When realToIr is above 1, the infrared view is the centre 1/realToIr of the photo, moved
        // by the offsets. A 4000×3000 photo with ratio 2 gives a 2000×1500 window. At 1 or below,
        // the whole photo is used and the offsets are ignored here.
        var viewportWidth = realToIr > 1 ? sourceWidth / realToIr : sourceWidth;
        var viewportHeight = realToIr > 1 ? sourceHeight / realToIr : sourceHeight;
        var left = realToIr > 1 ? sourceWidth / 2.0 + offsetX - viewportWidth / 2.0 : 0;
        var top = realToIr > 1 ? sourceHeight / 2.0 + offsetY - viewportHeight / 2.0 : 0;
        (left, top) = new AlraTia.Core.Services.OverlayAlignmentOffsets(overlayAlignmentX, overlayAlignmentY).SamplingOrigin(left, top, viewportWidth, viewportHeight);
        var result = new double[targetHeight, targetWidth];
        for (var y = 0; y < targetHeight; y++)
        {
            // The half-pixel terms line up pixel centres rather than corners.
            var sourceY = top + (y + 0.5) / targetHeight * viewportHeight - 0.5;
            var y0 = (int)Math.Floor(sourceY);
            var y1 = y0 + 1;
            var fractionY = sourceY - y0;
            for (var x = 0; x < targetWidth; x++)
            {
                var sourceX = left + (x + 0.5) / targetWidth * viewportWidth - 0.5;
                var x0 = (int)Math.Floor(sourceX);
                var x1 = x0 + 1;
                var fractionX = sourceX - x0;
                var top0 = GrayAt(x0, y0) * (1 - fractionX) + GrayAt(x1, y0) * fractionX;
                var bottom = GrayAt(x0, y1) * (1 - fractionX) + GrayAt(x1, y1) * fractionX;
                result[y, x] = top0 * (1 - fractionY) + bottom * fractionY;
            }
        }
        return result;
    }

    /// <summary>
    /// Central-difference gradients, scaled so the 99th-percentile magnitude maps near full
    /// strength.
    /// </summary>
    private static double[,] BuildEdges(double[,] gray, int width, int height, string liningWidth)
    {
        var edges = new double[height, width];
        const int bins = 2048;
        var histogram = new int[bins];
        var sampleCount = 0;
        // Border pixels have no neighbour on one side and stay 0.
        for (var y = 1; y < height - 1; y++)
            for (var x = 1; x < width - 1; x++)
            {
                var horizontal = gray[y, x + 1] - gray[y, x - 1];
                var vertical = gray[y + 1, x] - gray[y - 1, x];
                var magnitude = Math.Sqrt(horizontal * horizontal + vertical * vertical);
                edges[y, x] = magnitude;
                // Each difference lies between -1 and 1, so the magnitude is at most about 1.414.
                // The 0–1.5 histogram therefore covers every value.
                var bin = Math.Clamp((int)Math.Round(magnitude / 1.5 * (bins - 1)), 0, bins - 1);
                histogram[bin]++;
                sampleCount++;
            }
        var target = Math.Ceiling(sampleCount * 0.99);
        var cumulative = 0;
        var maximumBin = 0;
        for (; maximumBin < bins; maximumBin++)
        {
            cumulative += histogram[maximumBin];
            if (cumulative >= target) break;
        }
        var maximum = sampleCount == 0 ? 0 : (maximumBin + 1) / (double)bins * 1.5;
        // Maximum is zero only when width or height is below 3. The edge map then stays all zero.
        if (maximum <= 1e-9) return edges;
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                edges[y, x] = Math.Clamp((edges[y, x] / maximum - .1) / .35, 0, 1);
        // 가늘게 takes the 3×3 minimum (thinner lines) and 굵게 the 3×3 maximum (thicker lines). Any
        // other value leaves the lines unchanged.
        return liningWidth switch { "가늘게" => Morph(edges, width, height, false), "굵게" => Morph(edges, width, height, true), _ => edges };
    }

    /// <summary>
    /// The window is clipped at the image edges, so corner pixels use four samples.
    /// </summary>
    private static double[,] Morph(double[,] source, int width, int height, bool takeMaximum)
    {
        var result = new double[height, width];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var value = takeMaximum ? 0.0 : 1.0;
                for (var yy = Math.Max(0, y - 1); yy <= Math.Min(height - 1, y + 1); yy++)
                    for (var xx = Math.Max(0, x - 1); xx <= Math.Min(width - 1, x + 1); xx++)
                        value = takeMaximum ? Math.Max(value, source[yy, xx]) : Math.Min(value, source[yy, xx]);
                result[y, x] = value;
            }
        return result;
    }

    private static void ApplyShadow(byte[] pixels, double[,] gray, int width, int height, double strength, string mode)
    {
        strength = Math.Clamp(strength, 0, 1);
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var offset = (y * width + x) * 4;
                var value = gray[y, x];
                // Only 반전 오버레이 blends toward the inverted photo. Any other mode multiplies.
                if (mode == "반전 오버레이")
                {
                    // Bright photo areas get the strongest pull toward dark.
                    var effect = strength * value;
                    var invertedGray = (1 - value) * 255;
                    for (var channel = 0; channel < 3; channel++)
                        pixels[offset + channel] = (byte)Math.Clamp(Math.Round(pixels[offset + channel] * (1 - effect) + invertedGray * effect), 0, 255);
                }
                else
                {
                    // Dark photo areas darken most. Gray 0.2 at strength 0.5 gives a multiplier of
                    // 0.6.
                    var multiplier = 1 - strength * (1 - value);
                    for (var channel = 0; channel < 3; channel++)
                        pixels[offset + channel] = (byte)Math.Clamp(Math.Round(pixels[offset + channel] * multiplier), 0, 255);
                }
            }
    }

    /// <summary>
    /// Blends toward white and leaves alpha untouched. Effect 0.5 turns a channel of 100 into 178.
    /// </summary>
    private static void ApplyLining(byte[] pixels, double[,] edges, int width, int height, double strength)
    {
        strength = Math.Clamp(strength, 0, 1);
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var effect = edges[y, x] * strength;
                var offset = (y * width + x) * 4;
                for (var channel = 0; channel < 3; channel++)
                    pixels[offset + channel] = (byte)Math.Clamp(Math.Round(pixels[offset + channel] * (1 - effect) + 255 * effect), 0, 255);
            }
    }

    /// <summary>
    /// Sizes follow image width. At 1280 px the bar and font are about 36 and the margin about 28.
    /// </summary>
    private static BitmapSource DrawScaleBar(BitmapSource source, double low, double high, string palette)
    {
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        var stroke = Math.Max(1, width / 640.0);
        var barWidth = Math.Max(7, width * 0.028);
        var margin = Math.Max(5, width * 0.022);
        var fontSize = Math.Max(10, width * 0.028);
        var gap = Math.Max(4, width * 0.005);
        var highText = CreateTemperatureText(high, fontSize);
        var lowText = CreateTemperatureText(low, fontSize);
        var top = margin + highText.Height + gap;
        var bottom = height - margin - lowText.Height;
        var barBottom = bottom - gap;
        // Images too short for a bar of more than 20 px come back unchanged.
        if (barBottom <= top + 20) return source;
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            drawing.DrawImage(source, new Rect(0, 0, width, height));
            var labelWidth = Math.Max(barWidth, Math.Max(highText.WidthIncludingTrailingWhitespace, lowText.WidthIncludingTrailingWhitespace));
            var labelRight = width - margin;
            var left = labelRight - labelWidth + (labelWidth - barWidth) / 2;
            const int maximumBarSegments = 256;
            // About one segment per pixel of bar height, with at least 2 and at most 256.
            var barSegments = Math.Clamp((int)Math.Ceiling(barBottom - top), 2, maximumBarSegments);
            var segmentHeight = (barBottom - top) / barSegments;
            for (var index = 0; index < barSegments; index++)
            {
                // The top segment is the hottest colour (1) and the bottom is the coldest (0).
                var normalized = 1 - index / (double)(barSegments - 1);
                // The extra half pixel overlaps neighbouring segments so no gaps show.
                drawing.DrawRectangle(new SolidColorBrush(GetPaletteColor(normalized, palette)), null, new Rect(left, top + index * segmentHeight, barWidth, segmentHeight + .5));
            }
            var borderStroke = Math.Max(1, stroke);
            // The wider black pen goes down first, so the white border keeps a dark edge on any
            // background.
            drawing.DrawRectangle(null, new Pen(Brushes.Black, borderStroke + 2), new Rect(left, top, barWidth, barBottom - top));
            drawing.DrawRectangle(null, new Pen(Brushes.White, borderStroke), new Rect(left, top, barWidth, barBottom - top));
            DrawTemperatureText(drawing, highText, labelRight - labelWidth + (labelWidth - highText.WidthIncludingTrailingWhitespace) / 2, margin, false);
            DrawTemperatureText(drawing, lowText, labelRight - labelWidth + (labelWidth - lowText.WidthIncludingTrailingWhitespace) / 2, bottom, false);
        }
        var annotated = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        annotated.Render(visual);
        annotated.Freeze();
        return annotated;
    }

    internal static void DrawTemperatureText(DrawingContext drawing, double value, double x, double y, double fontSize, bool alignRight) =>
        DrawTemperatureText(drawing, CreateTemperatureText(value, fontSize), x, y, alignRight);

    /// <summary>
    /// The number is always written with a "." decimal separator and one decimal place.
    /// </summary>
    private static FormattedText CreateTemperatureText(double value, double fontSize) => new(
        value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
        System.Globalization.CultureInfo.CurrentCulture,
        FlowDirection.LeftToRight,
        new Typeface(new FontFamily("Malgun Gothic"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
        fontSize,
        Brushes.White,
        1.0);

    private static void DrawTemperatureText(DrawingContext drawing, FormattedText text, double x, double y, bool alignRight)
    {
        if (alignRight) x -= text.WidthIncludingTrailingWhitespace;
        var geometry = text.BuildGeometry(new Point(x, y));
        var outlineThickness = Math.Max(1.25, text.Height * 0.06);
        // The black outline is drawn under the white fill so labels stay readable over any colour.
        drawing.DrawGeometry(Brushes.Black, new Pen(Brushes.Black, outlineThickness), geometry);
        drawing.DrawGeometry(Brushes.White, null, geometry);
    }
}
