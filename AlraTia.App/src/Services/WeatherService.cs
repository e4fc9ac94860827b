using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using AlraTia.Core.Weather;
using MelleRel.Licensing.Weather;

namespace AlraTia.App.Services;

/// <summary>
/// Daily mean temperature of one ASOS station from the Korea Meteorological Administration's daily
/// data service (data.go.kr AsosDalyInfoService/getWthrDataList) with the user's own API key; the
/// path used when the licence server supplies no weather.
/// </summary>
public sealed class WeatherService
{
    private const string DefaultServiceOrigin = "https://apis.data.go.kr/";
    private const string DailyDataPath = "1360000/AsosDalyInfoService/getWthrDataList";
    /// <summary>
    /// Read once. The environment variable ALRATIA_ASOS_ORIGIN points a run at another origin for
    /// the daily data service, such as the stand-in on this machine; unset or empty, the public
    /// service.
    /// </summary>
    private static readonly Uri ServiceOrigin = new(
        Environment.GetEnvironmentVariable("ALRATIA_ASOS_ORIGIN") is { Length: > 0 } origin ? origin : DefaultServiceOrigin);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static IReadOnlyDictionary<string, int> RegionStations => AsosRegionCatalog.LegacyRegions;

    /// <summary>
    /// True when the last result is the mean of the day's maximum and minimum because the service
    /// gave no daily mean.
    /// </summary>
    public bool LastResultIsDerived { get; private set; }

    public async Task<double> FetchAverageAsync(DateOnly date, int stationId, string apiKey, CancellationToken cancellationToken)
    {
        LastResultIsDerived = false;
        // The service publishes a day's data only after the day has ended in Korea (UTC+9).
        if (date >= DateOnly.FromDateTime(DateTime.UtcNow.AddHours(9)))
        {
            throw new WeatherUnavailableException("not_collected");
        }
        var day = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var query = $"?ServiceKey={Uri.EscapeDataString(apiKey.Trim())}&pageNo=1&numOfRows=10&dataType=JSON"
            + $"&dataCd=ASOS&dateCd=DAY&startDt={day}&endDt={day}&stnIds={stationId}";
        using var response = await GetAsync(new Uri(ServiceOrigin, DailyDataPath + query), cancellationToken);
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            throw new WeatherUnavailableException("upstream_rate_limited");
        }
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var body = document.RootElement.GetProperty("response");
        // Result codes of the service: 00 normal, 03 no data, 22 request limit exceeded.
        switch (body.GetProperty("header").GetProperty("resultCode").GetString())
        {
            case "00":
                break;
            case "03":
                throw new WeatherUnavailableException("not_available");
            case "22":
                throw new WeatherUnavailableException("upstream_rate_limited");
            default:
                throw new WeatherUnavailableException("service_unavailable");
        }
        // The service answers only rows of the requested station and day.
        foreach (var item in body.GetProperty("body").GetProperty("items").GetProperty("item").EnumerateArray())
        {
            if (Number(item, "avgTa") is { } average)
            {
                return average;
            }
            if (Number(item, "maxTa") is { } maximum && Number(item, "minTa") is { } minimum)
            {
                LastResultIsDerived = true;
                return (maximum + minimum) / 2;
            }
        }
        throw new WeatherUnavailableException("not_available");
    }

    private static async Task<HttpResponseMessage> GetAsync(Uri address, CancellationToken cancellationToken)
    {
        try
        {
            return await Http.GetAsync(address, cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient's own timeout is a failure of the service, not a cancellation by the user.
            throw new WeatherUnavailableException("timeout");
        }
    }

    /// <summary>
    /// The service sends every value as text.
    /// </summary>
    private static string? Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()?.Trim() : null;

    private static double? Number(JsonElement item, string name) =>
        double.TryParse(Text(item, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? value
            : null;
}
