namespace AlraTia.Core.Domain;

/// <summary>
/// Result of analysing a thermal box: statistics plus the location of its hottest and coldest points.
/// </summary>
public sealed record BoxAnalysis(
    BoxTemperatureStats Statistics,
    ThermalPoint Hot,
    ThermalPoint Cold);
