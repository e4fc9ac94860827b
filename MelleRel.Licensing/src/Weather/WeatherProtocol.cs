using System.Globalization;

namespace MelleRel.Licensing.Weather;

public static class WeatherProtocol
{
    /// <summary>The ASOS stations the weather service answers for.</summary>
    public static IReadOnlySet<int> AllowedStations => AsosStationRegistry.StationIds;

    /// <summary>The one date form of requests and their answers.</summary>
    public static string DateText(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The source line for a reading. It holds "관측소 {Station}", which callers may replace with
    /// the station's name, and tells a derived (max/min mean) value from the observed daily mean.
    /// </summary>
    public static string Attribution(WeatherQuery query, bool derived) =>
        $"출처: 기상청 종관기상관측(ASOS) 관측소 {query.Station} · {DateText(query.Date)} "
        + (derived ? "최고·최저 평균(가공)" : "일평균 기온");
}
