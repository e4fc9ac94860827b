using AlraTia.Core.Domain;

namespace AlraTia.App.ViewModels;

/// <summary>
/// The grade chosen for a photo. Automatic (0) keeps the evaluation's own grade.
/// </summary>
public enum PhotoGradeSelection
{
    Automatic,
    Pass,
    Caution,
    Fail
}

public static class PhotoJudgement
{
    /// <summary>
    /// Reads the token saved in a photo's metadata. A missing or unknown token is automatic.
    /// </summary>
    public static PhotoGradeSelection FromSaved(string? saved) => saved switch
    {
        "pass" => PhotoGradeSelection.Pass,
        "caution" => PhotoGradeSelection.Caution,
        "fail" => PhotoGradeSelection.Fail,
        _ => PhotoGradeSelection.Automatic
    };

    /// <summary>
    /// Automatic is saved as no token at all.
    /// </summary>
    public static string? ToSaved(PhotoGradeSelection selection) => selection switch
    {
        PhotoGradeSelection.Pass => "pass",
        PhotoGradeSelection.Caution => "caution",
        PhotoGradeSelection.Fail => "fail",
        _ => null
    };

    /// <summary>
    /// A manual grade replaces the evaluation's grade and opinion; the measured values stay. A
    /// manual grade equal to the automatic one keeps the evaluation as it is.
    /// </summary>
    public static ThermalEvaluation Apply(ThermalEvaluation evaluation, PhotoGradeSelection selection)
    {
        var grade = selection switch
        {
            PhotoGradeSelection.Pass => JudgementGrade.Pass,
            PhotoGradeSelection.Caution => JudgementGrade.Caution,
            PhotoGradeSelection.Fail => JudgementGrade.Fail,
            _ => evaluation.Grade
        };
        if (grade == evaluation.Grade) return evaluation;
        var manual = evaluation with { Grade = grade };
        var opinion = grade == JudgementGrade.Pass
            ? "판정: 적합\n열화개소 없음"
            : evaluation.SpotDifference is { } difference
                ? $"판정: {manual.GradeText}\n측정 온도차 {difference:0.0}℃"
                : $"판정: {manual.GradeText}";
        return manual with { Opinion = opinion };
    }
}
