namespace AlraTia.App.Services;

internal static class ProductionWeatherConfiguration
{
    /// <summary>
    /// Server weather is fetched through the licence server's origin, with the licence's device key.
    /// </summary>
    internal const bool Configured = true;
}
