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
    public static PhotoGradeSelection FromSaved(string? saved) => throw new NotImplementedException();

    public static string? ToSaved(PhotoGradeSelection selection) => throw new NotImplementedException();

    public static ThermalEvaluation Apply(ThermalEvaluation evaluation, PhotoGradeSelection selection) =>
        throw new NotImplementedException();
}
