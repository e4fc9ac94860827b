/*
 * Integer X and Y coordinate of a point, compared by value.
 */
namespace AlraTia.Core.Domain;

public readonly record struct ThermalPoint(int X, int Y);
