namespace MelleRel.Licensing.Weather;

/// <summary>
/// Client of the licence service's weather endpoint: the request is signed with the device
/// credential; a refusal becomes a WeatherUnavailableException with its code.
/// </summary>
public sealed class WeatherApiClient : IDisposable
{
    private readonly HttpClient _http;

    public WeatherApiClient(Uri apiOrigin) => _http = LicenseHttp.CreateClient(apiOrigin);

    public async Task<WeatherResponsePayload> FetchAsync(string licenseKey, DeviceCredential device,
        string appVersion, WeatherQuery query, CancellationToken cancellationToken)
    {
        var request = new WeatherRequestPayload(LicenseProtocol.Version, LicenseProtocol.Product, licenseKey,
            device.DeviceId, device.PublicKeySpkiBase64, LicenseProtocol.NewNonce(), LicenseHttp.Now(),
            appVersion, query.Station, WeatherProtocol.DateText(query.Date));
        try
        {
            byte[] body = await LicenseHttp.PostAsync(_http, "v2/weather", device.SignWeather(request),
                code => new WeatherUnavailableException(code), cancellationToken).ConfigureAwait(false);
            return LicenseProtocol.DeserializeStrict<WeatherResponsePayload>(body);
        }
        catch (System.Text.Json.JsonException)
        {
            throw new WeatherUnavailableException("invalid_response");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient's own timeout is a failure of the service, not a cancellation by the user.
            throw new WeatherUnavailableException("timeout");
        }
    }

    public void Dispose() => _http.Dispose();
}
