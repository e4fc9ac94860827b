/*
 * A WPF dialog that lets the user enter a license key, or re-check a saved one, through an online
 * license session, and closes with DialogResult true once that session reports success. The
 * session's StateChanged event and the local _busy flag both feed UpdateState, which refreshes the
 * status text, the subscription details and which buttons are enabled. When opened at startup with
 * a saved license, verification starts automatically on load. Closing the window cancels any
 * pending server call and unsubscribes from the session.
 */
using System.Windows;
using AlraTia.App.Services;

namespace AlraTia.App;

public partial class LicenseWindow : Window
{
    /// <summary>
    /// Its token goes to every activation and verification call, so closing the window cancels the
    /// request in flight.
    /// </summary>
    readonly CancellationTokenSource _windowLifetime = new();
    readonly OnlineLicenseSession _session;
    readonly bool _startup;
    /// <summary>
    /// True while a server call is pending; both call paths return early when it is set, so only
    /// one runs at a time, and UpdateState disables the inputs meanwhile.
    /// </summary>
    bool _busy;
    /// <summary>
    /// A call can finish after the window has closed, so DialogResult and the controls are only
    /// touched while this is false; setting DialogResult on a closed window would throw.
    /// </summary>
    bool _closed;

    public LicenseWindow(OnlineLicenseSession session, bool startup = false)
    {
        _session = session;
        _startup = startup;
        InitializeComponent();
        if (_session.UsesOfflinePolicy)
            ConnectionPolicyText.Text = "5분마다 연결 확인 · 연결 실패 시 마지막 인증부터 최대 24시간 · 남은 이용기간 내에서만 사용";
        _session.StateChanged += Session_OnStateChanged;
        // Unsubscribing here stops the session from keeping a reference to this window after it
        // closes.
        Closed += (_, _) =>
        {
            _closed = true;
            _windowLifetime.Cancel();
            _session.StateChanged -= Session_OnStateChanged;
        };
        Loaded += async (_, _) =>
        {
            DialogWindowLayout.FitToOwner(this);
            UpdateState();
            if (_startup && _session.HasSavedLicense)
                await VerifySavedLicenseAsync();
            else
                LicenseKeyBox.Focus();
        };
    }

    void Session_OnStateChanged(object? sender, EventArgs e)
    {
        // The session raises StateChanged from thread-pool continuations too, so the controls are
        // updated on this window's thread.
        Dispatcher.InvokeAsync(UpdateState);
    }

    void UpdateState()
    {
        if (_closed) return;
        StatusText.Text = _busy ? "인증 서버에 연결하고 있습니다…" : _session.StatusText;
        UpdateSubscriptionDetails(_session.Subscription, _session.IsAuthorized);
        LicenseKeyBox.IsEnabled = !_busy && _session.IsConfigured;
        ActivateButton.IsEnabled = !_busy && _session.IsConfigured;
        RetryButton.IsEnabled = !_busy && _session.IsConfigured && _session.HasSavedLicense;
        // At startup the label follows authorization, and Close_OnClick returns IsAuthorized as
        // the dialog result.
        DoneButton.Content = _startup
            ? (_session.IsAuthorized ? "프로그램 시작" : "종료")
            : "닫기";
    }

    internal void UpdateSubscriptionDetails(LicenseSubscriptionDetails? details, bool authorized)
    {
        var model = LicenseDetailsDisplay.Create(details, authorized);
        SubscriptionPanel.Visibility = model.Visible ? Visibility.Visible : Visibility.Collapsed;
        PlanText.Text = model.Plan;
        PaidThroughLabel.Text = model.PaidThroughLabel;
        PaidThroughText.Text = model.PaidThrough;
        RenewalText.Text = model.Renewal;
        SubscriptionNoteText.Text = model.Note;
        DevicePolicyText.Text = model.DevicePolicy;
        // With the offline policy, every visible plan except "owner_perpetual" gets this fixed
        // transfer text; otherwise the model's text is used.
        TransferPolicyText.Text = _session.UsesOfflinePolicy && model.Visible
            && details?.PlanId != "owner_perpetual"
            ? "다른 PC 등록은 최초 등록 또는 마지막 이전 후 14일이 지나면 가능합니다. 이전한 기존 PC는 다음 서버 확인 또는 남은 오프라인 이용 시간 종료 시 새 작업이 잠깁니다."
            : model.TransferPolicy;
    }

    async void Activate_OnClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (string.IsNullOrWhiteSpace(LicenseKeyBox.Password))
        {
            AppMessageDialog.ShowInformation(this, "라이선스 키 입력", "구매 시 받은 라이선스 키를 입력해 주세요.");
            LicenseKeyBox.Focus();
            return;
        }

        _busy = true;
        UpdateState();
        try
        {
            string key = LicenseKeyBox.Password;
            // The box is cleared before the await, so the key is gone from the control whether
            // activation succeeds, fails or is cancelled.
            LicenseKeyBox.Clear();
            if (await _session.ActivateKeyAsync(key, _windowLifetime.Token) && !_closed)
                DialogResult = true;
        }
        finally
        {
            // The finally block runs even when the call throws or is cancelled, so the inputs are
            // re-enabled either way.
            _busy = false;
            UpdateState();
        }
    }

    async void Retry_OnClick(object sender, RoutedEventArgs e)
    {
        await VerifySavedLicenseAsync();
    }

    async Task VerifySavedLicenseAsync()
    {
        if (_busy) return;
        _busy = true;
        UpdateState();
        try
        {
            if (await _session.VerifyOnlineAsync(_windowLifetime.Token) && !_closed)
                DialogResult = true;
        }
        finally
        {
            _busy = false;
            UpdateState();
        }
    }

    void Close_OnClick(object sender, RoutedEventArgs e)
    {
        // Closing without authorization gives false.
        DialogResult = _session.IsAuthorized;
    }
}
