/*
 * Holds an overlay's X and Y offset as fractions of the image size, each clamped to ±0.1, with a
 * non-finite value read as 0.
 */
namespace AlraTia.Core.Services;

public readonly record struct OverlayAlignmentOffsets(double X, double Y)
{
    public static double Clamp(double value) => double.IsFinite(value) ? Math.Clamp(value, -.1, .1) : 0;
    public static OverlayAlignmentOffsets FromLegacy(double value, int width, int height) =>
        width < height ? new(0, Clamp(value)) : new(Clamp(value), 0);
    public static OverlayAlignmentOffsets Restore(double legacy, double? x, double? y, int width, int height) =>
        x is null || y is null ? FromLegacy(legacy, width, height) : new(Clamp(x.Value), Clamp(y.Value));
    public OverlayAlignmentOffsets Rotate(bool clockwise) => clockwise
        ? new OverlayAlignmentOffsets(-Clamp(Y), Clamp(X)) : new OverlayAlignmentOffsets(Clamp(Y), -Clamp(X));
    public (double X, double Y) SamplingOrigin(double x, double y, double width, double height) =>
        (x - Clamp(X) * width, y - Clamp(Y) * height);
}
