/*
 * Rectangle from two corners in any order; Left, Top, Right and Bottom give its normalized edges.
 */
namespace AlraTia.Core.Domain;

public readonly record struct ThermalBox(int X1, int Y1, int X2, int Y2)
{
    public int Left => Math.Min(X1, X2);
    public int Top => Math.Min(Y1, Y2);
    public int Right => Math.Max(X1, X2);
    public int Bottom => Math.Max(Y1, Y2);
}
