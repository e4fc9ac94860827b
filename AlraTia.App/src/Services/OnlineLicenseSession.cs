/*
 * Keeps this PC's licence state for the desktop app and serves licence, template and weather
 * requests from that state. The constructor loads or creates a device key through the Windows
 * store. With the offline policy on, it builds an offline runtime that decides access locally;
 * otherwise it builds a plain API client. Activation and refresh run through RequestAsync, which
 * serialises network work on a one-slot semaphore and turns server codes into status text. A
 * one-second dispatcher timer rereads the local decision and starts background refreshes,
 * listeners hear of changes through StateChanged, and Dispose cancels pending work and releases
 * the keys and clients.
 */
using System.Security.Cryptography;
using System.Text.Json;
using MelleRel.Licensing;
using MelleRel.Licensing.Offline;
using MelleRel.Licensing.Templates;
using System.Diagnostics;
using System.IO;
using System.Net.Http;

using System.Windows.Threading;
using AlraTia.Core.Licensing;

using MelleRel.Licensing.Weather;
namespace AlraTia.App.Services;

/// <summary>
/// Implements the app and core licence interfaces plus the weather interface, so one instance
/// serves all three. Tick handlers run on the dispatcher of the thread that constructs the
/// instance.
/// </summary>
public sealed class OnlineLicenseSession : IApplicationLicenseService, ILicenseService,
    IApplicationWeatherService, IDisposable
{
    private const string DefaultApiOrigin = "https://api.vendor.example/";
    /// <summary>
    /// Read once. The environment variable ALRATIA_API_ORIGIN points a run at another licence
    /// server origin, such as the stand-in on this machine; unset or empty, the const above.
    /// </summary>
    private static readonly string ApiOrigin =
        Environment.GetEnvironmentVariable("ALRATIA_API_ORIGIN") is { Length: > 0 } origin ? origin : DefaultApiOrigin;
    /// <summary>
    /// Host name handed to the offline authority together with the API origin.
    /// </summary>
    private const string PackageHost = "packages.vendor.example";
    /// <summary>
    /// Key text given to the offline runtime, the offline authority and the API client; the
    /// constructor only checks it for being blank. Blank leaves the session unconfigured with a
    /// setup message.
    /// </summary>
    private const string LicensePublicKeyPem =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEOndc2r0S9BvC9weWN8nnI6gv/DojRcm3IkS2pHSOSHNNwN9dlJdPsdoP2N+xMeQm5t/uFeDtKWeilk4BBBEiXg==";
    /// <summary>
    /// Used to open authorized template content. RequireTemplateSession refuses all template work
    /// while it is blank.
    /// </summary>
    private const string PackagePublicKeyPem =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEM9mHj79gkvRnX5oo/cPrpKPIH+Vsok/YvAJjHr/qNh3kuTpQTZbddePoIjXrY4hH0+Qj6XOLxhzT2wcZA/HIkQ==";
    /// <summary>
    /// Shared by the clock-skew and clock-rollback branches of UpdateOfflineState and by
    /// FailureMessage.
    /// </summary>
    private const string ClockMessage =
        "PC 날짜·시간이 서버와 2분 넘게 다릅니다. Windows 설정 > 시간 및 언어에서 '자동으로 시간 설정'을 켠 뒤 다시 확인해 주세요.";

    private readonly WindowsLicenseStore _store;
    /// <summary>
    /// Built only when the offline policy is off; all online activation, refresh and template calls
    /// go through it.
    /// </summary>
    private LicenseApiClient? _client;
    private OfflineLicenseRuntime? _offline;
    /// <summary>
    /// Set by the first request through RequestOfflineAsync. Until then UpdateOfflineState returns
    /// at once, so the session reports not authorized whatever state the offline runtime holds.
    /// </summary>
    private bool _offlineStarted;
    private bool _offlineAuthorized;
    /// <summary>
    /// Converted from the decision's Unix seconds; null when the decision gives zero or less.
    /// </summary>
    private DateTimeOffset? _offlineUntil;
    private DeviceCredential? _device;
    /// <summary>
    /// Result of the last successful online activation or refresh; Lock clears it.
    /// </summary>
    private VerifiedLicenseGrant? _grant;
    private string? _licenseKey;
    private bool _disposed;
    /// <summary>
    /// Lets OnTick run only one background refresh at a time, since ticks keep coming while a
    /// refresh awaits.
    /// </summary>
    private bool _refreshRunning;
    /// <summary>
    /// Text for a failed offline activation. It is cleared at the start of each offline request and
    /// appended or substituted by UpdateOfflineState.
    /// </summary>
    private string? _activationFailure;
    /// <summary>
    /// Created on the first weather fetch and reused after that.
    /// </summary>
    private WeatherApiClient? _weatherClient;

    /// <summary>
    /// One-slot gate so only one network request at a time reads or replaces the key, grant and
    /// clients.
    /// </summary>
    private readonly SemaphoreSlim _requestLock = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose; every request links its token to this one.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Sent with each request. The literal is used only when the assembly carries no version.
    /// </summary>
    private readonly string _appVersion = typeof(OnlineLicenseSession).Assembly
        .GetName().Version?.ToString() ?? "0.4.0";
    private readonly bool _offlineEnabled = true;
    /// <summary>
    /// Starts at construction, so the first timed refresh waits a full interval after startup: five
    /// minutes offline, thirty seconds online.
    /// </summary>
    private long _lastAttempt = Stopwatch.GetTimestamp();
    private string _status = "구매한 라이선스 키로 이 PC를 등록해 주세요.";

    /// <summary>
    /// Loads or creates the device key, then builds either the offline runtime or the online
    /// client. Listed I/O, crypto and parse failures are caught, leaving _device null so
    /// IsConfigured is false; other exception types escape.
    /// </summary>
    internal OnlineLicenseSession(WindowsLicenseStore store)
    {
        _store = store;
        try
        {
            // On first run the factory makes a new device key and stores it as version 1 with no
            // licence key.
            var stored = _store.LoadOrCreate(() =>
            {
                using var created = DeviceCredential.Create();
                return new StoredLicenseState(1, created.ExportPkcs8());
            });
            try
            {
                _device = DeviceCredential.ImportPkcs8(stored.DevicePrivateKey);
            }
            finally
            {
                // Zeroes the exported private key bytes even when the import throws.
                CryptographicOperations.ZeroMemory(stored.DevicePrivateKey);
            }
            _licenseKey = stored.LicenseKey;
            if (string.IsNullOrWhiteSpace(LicensePublicKeyPem))
            {
                _status = "인증 서버 연결 준비 중입니다. 판매용 인증 설정이 포함된 설치본이 필요합니다.";
            }
            else if (_offlineEnabled)
            {
                // Keeps the offline state file in the same directory as the main licence store.
                string directory = Path.GetDirectoryName(
                    Path.GetFullPath(store.StoragePath))!;
                var offlineStore = new WindowsOfflineLicenseStore(
                    Path.Combine(directory, "offline-state.dat"));
                _offline = new OfflineLicenseRuntime(
                    offlineStore,
                    _device,
                    LicensePublicKeyPem,
                    PackagePublicKeyPem,
                    new OfflineLicenseAuthority(
                        new Uri(ApiOrigin),
                        LicensePublicKeyPem,
                        PackageHost),
                    null);
            }
            else
            {
                _client = new LicenseApiClient(
                    new Uri(ApiOrigin),
                    LicensePublicKeyPem);
            }
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or UnauthorizedAccessException or
            CryptographicException or JsonException or System.ComponentModel.Win32Exception or ArgumentException or FormatException)
        {
            // This message stays in place because RequestAsync rewrites the status only when the
            // session is configured.
            _status = "이 Windows 계정의 라이선스 정보를 열지 못했습니다. 고객 문의로 복구를 요청해 주세요.";
            _device?.Dispose();
            _device = null;
        }
        // The timer starts even after a failed load; OnTick then returns early because
        // IsConfigured is false.
        _timer.Tick += OnTick;
        _timer.Start();
    }
    public event EventHandler? StateChanged;

    /// <summary>
    /// Offline mode trusts the flag UpdateOfflineState computes; online mode asks the grant whether
    /// it is still current.
    /// </summary>
    public bool IsAuthorized => !_disposed && (_offlineEnabled
        ? _offlineAuthorized
        : _grant?.IsCurrent == true);
    public bool HasSavedLicense => !string.IsNullOrWhiteSpace(_licenseKey);
    /// <summary>
    /// True only with a device key and the client that matches the active policy.
    /// </summary>
    public bool IsConfigured => _device != null && (_offlineEnabled ? _offline != null : _client != null);

    public bool UsesOfflinePolicy => _offlineEnabled;
    public bool UsesServerWeather => _offlineEnabled;
    public bool IsWeatherConfigured => UsesServerWeather && ProductionWeatherConfiguration.Configured;
    public async Task<MelleRel.Licensing.Weather.WeatherResponsePayload> FetchWeatherAsync(MelleRel.Licensing.Weather.WeatherQuery query, CancellationToken ct = default)
    {
        // Checked before waiting for the lock, so unlicensed callers fail without queueing behind
        // other requests.
        if (!UsesServerWeather || !ProductionWeatherConfiguration.Configured
            || !IsAuthorized || _device is null || string.IsNullOrEmpty(_licenseKey))
        {
            throw new MelleRel.Licensing.Weather.WeatherUnavailableException("service_unavailable");
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetime.Token);
        await _requestLock.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            // Rechecked after the wait, because Dispose or the timer can change authorization
            // while the call is queued.
            if (_disposed || !IsAuthorized) throw new MelleRel.Licensing.Weather.WeatherUnavailableException("invalid_license");
            _weatherClient ??= new MelleRel.Licensing.Weather.WeatherApiClient(new Uri(ApiOrigin));
            return await _weatherClient.FetchAsync(_licenseKey, _device, _appVersion, query, linked.Token).ConfigureAwait(false);
        }
        finally { _requestLock.Release(); }
    }
    public string StatusText => _status;
    public LicenseSubscriptionDetails? Subscription { get; private set; }

    public OnlineLicenseSession() : this(new WindowsLicenseStore())
    {
    }

    /// <summary>
    /// Synchronous; in offline mode it first rereads the local decision without raising
    /// StateChanged. The limit is the offline deadline or the grant expiry, and null when not
    /// authorized.
    /// </summary>
    public Task<LicenseSnapshot> GetCurrentAsync(
        CancellationToken cancellationToken = default)
    {
        if (_offlineEnabled && _offlineStarted)
        {
            UpdateOfflineState(notify: false);
        }
        var state = IsAuthorized ? LicenseState.Active : LicenseState.NotActivated;
        DateTimeOffset? optionalLimit = IsAuthorized
            ? (_offlineEnabled ? _offlineUntil : _grant?.ExpiresAt) : null;
        return Task.FromResult(new LicenseSnapshot(state, _status, optionalLimit));
    }

    /// <summary>
    /// Activates with the serial number, then returns the resulting snapshot.
    /// </summary>
    public async Task<LicenseSnapshot> ActivateAsync(
        string email,
        string serialNumber,
        CancellationToken cancellationToken = default)
    {
        await ActivateKeyAsync(serialNumber, cancellationToken);
        return await GetCurrentAsync(cancellationToken);
    }

    public Task<bool> ActivateKeyAsync(
        string key,
        CancellationToken cancellationToken = default)
        => RequestAsync(key.Trim(), activate: true, cancellationToken);

    /// <summary>
    /// Inside the lock the passed key is replaced by the saved one, so a missing saved key simply
    /// yields false.
    /// </summary>
    public Task<bool> VerifyOnlineAsync(
        CancellationToken cancellationToken = default)
        => RequestAsync(_licenseKey!, activate: false, cancellationToken);

    /// <summary>
    /// Offline mode checks only the local decision without any network call; online mode falls back
    /// to a full server check.
    /// </summary>
    public Task<bool> VerifyLocalAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!_offlineEnabled)
        {
            return VerifyOnlineAsync(cancellationToken);
        }
        UpdateOfflineState();
        return Task.FromResult(IsAuthorized);
    }


    /// <summary>
    /// Offline mode returns the runtime's catalog directly. Online mode fetches it under the lock
    /// and accepts it only for the licence currently granted.
    /// </summary>
    public async Task<IReadOnlyList<TemplateCatalogEntry>> GetTemplateCatalogAsync(
        CancellationToken cancellationToken = default)
    {
        RequireTemplateSession();
        if (_offlineEnabled)
        {
            return _offline!.GetCatalog(_licenseKey!);
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _lifetime.Token);
        await _requestLock.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            RequireTemplateSession();
            var catalog = await _client!.GetTemplateCatalogAsync(
                _licenseKey!, _device!, _appVersion, linked.Token)
                .ConfigureAwait(false);
            // IsAuthorized is tested before _grant is read, so a grant cleared by the timer during
            // the call ends in the expired-code exception rather than a null dereference.
            if (_disposed || !IsAuthorized || !catalog.IsCurrent ||
                catalog.LicenseId != _grant!.LicenseId)
            {
                throw new LicenseApiException("template_authorization_expired");
            }
            return catalog.Entries;
        }
        finally { _requestLock.Release(); }
    }

    /// <summary>
    /// Offline mode opens a template from the runtime's cache. Online mode asks the server for an
    /// authorization, checks that it belongs to the current licence, then opens the content with
    /// the package key.
    /// </summary>
    public async Task<VerifiedTemplateContent> AuthorizeTemplateAsync(
        TemplateCatalogEntry selection,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(selection);
        RequireTemplateSession();
        if (_offlineEnabled)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return _offline!.OpenCachedTemplate(_licenseKey!, selection);
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _lifetime.Token);
        await _requestLock.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            RequireTemplateSession();
            // The authorization is disposed once OpenContent has returned.
            using var authorization = await _client!.AuthorizeTemplateAsync(
                _licenseKey!, _device!, _appVersion, selection, linked.Token).ConfigureAwait(false);
            if (_disposed || !IsAuthorized || !authorization.IsCurrent ||
                authorization.LicenseId != _grant!.LicenseId)
            {
                throw new LicenseApiException("template_authorization_expired");
            }
            return authorization.OpenContent(PackagePublicKeyPem);
        }
        finally { _requestLock.Release(); }
    }

    /// <summary>
    /// Does nothing online. Offline it has the runtime ensure the selection is cached, without
    /// taking the request lock.
    /// </summary>
    public async Task PrepareTemplateAsync(
        TemplateCatalogEntry selection,
        CancellationToken cancellationToken = default)
    {
        if (!_offlineEnabled) return;
        RequireTemplateSession();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _lifetime.Token);
        await _offline!.EnsureCachedAsync(_licenseKey!, selection, linked.Token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Checks run in order: disposed throws ObjectDisposedException, a blank package key gives
    /// template_service_unavailable, and anything else unlicensed gives license_not_active.
    /// </summary>
    private void RequireTemplateSession()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (string.IsNullOrWhiteSpace(PackagePublicKeyPem))
        {
            throw new LicenseApiException("template_service_unavailable");
        }
        if (!IsConfigured || !IsAuthorized || string.IsNullOrWhiteSpace(_licenseKey))
        {
            throw new LicenseApiException("license_not_active");
        }
    }

    /// <summary>
    /// Offline mode delegates to RequestOfflineAsync. Online mode verifies under the lock, saves
    /// the key after a successful activation and maps every failure to a locked status; it returns
    /// true only with a current grant.
    /// </summary>
    private async Task<bool> RequestAsync(
        string key, bool activate, CancellationToken cancellationToken)
    {
        if (_disposed) return false;
        if (_offlineEnabled)
        {
            return await RequestOfflineAsync(key, activate, cancellationToken);
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _lifetime.Token);
        bool entered = false;
        try
        {
            await _requestLock.WaitAsync(linked.Token).ConfigureAwait(false);
            entered = true;
            // Refreshes always use the saved key, whatever the caller passed.
            if (!activate) key = _licenseKey!;
            if (!IsConfigured || string.IsNullOrWhiteSpace(key))
            {
                _grant = null;
                // Status is reset only when configured, so the constructor's load-failure message
                // survives.
                if (IsConfigured) _status = "구매한 라이선스 키로 이 PC를 등록해 주세요.";
                Notify();
                return false;
            }
            // Keys over 256 characters are rejected before any network call.
            if (key.Length > 256)
            {
                Lock("라이선스 키를 확인해 주세요.");
                return false;
            }
            // Resets the timer's countdown to the next background refresh.
            _lastAttempt = Stopwatch.GetTimestamp();
            if (activate)
            {
                Subscription = null;
                // During activation the old grant is dropped first, so the app shows the locked
                // state until the server answers.
                Lock("라이선스를 확인하고 있습니다.");
            }
            var verified = activate
                ? await _client!.ActivateAsync(key, _device!, _appVersion, linked.Token)
                    .ConfigureAwait(false)
                : await _client!.RefreshAsync(key, _device!, _appVersion, linked.Token)
                    .ConfigureAwait(false);
            if (_disposed || !verified.IsCurrent)
            {
                Lock("인증이 만료되었습니다. 인터넷 연결 후 다시 확인해 주세요.");
                return false;
            }
            if (activate)
            {
                // Saved before the in-memory key changes; if the store throws, the caught error
                // locks the session and the previous key stays.
                SaveCredentials(key);
                _licenseKey = key;
            }
            _grant = verified;
            Subscription = new LicenseSubscriptionDetails(
                verified.PlanId, verified.LicenseSegment, verified.PaidThrough,
                verified.AutoRenew);
            _status = "정품 인증됨 · 이 PC 사용 중";
            Notify();
            return true;
        }
        catch (OperationCanceledException)
        {
            Lock("인증 서버에 연결하지 못했습니다. 인터넷 연결 후 다시 확인해 주세요.");
            return false;
        }
        catch (ObjectDisposedException) when (_disposed)
        {
            return false;
        }
        catch (LicenseApiException exception)
        {
            // Maps server codes to user messages; unknown codes get a generic retry message.
            var message = exception.Code switch
            {
                "device_replaced" or "device_mismatch" =>
                    "다른 PC로 이전된 라이선스입니다. 이 PC에서는 사용할 수 없습니다.",
                "transfer_cooldown" =>
                    "PC 이전은 등록 또는 마지막 이전 후 14일이 지나야 가능합니다. 고장·교체 예외는 support@vendor.example 또는 010-0000-0000으로 문의해 주세요.",
                "license_revoked" or "license_suspended" or "revoked" or "suspended" =>
                    "사용이 중지된 라이선스입니다. 고객 문의로 확인해 주세요.",
                "license_expired" =>
                    "유료 사용기간이 만료되었습니다. 결제·갱신 처리 후 ‘연결 다시 확인’을 눌러 주세요.",
                "subscription_required" =>
                    "이 키에는 확인된 기간제 이용권이 없습니다. 결제 내역을 고객 문의로 확인한 뒤 다시 인증해 주세요.",
                "client_update_required" =>
                    "인증 방식이 변경되었습니다. 최신 MelleRel 설치본으로 업데이트한 뒤 다시 인증해 주세요.",
                "invalid_license" or "license_not_found" =>
                    "라이선스 키가 올바르지 않습니다. 구매 시 받은 키를 확인해 주세요.",
                "rate_limited" => "인증 요청이 많습니다. 잠시 후 다시 시도해 주세요.",
                _ => "라이선스를 확인하지 못했습니다. 인터넷 연결 후 다시 시도해 주세요.",
            };
            Lock(message);
            return false;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
            CryptographicException or JsonException or System.ComponentModel.Win32Exception or HttpRequestException or ArgumentException)
        {
            Lock("인증 정보를 확인하거나 저장하지 못했습니다. 인터넷 연결과 Windows 계정을 확인해 주세요.");
            return false;
        }
        finally
        {
            if (entered) _requestLock.Release();
        }
    }

    /// <summary>
    /// Runs one offline-policy activation or refresh through the runtime, then recomputes state
    /// through UpdateOfflineState. A blank key or unconfigured session returns false without
    /// touching the status.
    /// </summary>
    private async Task<bool> RequestOfflineAsync(string key, bool activate,
        CancellationToken cancellationToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _lifetime.Token);
        bool entered = false;
        try
        {
            await _requestLock.WaitAsync(linked.Token).ConfigureAwait(false);
            entered = true;
            if (!activate) key = _licenseKey!;
            if (!IsConfigured || string.IsNullOrWhiteSpace(key)) return false;
            _lastAttempt = Stopwatch.GetTimestamp();
            _offlineStarted = true;
            _activationFailure = null;
            if (activate)
            {
                // Activation clears authorization and notifies before the network call, so
                // listeners see the pending state.
                _offlineAuthorized = false;
                Notify();
            }
            bool accepted = await _offline!.RefreshAsync(
                key, _appVersion, activate, linked.Token).ConfigureAwait(false);
            // Only an accepted activation replaces the stored key; a failed one keeps the previous
            // key in use.
            if (accepted && activate)
            {
                SaveCredentials(key);
                _licenseKey = key;
            }
            if (activate && !accepted)
            {
                // Prefers the runtime's last online failure code and falls back to the local
                // access code.
                _activationFailure = FailureMessage(
                    _offline.LastOnlineFailure ?? _offline.LastAccess.Code);
            }
            UpdateOfflineState();
            // True needs both a server acceptance and a current local decision.
            return accepted && IsAuthorized;
        }
        catch (OperationCanceledException) when (!_disposed)
        {
            _offlineAuthorized = false;
            _status = "인증 확인을 중단했습니다. 연결 다시 확인을 눌러주세요.";
            Notify();
            return false;
        }
        catch (OperationCanceledException) when (_disposed)
        {
            return false;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
            CryptographicException or JsonException or System.ComponentModel.Win32Exception or ArgumentException or ObjectDisposedException)
        {
            _offlineAuthorized = false;
            _status = "보호된 인증 정보를 확인하거나 저장하지 못했습니다. 연결 다시 확인을 눌러주세요.";
            Notify();
            return false;
        }
        finally
        {
            if (entered) _requestLock.Release();
        }
    }

    /// <summary>
    /// Rebuilds authorization, offline deadline, subscription and status from the runtime's local
    /// check. StateChanged is raised only when authorization or the status text changed, so the
    /// one-second timer does not flood listeners.
    /// </summary>
    private void UpdateOfflineState(bool notify = true)
    {
        if (_disposed || !_offlineStarted || _offline == null) return;
        bool wasAuthorized = IsAuthorized;
        string oldMessage = _status;
        var decision = _offline.CheckLocal(_licenseKey);
        _offlineAuthorized = decision.IsAllowed;
        // For example, an OfflineUntil of 0 gives null, and the status then shows an empty time.
        _offlineUntil = decision.OfflineUntil <= 0
            ? null : DateTimeOffset.FromUnixTimeSeconds(decision.OfflineUntil);
        var payload = _offline.CurrentDecision?.Response;
        // Subscription is replaced only by an active payload with plan and segment; otherwise the
        // previous value stays.
        if (payload?.Status == "active" &&
            payload.PlanId != null && payload.LicenseSegment != null)
        {
            Subscription = new LicenseSubscriptionDetails(
                payload.PlanId, payload.LicenseSegment,
                DateTimeOffset.FromUnixTimeSeconds(payload.PaidThrough),
                payload.AutoRenew);
        }
        // Counts only when the last online attempt failed with clock_skew, not after a later
        // success.
        bool clockSkew = !_offline.LastOnlineSucceeded &&
            _offline.LastOnlineFailure == "clock_skew";
        // Allowed access shows a plain confirmation after an online success and the offline
        // deadline otherwise. Refused access shows the clock message or a message chosen by the
        // decision code.
        string message = decision.IsAllowed
            ? _offline.LastOnlineSucceeded
                ? "정품 인증됨"
                : $"{(clockSkew ? $"{ClockMessage}\n" : "")}오프라인 사용 중 · {_offlineUntil?.ToLocalTime():MM-dd HH:mm}까지"
            : clockSkew
                ? ClockMessage
                : decision.Code switch
                {
                    "revoked" or "suspended" or "device_replaced" or "deactivated" =>
                        "사용 권한이 중지되었거나 다른 PC로 이전되었습니다. 고객 문의로 확인해주세요.",
                    "license_expired" =>
                        "유료 사용기간이 만료되었습니다. 결제·갱신 후 다시 인증해주세요.",
                    "offline_expired" or "offline_window_expired" or "offline_grace_expired" =>
                        "오프라인 이용 시간이 끝났습니다. 인터넷 연결 후 다시 인증해주세요.",
                    "offline_clock_rollback" or "clock_rollback" =>
                        ClockMessage,
                    "offline_state_invalid" =>
                        "보호된 인증 정보를 확인하지 못했습니다. 인터넷 연결 후 다시 인증해주세요.",
                    _ =>
                        "사용 권한을 다시 확인해야 합니다. 인터넷 연결 후 연결 다시 확인을 눌러주세요. PC 날짜·시간을 바꾼 적이 있다면 자동 시간 설정을 켜 주세요."
                };
        _status = message;
        // A failed activation is appended when the older licence still allows use and replaces the
        // message when it does not.
        if (_activationFailure != null)
        {
            _status = decision.IsAllowed
                ? $"{message}\n입력한 키는 등록하지 못했습니다(기존 라이선스는 계속 사용): {_activationFailure}"
                : _activationFailure;
        }
        if (notify && (wasAuthorized != IsAuthorized || oldMessage != _status)) Notify();
    }

    /// <summary>
    /// A null code falls through to the generic message.
    /// </summary>
    private static string FailureMessage(string? code) => code switch
    {
        "transfer_cooldown" =>
            "PC 이전은 등록 또는 마지막 이전 후 14일이 지나야 가능합니다. 고장·교체 예외는 support@vendor.example 또는 010-0000-0000으로 문의해 주세요.",
        "device_replaced" or "device_mismatch" => "다른 PC로 이전된 라이선스입니다. 이 PC에서는 사용할 수 없습니다.",
        "license_suspended" or "license_revoked" or "revoked" or "suspended" or "deactivated" =>
            "사용이 중지된 라이선스입니다. 고객 문의로 확인해 주세요.",
        "license_expired" => "유료 사용기간이 만료되었습니다. 결제·갱신 처리 후 다시 인증해 주세요.",
        "subscription_required" =>
            "이 키에는 확인된 기간제 이용권이 없습니다. 결제 내역을 고객 문의로 확인한 뒤 다시 인증해 주세요.",
        "client_update_required" =>
            "인증 방식이 변경되었습니다. 최신 Fast Thermal로 업데이트한 뒤 다시 인증해 주세요.",
        "license_not_found" or "invalid_license" or "not_activated" or "license_not_active" =>
            "라이선스 키가 올바르지 않거나 사용할 수 없는 키입니다. 구매 시 받은 키를 확인해 주세요.",
        "clock_skew" => ClockMessage,
        "rate_limited" => "인증 요청이 많습니다. 잠시 후 다시 시도해 주세요.",
        "timeout" or "network_unavailable" or "service_unavailable" =>
            "인증 서버에 연결하지 못했습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요.",
        _ => "라이선스를 확인하지 못했습니다. 인터넷 연결 후 다시 시도해 주세요."
    };

    /// <summary>
    /// Stores the device key together with the licence key as version 1, zeroing the exported bytes
    /// even if the save throws.
    /// </summary>
    private void SaveCredentials(string licenseKey)
    {
        byte[] deviceKey = _device!.ExportPkcs8();
        try { _store.Save(new StoredLicenseState(1, deviceKey, licenseKey)); }
        finally { CryptographicOperations.ZeroMemory(deviceKey); }
    }

    /// <summary>
    /// Runs each second on the dispatcher. Offline mode rereads the local decision every tick and
    /// refreshes online five minutes after the last attempt. Online mode locks an expired grant and
    /// refreshes thirty seconds after the last attempt.
    /// </summary>
    private async void OnTick(object? sender, EventArgs e)
    {
        if (_disposed) return;
        if (_offlineEnabled)
        {
            if (_offlineStarted) UpdateOfflineState();
            if (!_offlineStarted || _refreshRunning || !HasSavedLicense || !IsConfigured ||
                Stopwatch.GetElapsedTime(_lastAttempt) < TimeSpan.FromMinutes(5))
            {
                return;
            }
            _refreshRunning = true;
            // The flag is cleared in finally so one failed refresh does not stop later ones.
            try { await VerifyOnlineAsync(); }
            finally { _refreshRunning = false; }
            return;
        }
        // Lock clears _grant, so this expiry message is set once per expiry rather than on every
        // tick.
        if (_grant != null && !IsAuthorized)
        {
            var subscription = Subscription;
            // Names paid-through expiry when the subscription's paid period has passed, and plain
            // authorization expiry otherwise.
            Lock(subscription is not null && subscription.PaidThrough <= DateTimeOffset.UtcNow
                ? "유료 사용기간이 만료되었습니다. 결제·갱신 처리 후 ‘연결 다시 확인’을 눌러 주세요."
                : "인증이 만료되었습니다. 인터넷 연결 후 다시 확인해 주세요.");
        }
        if (_refreshRunning || !HasSavedLicense || !IsConfigured ||
            Stopwatch.GetElapsedTime(_lastAttempt) < TimeSpan.FromSeconds(30))
        {
            return;
        }
        _refreshRunning = true;
        try { await VerifyOnlineAsync(); }
        finally { _refreshRunning = false; }
    }

    /// <summary>
    /// Drops the online grant and publishes the new message in one step.
    /// </summary>
    private void Lock(string message)
    {
        _grant = null;
        _status = message;
        Notify();
    }

    private void Notify()
    {
        // Nothing is raised after Dispose, even from requests that finish late.
        if (!_disposed) StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stops the timer first so no new refresh starts, then clears the licence data and cancels
    /// _lifetime so pending requests unwind before the runtime, device key and clients are
    /// disposed. Repeated calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnTick;
        _grant = null;
        _licenseKey = null;
        Subscription = null;
        _lifetime.Cancel();
        _offline?.Dispose();
        _device?.Dispose();
        _client?.Dispose();
        _weatherClient?.Dispose();
    }
}
