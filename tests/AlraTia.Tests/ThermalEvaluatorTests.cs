using AlraTia.Core.Domain;
using AlraTia.Core.Services;

namespace AlraTia.Tests;

public class ThermalEvaluatorTests
{
    [Fact]
    public void DifferenceBoundariesBelongToTheHigherGrade()
    {
        var temperatures = new double[,] { { 20.0, 25.0, 30.0 } };

        var caution = ThermalEvaluator.Evaluate(temperatures, [new(0, 0), new(1, 0)], null);
        var fail = ThermalEvaluator.Evaluate(temperatures, [new(0, 0), new(2, 0)], null);

        Assert.Equal(JudgementGrade.Caution, caution.Grade);
        Assert.Equal(JudgementGrade.Fail, fail.Grade);
    }

    [Fact]
    public void OneValidSpotIsUnjudgedAndBoxSkipsNonFinitePixels()
    {
        var temperatures = new double[,] { { 20.0, double.NaN }, { double.PositiveInfinity, 30.0 } };

        // The second spot lies on NaN and the third outside the image, so one valid spot remains.
        var evaluation = ThermalEvaluator.Evaluate(temperatures, [new(0, 0), new(1, 0), new(5, 5)], new ThermalBox(0, 0, 1, 1));

        Assert.Equal(JudgementGrade.Unjudged, evaluation.Grade);
        Assert.Equal(new BoxTemperatureStats(30.0, 20.0, 25.0), evaluation.Box);
        // The difference is taken between the displayed values: 30.25 shows as 30.3.
        Assert.Equal(10.3, new BoxTemperatureStats(30.25, 20.0, 25.0).Difference);
    }
}
