namespace MelleRel.Licensing.Weather;

/// <summary>One station's day; value equality makes it a cache key.</summary>
public readonly record struct WeatherQuery(int Station, DateOnly Date);

/// <summary>
/// The weather service's answer. Method "observed_daily_mean" is the station's observed daily
/// mean, AverageC its value in ℃; Error is set when the service has no value.
/// </summary>
public sealed record WeatherResponsePayload(
    string? Error,
    int Station,
    string Date,
    string Method,
    double? AverageC);

/// <summary>A weather query the service could not answer, with its error code.</summary>
public sealed class WeatherUnavailableException : Exception
{
    public WeatherUnavailableException(string code) : base($"Weather unavailable: {code}") => Code = code;

    public string Code { get; }
}
