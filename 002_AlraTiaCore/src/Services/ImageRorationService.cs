using AlraTia.Core.Domain;

namespace AlraTia.Core.Services;

public sealed class NaturalFileNameComparer : IComparer<string?>
{
    public static NaturalFileNameComparer Instance { get; } = new();
    /// <summary>
    /// Orders file names with digit runs compared by numeric value, so "img2" sorts before "img10";
    /// nulls sort first.
    /// </summary>
    public int Compare(string? left, string? right)
    {
        if (ReferenceEquals(left, right)) return 0;
        if (left is null) return -1;
        if (right is null) return 1;
        string x = Path.GetFileName(left), y = Path.GetFileName(right);
        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (Digit(x[i]) && Digit(y[j]))
            {
                int end1 = i, end2 = j;
                while (end1 < x.Length && Digit(x[end1])) end1++;
                while (end2 < y.Length && Digit(y[end2])) end2++;
                // Leading zeros are skipped so "007" and "7" compare equal by value; the longer
                // remaining run is the larger number, and equal lengths compare digit by digit,
                // which avoids overflow on long runs.
                int start1 = i, start2 = j;
                while (start1 < end1 && x[start1] == '0') start1++;
                while (start2 < end2 && y[start2] == '0') start2++;
                int lengthResult = (end1 - start1).CompareTo(end2 - start2);
                if (lengthResult != 0) return lengthResult;
                int digitResult = x.AsSpan(start1, end1 - start1).SequenceCompareTo(y.AsSpan(start2, end2 - start2));
                if (digitResult != 0) return digitResult;
                i = end1;
                j = end2;
            }
            else
            {
                int cmp = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                if (cmp != 0) return cmp;
                i++; j++;
            }
        }
        // When one name is a prefix of the other, the one with fewer remaining characters sorts
        // first.
        int result = (x.Length - i).CompareTo(y.Length - j);
        if (result != 0) return result;
        // Names equal in natural order are still ordered, first ignoring case and then ordinally,
        // so the result is zero only for identical strings.
        int caseResult = StringComparer.OrdinalIgnoreCase.Compare(left, right);
        return caseResult == 0 ? StringComparer.Ordinal.Compare(left, right) : caseResult;
    }
    private static bool Digit(char value) => value is >= '0' and <= '9';
}
public readonly record struct OverlayAlignmentOffsets(double X, double Y)
{
    /// <summary>
    /// Offsets are fractions of the image size limited to plus or minus 0.1; NaN or infinity
    /// becomes 0.
    /// </summary>
    public static double Clamp(double value) => double.IsFinite(value) ? Math.Clamp(value, -.1, .1) : 0;
    /// <summary>
    /// A single legacy offset applies along the longer axis: vertical for portrait images,
    /// horizontal otherwise.
    /// </summary>
    public static OverlayAlignmentOffsets FromLegacy(double value, int width, int height) =>
        width < height ? new(0, Clamp(value)) : new(Clamp(value), 0);
    public static OverlayAlignmentOffsets Restore(double legacy, double? x, double? y, int width, int height) =>
        x is null || y is null ? FromLegacy(legacy, width, height) : new(Clamp(x.Value), Clamp(y.Value));
    /// <summary>
    /// Rotating a quarter turn clockwise maps (x, y) to (-y, x), for example (0.05, 0.02) becomes
    /// (-0.02, 0.05).
    /// </summary>
    public OverlayAlignmentOffsets Rotate(bool clockwise) => clockwise
        ? new OverlayAlignmentOffsets(-Clamp(Y), Clamp(X)) : new OverlayAlignmentOffsets(Clamp(Y), -Clamp(X));
    public (double X, double Y) SamplingOrigin(double x, double y, double width, double height) =>
        (x - Clamp(X) * width, y - Clamp(Y) * height);
}
public static class QuarterTurnTransform
{
    /// <summary>
    /// Keeps the result in 0..3 for negative input too, for example -1 becomes 3.
    /// </summary>
    public static int Normalize(int value) => ((value % 4) + 4) % 4;
    public static (double X, double Y) Forward(double x, double y, int quarterTurns) => Normalize(quarterTurns) switch
    {
        1 => (1 - y, x), 2 => (1 - x, 1 - y), 3 => (y, 1 - x), _ => (x, y)
    };
    /// <summary>
    /// Each case undoes the matching Forward case on normalized coordinates, so Inverse(Forward(p,
    /// n), n) returns p.
    /// </summary>
    public static (double X, double Y) Inverse(double x, double y, int quarterTurns) => Normalize(quarterTurns) switch
    {
        1 => (y, 1 - x), 2 => (1 - x, 1 - y), 3 => (1 - y, x), _ => (x, y)
    };
}
public static class ThermalEvaluator
{
    public const int MaximumSpotCount = 3;
    public const double CautionThreshold = 5.0;
    public const double FailThreshold = 10.0;

    /// <summary>The value as displayed: rounded to one decimal, halves away from zero.</summary>
    public static double Displayed(double value) => Math.Round(value, 1, MidpointRounding.AwayFromZero);

    public static ThermalEvaluation Evaluate(double[,] temperatures, IReadOnlyList<ThermalPoint> spots, ThermalBox? box)
    {
        ValidateInputs(temperatures, spots);
        return EvaluateWithBoxStatistics(temperatures, spots, box is { } value ? CalculateBox(temperatures, value) : null);
    }

    public static ThermalEvaluation EvaluateWithBoxStatistics(
        double[,] temperatures,
        IReadOnlyList<ThermalPoint> spots,
        BoxTemperatureStats? boxStats)
    {
        ValidateInputs(temperatures, spots);

        int height = temperatures.GetLength(0);
        int width = temperatures.GetLength(1);
        // Only the first three spots count; spots outside the array or on non-finite temperatures
        // are dropped silently.
        double[] values = spots
            .Take(MaximumSpotCount)
            .Where(point => IsInside(point.X, point.Y, width, height))
            .Select(point => temperatures[point.Y, point.X])
            .Where(double.IsFinite)
            .ToArray();

        double? difference = values.Length < 2 ? null : values.Max() - values.Min();
        // Zero valid spots gives Pass, because Judge treats a null difference as Pass; only
        // exactly one valid spot is Unjudged.
        JudgementGrade grade = values.Length == 1 ? JudgementGrade.Unjudged : Judge(difference);

        return new ThermalEvaluation(values, boxStats, difference, grade, BuildOpinion(difference, grade));
    }

    /// <summary>
    /// Boundaries belong to the higher grade: a difference of exactly 5.0 is Caution and exactly
    /// 10.0 is Fail.
    /// </summary>
    public static JudgementGrade Judge(double? spotDifference) =>
        spotDifference is null or < CautionThreshold
            ? JudgementGrade.Pass
            : spotDifference < FailThreshold
                ? JudgementGrade.Caution
                : JudgementGrade.Fail;

    public static BoxTemperatureStats? CalculateBox(double[,] temperatures, ThermalBox box) =>
        AnalyzeBox(temperatures, box)?.Statistics;
    public static BoxAnalysis? AnalyzeBox(double[,] temperatures, ThermalBox box)
    {
        int height = temperatures.GetLength(0), width = temperatures.GetLength(1);
        // The box is clamped into the array; a box entirely outside collapses onto the nearest
        // edge row or column.
        int left = Math.Clamp(box.Left, 0, width - 1), right = Math.Clamp(box.Right, 0, width - 1);
        int top = Math.Clamp(box.Top, 0, height - 1), bottom = Math.Clamp(box.Bottom, 0, height - 1);
        double maximum = double.NegativeInfinity, minimum = double.PositiveInfinity, sum = 0;
        int count = 0;
        ThermalPoint maximumPoint = new(left, top), minimumPoint = maximumPoint;
        for (int row = top; row <= bottom; row++)
        for (int column = left; column <= right; column++)
        {
            double value = temperatures[row, column];
            if (!double.IsFinite(value)) continue;
            if (value > maximum) { maximum = value; maximumPoint = new(column, row); }
            if (value < minimum) { minimum = value; minimumPoint = new(column, row); }
            sum += value; count++;
        }
        // Null when the box has no finite temperature; otherwise the first pixel reaching the
        // maximum or minimum in row-major order is reported.
        return count == 0 ? null : new BoxAnalysis(new(maximum, minimum, sum / count), maximumPoint, minimumPoint);
    }
    private static void ValidateInputs(double[,] temperatures, IReadOnlyList<ThermalPoint> spots)
    {
        ArgumentNullException.ThrowIfNull(temperatures); ArgumentNullException.ThrowIfNull(spots);
        if (temperatures.GetLength(0) == 0 || temperatures.GetLength(1) == 0) throw new ArgumentException("온도 배열이 비어 있습니다.", nameof(temperatures));
    }
    private static string BuildOpinion(double? difference, JudgementGrade grade) => grade switch
    {
        JudgementGrade.Pass => "판정: 적합\n열화개소 없음",
        JudgementGrade.Unjudged => "측정 온도차를 산출할 수 없음.",
        _ => $"판정: {(grade == JudgementGrade.Caution ? "요주의" : "부적합")}\n측정 온도차 {difference:0.0}℃로 3상 비교법 판정기준상 {(grade == JudgementGrade.Caution ? "요주의로" : "부적합으로")} 판정됨"
    };
    private static bool IsInside(int x, int y, int width, int height) =>
        x >= 0 && x < width && y >= 0 && y < height;
}
