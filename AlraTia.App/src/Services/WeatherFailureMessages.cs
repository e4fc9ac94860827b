/*
 * Turns weather-lookup failures into user-facing Korean text: ForException passes any other
 * exception's message through, but maps a WeatherUnavailableException by its Code through ForCode,
 * which picks a cause sentence and always appends the same closing sentence.
 */
using MelleRel.Licensing.Weather;

namespace AlraTia.App.Services;

/// <summary>
/// Korean, non-technical copy for weather-query failures.
/// Messages for failure codes tell the user to keep using the existing value.
/// </summary>
public static class WeatherFailureMessages
{
    public static string ForException(Exception exception)
    {
        if (exception is not WeatherUnavailableException unavailable)
            return exception.Message;
        return ForCode(unavailable.Code);
    }

    public static string ForCode(string code)
    {
        // Unrecognized or null codes fall to the generic cause, and the two busy codes share one
        // message.
        var cause = code switch
        {
            "not_collected" => "선택한 날짜의 관측 자료를 아직 수집하지 않았습니다.",
            "unconfirmed_weather_data" => "선택한 관측 자료의 기온값 확인이 아직 끝나지 않았습니다.",
            "quarantined_weather_data" => "선택한 관측 자료는 형식·값 검토가 필요하여 제공을 보류했습니다.",
            "station_not_active" => "선택한 날짜에는 이 관측소가 운영되지 않았습니다.",
            "not_available" => "선택한 날짜와 관측소의 조회 가능한 자료가 없습니다.",
            "weather_busy" or "upstream_rate_limited" =>
                "날씨 자료 조회가 일시적으로 혼잡합니다. 잠시 후 다시 조회해 주세요.",
            _ => "대기온도를 조회하지 못했습니다."
        };
        return $"{cause} 기존 기온은 유지하며 직접 입력할 수 있습니다.";
    }
}
