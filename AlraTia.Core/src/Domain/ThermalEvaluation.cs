/*
 * Holds the result of judging a thermal image: spot readings, optional box statistics, a spot
 * difference, a grade and opinion text.
 */
namespace AlraTia.Core.Domain;

public sealed record BoxTemperatureStats(
    double Maximum,
    double Minimum,
    double Average)
{
    /// <summary>
    /// Each extreme goes through ThermalEvaluator.Displayed before subtracting, and the difference
    /// goes through it again, so it is derived from the shown values.
    /// </summary>
    public double Difference => Services.ThermalEvaluator.Displayed(Services.ThermalEvaluator.Displayed(Maximum) - Services.ThermalEvaluator.Displayed(Minimum));
}

public sealed record ThermalEvaluation(
    IReadOnlyList<double> SpotTemperatures,
    BoxTemperatureStats? Box,
    double? SpotDifference,
    JudgementGrade Grade,
    string Opinion)
{
    /// <summary>
    /// Any grade value outside the named cases falls back to "-", the same as Unjudged.
    /// </summary>
    public string GradeText => Grade switch
    {
        JudgementGrade.Unjudged => "-",
        JudgementGrade.Pass => "적합",
        JudgementGrade.Caution => "요주의",
        JudgementGrade.Fail => "부적합",
        _ => "-"
    };
}

public enum JudgementGrade
{
    Unjudged,
    Pass,
    Caution,
    Fail
}
