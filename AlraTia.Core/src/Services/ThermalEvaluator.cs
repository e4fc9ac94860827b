/*
 * Judges a temperature grid, indexed [row, column], by the spread between up to three chosen
 * spots, and can also summarize a rectangular box. Evaluate validates the grid and computes box
 * statistics through AnalyzeBox when a box is given. It then passes them to
 * EvaluateWithBoxStatistics, which reads the spot values, takes their max-minus-min difference,
 * grades it with Judge and builds the opinion text from that grade. Nothing keeps state between
 * calls.
 */
using AlraTia.Core.Domain;

namespace AlraTia.Core.Services;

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
        // Validation comes before CalculateBox so box clamping never sees an empty grid;
        // EvaluateWithBoxStatistics validates again because callers can reach it directly.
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
        // The first three spots are taken before filtering, so an out-of-range spot is dropped
        // rather than replaced by a fourth; NaN or infinite readings are skipped too.
        double[] values = spots
            .Take(MaximumSpotCount)
            .Where(point => IsInside(point.X, point.Y, width, height))
            .Select(point => temperatures[point.Y, point.X])
            .Where(double.IsFinite)
            .ToArray();

        // Example: readings 30.2, 36.0 and 41.5 give 41.5 - 30.2 = 11.3, graded Fail. No usable
        // reading leaves a null difference, which Judge passes; exactly one forces Unjudged.
        double? difference = values.Length < 2 ? null : values.Max() - values.Min();
        JudgementGrade grade = values.Length == 1 ? JudgementGrade.Unjudged : Judge(difference);

        return new ThermalEvaluation(values, boxStats, difference, grade, BuildOpinion(difference, grade));
    }

    /// <summary>
    /// 4.9 passes, exactly 5.0 is Caution, 9.9 is Caution and 10.0 fails.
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
        // Edges are clamped into the grid, so a box partly off the image is cut to fit; if Left
        // lands past Right or Top past Bottom, the loops never run and the result is null.
        int height = temperatures.GetLength(0), width = temperatures.GetLength(1);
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
            // Strict comparisons keep the first extreme in row-major order on ties; the starting
            // (left, top) points are overwritten by the first finite value.
            if (value > maximum) { maximum = value; maximumPoint = new(column, row); }
            if (value < minimum) { minimum = value; minimumPoint = new(column, row); }
            sum += value; count++;
        }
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
