/*
 * Maps 0..1 coordinates through whole quarter turns; Inverse undoes Forward for the same count.
 */
namespace AlraTia.Core.Services;

public static class QuarterTurnTransform
{
    /// <summary>
    /// Any count, negatives included, reduces to 0..3: -1 gives 3.
    /// </summary>
    public static int Normalize(int value) => ((value % 4) + 4) % 4;
    public static (double X, double Y) Forward(double x, double y, int quarterTurns) => Normalize(quarterTurns) switch
    {
        1 => (1 - y, x), 2 => (1 - x, 1 - y), 3 => (y, 1 - x), _ => (x, y)
    };
    public static (double X, double Y) Inverse(double x, double y, int quarterTurns) => Normalize(quarterTurns) switch
    {
        1 => (y, 1 - x), 2 => (1 - x, 1 - y), 3 => (1 - y, x), _ => (x, y)
    };
}
