namespace AlraTia.App.Services;

/// <summary>
/// 라이선스 서버 연결에 필요한 공개 식별자만 보관합니다.
/// </summary>
internal static class ProductionLicenseConfiguration
{
    /// <summary>
    /// Only public identifiers belong here, never secrets.
    /// </summary>
    internal const string ServerUrl = "https://license-api.example/";

    /// <summary>
    /// Server responses are checked against this public key.
    /// </summary>
    internal const string PublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEOndc2r0S9BvC9weWN8nnI6gv/DojRcm3IkS2pHSOSHNNwN9dlJdPsdoP2N+xMeQm5t/uFeDtKWeilk4BBBEiXg==";
}
