/*
 * A manual grade selection replaces the automatic evaluation's grade and opinion but keeps its
 * measurements, and Automatic returns the very same evaluation object. Every selection round-trips
 * through its saved token, and unknown tokens read as Automatic.
 */
using AlraTia.App.ViewModels;
using AlraTia.Core.Domain;
using AlraTia.Core.Services;

namespace AlraTia.Tests;

public class PhotoJudgementTests
{
    [Fact]
    public void ManualGradeOverridesTheEvaluationsGradeAndOpinion()
    {
        // Two spots 10 °C apart on a one-row image evaluate to Fail, which the manual Pass must
        // override.
        var evaluation = ThermalEvaluator.Evaluate(new double[,] { { 20.0, 30.0 } }, [new(0, 0), new(1, 0)], null);

        var manual = PhotoJudgement.Apply(evaluation, PhotoGradeSelection.Pass);

        Assert.Equal(JudgementGrade.Fail, evaluation.Grade);
        Assert.Equal(JudgementGrade.Pass, manual.Grade);
        Assert.StartsWith("판정: 적합", manual.Opinion);
        Assert.Equal(evaluation.SpotDifference, manual.SpotDifference);
        Assert.Same(evaluation, PhotoJudgement.Apply(evaluation, PhotoGradeSelection.Automatic));
    }

    [Fact]
    public void SelectionRoundTripsThroughItsSavedTokenAndUnknownTokensAreAutomatic()
    {
        foreach (var selection in Enum.GetValues<PhotoGradeSelection>())
            Assert.Equal(selection, PhotoJudgement.FromSaved(PhotoJudgement.ToSaved(selection)));
        Assert.Equal(PhotoGradeSelection.Automatic, PhotoJudgement.FromSaved("excellent"));
    }
}
