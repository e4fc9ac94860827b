using AlraTia.App.Services;
using AlraTia.Stubs.AsosDailyService;
using MelleRel.Licensing.Weather;

namespace AlraTia.Tests;

public sealed class WeatherServiceTests : IClassFixture<WeatherServiceTests.DailyService>
{
    /// <summary>
    /// The daily data stand-in, started once with the rows below; WeatherService reads its origin
    /// setting once, so every test shares it.
    /// </summary>
    public sealed class DailyService : IDisposable
    {
        private readonly string _rows = Path.GetTempFileName();
        private readonly AsosDailyStandIn _service;

        public DailyService()
        {
            // The last row leaves avgTa empty on purpose to force the derived value.
            File.WriteAllLines(_rows,
            [
                "stnId,stnNm,tm,avgTa,minTa,maxTa",
                "108,서울,2024-01-15,1.3,-3.2,6.0",
                "159,부산,2024-01-15,6.8,2.1,11.4",
                "108,서울,2024-01-16,,-4.0,5.0"
            ]);
            _service = AsosDailyStandIn.Start(_rows);
            Environment.SetEnvironmentVariable("ALRATIA_ASOS_ORIGIN", _service.Origin.ToString());
        }

        public void Dispose()
        {
            _service.Dispose();
            File.Delete(_rows);
        }
    }

    [Fact]
    public async Task ReturnsTheDailyMeanOfTheStationAndDay()
    {
        var service = new WeatherService();

        var celsius = await service.FetchAverageAsync(new DateOnly(2024, 1, 15), 108, "key", CancellationToken.None);

        Assert.Equal(1.3, celsius);
        Assert.False(service.LastResultIsDerived);
    }

    [Fact]
    public async Task WithoutADailyMeanTheMeanOfMaximumAndMinimumIsDerived()
    {
        var service = new WeatherService();

        var celsius = await service.FetchAverageAsync(new DateOnly(2024, 1, 16), 108, "key", CancellationToken.None);

        // No mean on 2024-01-16, so (-4.0 + 5.0) / 2 = 0.5.
        Assert.Equal(0.5, celsius);
        Assert.True(service.LastResultIsDerived);
    }

    [Fact]
    public async Task ADayWithoutDataIsNotAvailableAndTodayIsNotCollected()
    {
        var service = new WeatherService();
        // Korea is UTC+9 all year, so adding nine hours to UTC gives today's Korean date.
        var koreanToday = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(9));

        var missing = await Assert.ThrowsAsync<WeatherUnavailableException>(
            () => service.FetchAverageAsync(new DateOnly(2024, 1, 17), 108, "key", CancellationToken.None));
        var today = await Assert.ThrowsAsync<WeatherUnavailableException>(
            () => service.FetchAverageAsync(koreanToday, 108, "key", CancellationToken.None));

        Assert.Equal("not_available", missing.Code);
        Assert.Equal("not_collected", today.Code);
    }
}
