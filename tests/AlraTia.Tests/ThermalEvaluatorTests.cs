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
}
