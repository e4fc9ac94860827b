using MelleRel.Licensing.Weather;

namespace AlraTia.App.Services;

/// <summary>
/// 앱 전역 기상 조회 서비스
/// </summary>
public interface IApplicationWeatherService
{
    /// <summary>서버 기상 조회를 사용하면 true</summary>
    bool UsesServerWeather { get; }

    /// <summary>조회 조건에 맞는 기상 자료를 가져온다.</summary>
    Task<WeatherResponsePayload> FetchWeatherAsync(
        WeatherQuery query, CancellationToken ct = default);

    /// <summary>기상 조회가 설정돼 있으면 true (기본값 false)</summary>
    bool IsWeatherConfigured => false;
}
