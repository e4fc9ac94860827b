using MelleRel.Licensing.Templates;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using AlraTia.App.Services;
using AlraTia.Core.Licensing;
using AlraTia.Core.Services;
using AlraTia.Core.Weather;

namespace AlraTia.App.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private readonly AlraTia.Core.Licensing.ILicenseService _licenseService;
    private readonly AppSettingsService _settingsService;
    private readonly AppSettings _settings;
    private int _weatherInputRevision;
    private PhotoViewModel? _selectedPhoto;
    private bool _updatingAutomaticDate;
    private bool _dateManuallyEdited;
    private string _inspectorName;
    private string _region;
    private readonly WeatherRegionState _regionState;
    private WeatherRegionChoice _selectedRegion;
    private WeatherRegionGroup _selectedRegionGroup;
    private string _regionSearch = "";
    private string _weatherApiKey;
    private bool _includeCover;
    private IReadOnlyList<TemplateCatalogEntry> _templateCatalog = Array.Empty<TemplateCatalogEntry>();
    private TemplateCatalogEntry? _selectedTemplate;
    private string _templateSelectionStatus = "구매한 양식 목록을 불러와주세요.";
    private string _customerName = string.Empty;
    private string _inspectionDate = string.Empty;
    private string _ambientTemperature = string.Empty;
        private bool _isBusy;
    private bool _isClosing;
    private bool _applyingDisplaySettings;
    private bool _licenseIsActive;
    private bool _licenseAdmissionPending;
    private string _status = "FLIR 열화상 사진을 추가해주세요.";
    private string _licenseText = "라이선스 확인 중";
    private CancellationTokenSource? _operationCancellation;
    private TaskCompletionSource? _operationCompletion;
    private readonly LinkedList<PhotoViewModel> _previewHistory = [];
    private readonly System.Windows.Threading.DispatcherTimer _settingsTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private int _selectedCount;
    private string _selectionSettingsText = "현재 사진의 표시 설정";
    private double _progressValue;
    private bool _progressIndeterminate;
    private Stopwatch? _firstPreviewStopwatch;
    public IReadOnlyList<string> RetryPaths { get; private set; } = [];
    public string LastLoadSummary { get; private set; } = string.Empty;
    public bool UsesServerWeather => _licenseService is IApplicationWeatherService { UsesServerWeather: true };
    public bool IsWeatherConfigured => !UsesServerWeather || _licenseService is IApplicationWeatherService { IsWeatherConfigured: true };
    public bool RequiresWeatherApiKey => !UsesServerWeather;
    private readonly AlraTia.App.Services.ExifToolThermalLoader _loader = new();
    private readonly WeatherService _weatherService = new();
    private string _weatherAttribution = "";
    public string WeatherAttribution => _weatherAttribution;
    private void SetWeatherAttribution(string text)
    {
        _weatherAttribution = text;
        OnPropertyChanged(nameof(WeatherAttribution));
    }
    public ObservableCollection<PhotoViewModel> Photos { get; } = [];
    public IReadOnlyList<string> Palettes { get; } = ["아이언보우", "무지개", "흑백", "화이트핫"];
    public IReadOnlyList<string> ScaleModes { get; } = ["자동", "고대비", "전체범위"];
    public IReadOnlyList<string> LiningWidths { get; } = ["가늘게", "보통", "굵게"];
    public IReadOnlyList<double> Strengths { get; } = [0.2, 0.3, 0.4, 0.5, 0.6, 0.7, 1.0];
    public IReadOnlyList<string> ShadowModes { get; } = ["그림자(밝기)", "반전 오버레이"];
    public IReadOnlyList<string> Regions { get; } = WeatherService.RegionStations.Keys.ToArray();
    public IReadOnlyList<string> LastLoadErrors { get; private set; } = [];
    public MainViewModel(AlraTia.Core.Licensing.ILicenseService? licenseService = null, AppSettingsService? settingsService = null)
    {
        _licenseService = licenseService ?? new UnactivatedLicenseService();
        if (_licenseService is IApplicationLicenseService applicationLicenseService) applicationLicenseService.StateChanged += OnLicenseStateChanged;
        _settingsService = settingsService ?? new AppSettingsService();
        _settingsService.UseServerWeather = UsesServerWeather;
        _settings = _settingsService.Load();
        _inspectorName = _settings.InspectorName;
        _regionState = new WeatherRegionState(_settings.WeatherRegion, _settings.Region);
        _selectedRegion = AsosRegionCatalog.FindRegion(_regionState.Current.RegionCode);
        _selectedRegionGroup = AsosRegionCatalog.Groups.First(group => group.Code == _selectedRegion.GroupCode);
        _region = AsosRegionCatalog.LegacyNameOrDisplay(_selectedRegion);
        // With server weather no local API key is held, and any stored key is cleared from the
        // settings.
        _weatherApiKey = UsesServerWeather ? "" : _settings.WeatherApiKey;
        if (UsesServerWeather) _settings.WeatherApiKey = "";
        _includeCover = _settings.IncludeCover;
        _settingsTimer.Tick += (_, _) => FlushSettings();
        _settingsService.Warning += message => SettingsWarning?.Invoke(message);
    }

    public event Action<string>? SettingsWarning;
    public string? StartupSettingsWarning => _settingsService.WarningMessage;
    public Task OperationCompletion => _operationCompletion?.Task ?? Task.CompletedTask;
    public bool WasLoadCancelled { get; private set; }
    public bool CanRetry => IsIdle && RetryPaths.Count > 0;
    public bool CanCancel => IsBusy && _operationCancellation is { IsCancellationRequested: false };
    public double ProgressValue { get => _progressValue; private set => SetProperty(ref _progressValue, value); }
    public bool ProgressIndeterminate { get => _progressIndeterminate; private set => SetProperty(ref _progressIndeterminate, value); }

    public PhotoViewModel? SelectedPhoto
    {
        get => _selectedPhoto;
        set
        {
            if (_selectedPhoto == value) return;
            // The previous photo is deactivated before the swap but keeps its preview while it is
            // among the three most recent.
            _selectedPhoto?.SetPreviewActive(false);
            if (SetProperty(ref _selectedPhoto, value))
            {
                if (value is not null)
                {
                    RestorePhotoRegion(value);
                    _previewHistory.Remove(value);
                    _previewHistory.AddFirst(value);
                    value.SetPreviewActive(true);
                    // Only the three most recently selected photos keep previews; older ones are
                    // released to limit memory use.
                    while (_previewHistory.Count > 3)
                    {
                        _previewHistory.Last!.Value.ReleasePreview();
                        _previewHistory.RemoveLast();
                    }
                }
                // With no selection, the region falls back to the saved default rather than
                // keeping the last photo's region.
                if (value is null) { _regionState.Restore(null); DisplayCurrentRegion(); }
                OnPropertyChanged(nameof(HasSelection));
                OnPropertyChanged(nameof(SelectionSummary));
            }
        }
    }
    public bool HasSelection => SelectedPhoto is not null;
    public string SelectionSummary => $"전체 {Photos.Count}장 · 선택 {_selectedCount}장 · 현재 {SelectedPhoto?.Order.ToString() ?? "-"}번";
    public string ReportScopeText => $"보고서: 전체 {Photos.Count}장 저장";
    public string SelectionSettingsText { get => _selectionSettingsText; private set => SetProperty(ref _selectionSettingsText, value); }
    public string CustomerName { get => _customerName; set => SetProperty(ref _customerName, value); }
    public string InspectionDate
    {
        get => _inspectionDate;
        // Only edits made by the user set the manual-override flag; automatic fills go through
        // _updatingAutomaticDate.
        set { if (SetProperty(ref _inspectionDate, value) && !_updatingAutomaticDate) { _dateManuallyEdited = true; _weatherInputRevision++; } }
    }
    public bool HasManualDateOverride => _dateManuallyEdited;
    public string InspectorName
    {
        get => _inspectorName;
        set { if (SetProperty(ref _inspectorName, value)) { _settings.InspectorName = value; SaveSettings(); } }
    }
    public string AmbientTemperature { get => _ambientTemperature; set { if (SetProperty(ref _ambientTemperature, value)) { _weatherInputRevision++; SetWeatherAttribution(""); } } }
    /// <summary>
    /// A comma is accepted as the decimal separator, so "12,5" reads as 12.5; text that does not
    /// parse gives null.
    /// </summary>
    public double? AmbientTemperatureValue => double.TryParse(AmbientTemperature.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
    public string Region { get => _region; set { var choice = AsosRegionCatalog.ResolveName(value); if (choice is not null) SelectedRegion = choice; } }
    public IReadOnlyList<WeatherRegionGroup> RegionGroups => AsosRegionCatalog.Groups;
    public IReadOnlyList<WeatherRegionChoice> RegionChoices => AsosRegionCatalog.Search(_selectedRegionGroup.Code, RegionSearch);
    public WeatherRegionGroup SelectedRegionGroup
    {
        get => _selectedRegionGroup;
        set
        {
            if (value is null || !RegionGroups.Contains(value) || !SetProperty(ref _selectedRegionGroup, value)) return;
            OnPropertyChanged(nameof(RegionChoices));
            OnPropertyChanged(nameof(CanQueryRegion));
        }
    }
    public string RegionSearch
    {
        get => _regionSearch;
        set
        {
            if (!SetProperty(ref _regionSearch, value ?? "")) return;
            OnPropertyChanged(nameof(RegionChoices));
            OnPropertyChanged(nameof(CanQueryRegion));
        }
    }
    public WeatherRegionChoice SelectedRegion
    {
        get => _selectedRegion;
        set
        {
            // The region cannot change while an operation is running on a selected photo, because
            // the choice is also written into that photo.
            if (value is null || !AsosRegionCatalog.Regions.Contains(value) || value == _selectedRegion || (SelectedPhoto is not null && !IsIdle)) return;
            _regionState.Choose(value);
            SelectedPhoto?.SetWeatherRegion(value);
            _settings.WeatherRegion = _regionState.Default;
            _settings.Region = AsosRegionCatalog.LegacyNameOrDisplay(value);
            DisplayCurrentRegion(); SaveSettings();
        }
    }
    public bool CanQueryRegion => IsWeatherConfigured && RegionChoices.Contains(_selectedRegion) && (!UsesServerWeather || MelleRel.Licensing.Weather.WeatherProtocol.AllowedStations.Contains(_selectedRegion.StationId));
    public string RegionStationText
    {
        get
        {
            var station = _selectedRegion.Station;
            var text = $"현재 지역: {_selectedRegion.Name} · 관측소: {station.Name} ASOS {station.Id}";
            if (_selectedRegion.UsesReferenceStation) text += " · " + _selectedRegion.ReferenceNote;
            if (station.ClosedOn is { } closedOn) text += $" · 관측 종료 {closedOn:yyyy-MM-dd}";
            if (UsesServerWeather && !MelleRel.Licensing.Weather.WeatherProtocol.AllowedStations.Contains(station.Id)) text += " · 현재 서비스에서 이 관측소 자료 조회 불가";
            if (UsesServerWeather && !IsWeatherConfigured) text += " · 서버 연결 검증 중 · 기온 직접 입력 가능";
            if (SelectedPhoto?.HasUnsupportedWeatherRegion is true) text += " · 사진의 저장된 지역을 확인할 수 없어 기본 지역을 표시합니다. 다른 지역을 선택하면 변경됩니다.";
            return text;
        }
    }
    private void RestorePhotoRegion(PhotoViewModel photo)
    {
        _regionState.Restore(photo.WeatherRegion);
        DisplayCurrentRegion();
    }
    private void DisplayCurrentRegion()
    {
        _selectedRegion = AsosRegionCatalog.FindRegion(_regionState.Current.RegionCode);
        _selectedRegionGroup = RegionGroups.First(group => group.Code == _selectedRegion.GroupCode);
        // The fields are set directly, without the property setters, so restoring a photo's region
        // does not save settings or write the region back into the photo.
        _regionSearch = "";
        _region = AsosRegionCatalog.LegacyNameOrDisplay(_selectedRegion);
        // A region change invalidates any weather fetch in flight and clears the attribution of
        // the old value.
        _weatherInputRevision++; SetWeatherAttribution("");
        foreach (var property in new[] { nameof(SelectedRegion), nameof(SelectedRegionGroup), nameof(RegionSearch), nameof(RegionChoices), nameof(Region), nameof(RegionStationText), nameof(CanQueryRegion) }) OnPropertyChanged(property);
    }
    public string WeatherApiKey { get => _weatherApiKey; set { if (SetProperty(ref _weatherApiKey, value)) { _settings.WeatherApiKey = value; SaveSettings(); } } }
    public bool IncludeCover
    {
        get => _includeCover;
        set { if (SetProperty(ref _includeCover, value)) { _settings.IncludeCover = value; SaveSettings(); } }
    }
    public IReadOnlyList<TemplateCatalogEntry> TemplateCatalog => _templateCatalog;
    public string TemplateSelectionStatus => _templateSelectionStatus;
    public TemplateCatalogEntry? SelectedTemplate
    {
        get => _selectedTemplate;
        set
        {
            if (!IsIdle || value is null || !_templateCatalog.Contains(value)) return;
            SetSelectedTemplate(value, true);
        }
    }
    public void ApplyTemplateCatalog(IReadOnlyList<TemplateCatalogEntry> entries)
    {
        _templateCatalog = Array.AsReadOnly(entries.ToArray());
        var hadTemplate = !string.IsNullOrWhiteSpace(_settings.TemplatePackageId)
            || !string.IsNullOrWhiteSpace(_settings.TemplatePackageVersion)
            || !string.IsNullOrWhiteSpace(_settings.TemplatePackageSha256);
        // A saved template matches only when id, version and SHA-256 all agree, so a changed
        // package is not treated as the same one.
        var savedTemplate = _templateCatalog.FirstOrDefault(entry =>
            entry.PackageId == _settings.TemplatePackageId
            && entry.Version == _settings.TemplatePackageVersion
            && entry.PackageSha256 == _settings.TemplatePackageSha256);
        // The free default template is picked automatically only for a first run, with nothing
        // saved and no legacy selection detected; a saved template that has vanished is never
        // silently replaced.
        var freeTemplate = !hadTemplate && !_settings.LegacyTemplateSelectionDetected
            ? _templateCatalog.FirstOrDefault(entry => entry.PackageId == "mellerel.default")
            : null;
        // Only the automatic free pick is persisted; restoring the saved entry leaves the settings
        // as they are.
        SetSelectedTemplate(savedTemplate ?? freeTemplate, freeTemplate is not null);
        _templateSelectionStatus = _selectedTemplate is not null
            ? "본문과 갑지는 선택한 양식 한 세트로 저장합니다."
            : hadTemplate || _settings.LegacyTemplateSelectionDetected
                ? "이전에 사용한 양식을 확인할 수 없습니다. 구매한 양식을 다시 선택해주세요."
                : _templateCatalog.Count == 0
                    ? "사용 가능한 양식이 없습니다. 구매 내역을 확인한 뒤 새로고침해주세요."
                    : "구매한 양식을 선택해주세요.";
        OnPropertyChanged(nameof(TemplateCatalog));
        OnPropertyChanged(nameof(SelectedTemplate));
        OnPropertyChanged(nameof(TemplateSelectionStatus));
    }
    public void SetTemplateStatus(string message)
    {
        _templateSelectionStatus = message;
        OnPropertyChanged(nameof(TemplateSelectionStatus));
    }
    public void ClearTemplateCatalog(string message)
    {
        _templateCatalog = Array.Empty<TemplateCatalogEntry>();
        SetSelectedTemplate(null, false);
        _templateSelectionStatus = message;
        OnPropertyChanged(nameof(TemplateCatalog));
        OnPropertyChanged(nameof(TemplateSelectionStatus));
    }
    private void SetSelectedTemplate(TemplateCatalogEntry? entry, bool persist)
    {
        _selectedTemplate = entry;
        if (persist && entry is not null)
        {
            _settings.TemplatePackageId = entry.PackageId;
            _settings.TemplatePackageVersion = entry.Version;
            _settings.TemplatePackageSha256 = entry.PackageSha256;
            _settings.LegacyTemplateSelectionDetected = false;
            _templateSelectionStatus = "본문과 갑지는 선택한 양식 한 세트로 저장합니다.";
            SaveSettings();
            OnPropertyChanged(nameof(TemplateSelectionStatus));
        }
        OnPropertyChanged(nameof(SelectedTemplate));
    }
    public string LastSaveDirectory { get => Directory.Exists(_settings.LastSaveDirectory) ? _settings.LastSaveDirectory : string.Empty; set { _settings.LastSaveDirectory = value; SaveSettings(); } }
    public string Status { get => _status; set => SetProperty(ref _status, value); }
    public bool IsBusy { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) { OnPropertyChanged(nameof(IsIdle)); OnPropertyChanged(nameof(CanCancel)); OnPropertyChanged(nameof(CanRetry)); } } }
    public bool IsLicensed => _licenseService is IApplicationLicenseService application ? application.IsAuthorized : _licenseIsActive;
    public bool IsLicenseLocked => !IsLicensed;
    public bool IsIdle => !IsBusy && !_isClosing && !_licenseAdmissionPending && IsLicensed;
    public string LicenseText { get => _licenseText; private set => SetProperty(ref _licenseText, value); }

    public async Task InitializeAsync() => UpdateLicense(await _licenseService.GetCurrentAsync());

    private async void OnLicenseStateChanged(object? sender, EventArgs e) => UpdateLicense(await _licenseService.GetCurrentAsync());

    private void UpdateLicense(LicenseSnapshot snapshot)
    {
        // Without the application license service, the license counts as active only when its
        // state is Active and it has an expiry time still in the future.
        _licenseIsActive = snapshot.State == LicenseState.Active && snapshot.ValidUntil is { } validUntil && validUntil > DateTimeOffset.UtcNow;
        LicenseText = snapshot.DisplayName;
        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(IsLicenseLocked));
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged(nameof(CanRetry));
    }

    private async Task<bool> VerifyBeforeNewOperationAsync()
    {
        if (!IsIdle) return false;
        // While local license verification is awaited, IsIdle reports false, so a second command
        // cannot slip through and start its own operation during the check.
        _licenseAdmissionPending = true;
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged(nameof(CanRetry));
        try
        {
            if (_licenseService is IApplicationLicenseService application && !await application.VerifyLocalAsync()) return false;
        }
        finally
        {
            _licenseAdmissionPending = false;
            // Admission is re-checked after the await: a license state change, closing or another
            // operation may have started while local verification ran, so the answer is IsIdle at
            // that moment, not merely the verification result.
            OnPropertyChanged(nameof(IsIdle));
            OnPropertyChanged(nameof(CanRetry));
        }
        return IsIdle;
    }

    public async Task AddPhotosAsync(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0 || !await VerifyBeforeNewOperationAsync()) return;
        // Paths are compared as full paths without regard to case, so the same file picked by a
        // different relative path or casing is skipped.
        var existing = Photos.Select(p => Path.GetFullPath(p.FilePath)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var pending = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).Where(path => !existing.Contains(path)).OrderBy(path => path, NaturalFileNameComparer.Instance).ToArray();
        if (pending.Length == 0) { Status = "선택한 사진은 이미 목록에 있습니다."; return; }
        BeginOperation("ExifTool 확인 중...", indeterminate: true);
        var token = _operationCancellation!.Token;
        var stopwatch = Stopwatch.StartNew();
        // Time to the first preview is measured only when the list starts empty;
        // Photo_OnPropertyChanged logs it once and then clears it.
        if (Photos.Count == 0) _firstPreviewStopwatch = stopwatch;
        var succeeded = 0;
        var ignored = 0;
        var completed = 0;
        var failures = new List<(string Path, string Message)>();
        var retry = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var insertionStart = Photos.Count;
        var accepted = new SortedDictionary<int, PhotoViewModel>();
        WasLoadCancelled = false;
        LastLoadErrors = [];
        LastLoadSummary = string.Empty;
        RetryPaths = [];
        try
        {
            try { await _loader.CheckAvailabilityAsync(token); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppLog.Write(ex, "사진 로딩 사전 점검 실패");
                failures.AddRange(pending.Select(path => (path, ex.Message)));
                retry.UnionWith(pending);
                return;
            }
            ProgressIndeterminate = false;

            const int maximumConcurrency = 4;
            var next = 0;
            var running = new List<Task<(int Index, PhotoViewModel? Photo, Exception? Error)>>(maximumConcurrency);
            while (next < pending.Length || running.Count > 0)
            {
                // At most four loads run at once. After cancellation no new load starts, but
                // running loads are still awaited so each result is counted.
                while (!token.IsCancellationRequested && next < pending.Length && running.Count < maximumConcurrency)
                    running.Add(LoadPhotoAsync(next++));
                // Reached only when cancellation stopped new loads and nothing is running; the
                // unstarted paths are added to the retry list below.
                if (running.Count == 0) break;

                var finished = await Task.WhenAny(running);
                running.Remove(finished);
                var result = await finished;
                if (result.Photo is not null)
                {
                    accepted.Add(result.Index, result.Photo);
                    // Photos finish out of order, so each one goes in after the earlier-requested
                    // photos already accepted. For example, with 5 photos already listed and
                    // requests 0 and 2 accepted, request 1 lands at 5 + 1 = 6, between them.
                    var index = insertionStart + accepted.Keys.Count(key => key < result.Index);
                    result.Photo.PropertyChanged += Photo_OnPropertyChanged;
                    Photos.Insert(index, result.Photo);
                    RefreshOrder();
                    if (SelectedPhoto is null) SelectedPhoto = result.Photo;
                    succeeded++;
                }
                else if (result.Error is OperationCanceledException)
                    retry.Add(pending[result.Index]);
                else if (result.Error is NotThermalImageException)
                    ignored++;
                else
                {
                    AppLog.Write(result.Error!, "사진 분석 실패: " + pending[result.Index]);
                    failures.Add((pending[result.Index], result.Error!.Message));
                    retry.Add(pending[result.Index]);
                }
                completed++;
                ProgressValue = completed * 100.0 / pending.Length;
                Status = $"사진 처리 {completed}/{pending.Length}장 · 열화상 {succeeded}장 · 제외 {ignored}장 · 실패 {failures.Count}장";
            }
            // Paths never started because of cancellation still belong on the retry list.
            if (token.IsCancellationRequested)
                retry.UnionWith(pending.Skip(next));
            if (accepted.Count > 0)
            {
                var first = accepted.First().Value;
                if (string.IsNullOrWhiteSpace(CustomerName) && !string.IsNullOrWhiteSpace(first.SavedLocation)) CustomerName = first.SavedLocation;
                // 기존 목록의 측정일 사이에도 새 파일을 넣을 수 있으므로 자동으로 덮어쓰지 않습니다.
                if (insertionStart == 0 && first.CaptureDate is { } date && !_dateManuallyEdited)
                {
                    // The flag stops this automatic assignment from marking the date as edited by
                    // hand or bumping the weather revision.
                    _updatingAutomaticDate = true;
                    InspectionDate = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                    _updatingAutomaticDate = false;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Fallback for a cancellation escaping the loop: every requested path not already in
            // the list is offered for retry.
            retry.UnionWith(pending.Where(path => !Photos.Any(photo => StringComparer.OrdinalIgnoreCase.Equals(photo.FilePath, path))));
        }
        finally
        {
            WasLoadCancelled = token.IsCancellationRequested;
            LastLoadErrors = failures.Select(item => Path.GetFileName(item.Path) + ": " + item.Message).ToArray();
            // The summary groups failures by message, shows at most 8 groups, and cuts each
            // message to 400 characters, for example "• 3장: timeout" followed by one sample file
            // name.
            LastLoadSummary = string.Join(Environment.NewLine, failures.GroupBy(item => item.Message).Take(8).Select(group => $"• {group.Count()}장: {(group.Key.Length > 400 ? group.Key[..400] + "…" : group.Key)}\n  예: {Path.GetFileName(group.First().Path)}"));
            if (failures.Select(item => item.Message).Distinct().Count() > 8) LastLoadSummary += "\n그 밖의 원인은 상세 로그에서 확인할 수 있습니다.";
            // RetryPaths keeps the natural file-name order of the request rather than the order in
            // which failures happened.
            RetryPaths = pending.Where(retry.Contains).ToArray();
            Status = $"{(WasLoadCancelled ? "불러오기 중단" : "불러오기 완료")} · 열화상 {succeeded}장 · 제외 {ignored}장 · 실패 {failures.Count}장";
            if (WasLoadCancelled && RetryPaths.Count > 0) Status += $" · 재시도 {RetryPaths.Count}장";
            try
            {
                using var process = Process.GetCurrentProcess();
                AppLog.Info($"사진 로딩 · 요청={pending.Length} 성공={succeeded} 제외={ignored} 실패={failures.Count} 중단={WasLoadCancelled} 시간={stopwatch.Elapsed.TotalSeconds:0.00}s 메모리={process.WorkingSet64 / 1048576.0:0.0}MiB");
            }
            catch (Exception ex) { AppLog.Write(ex, "로딩 성능 기록 실패"); }
            finally { EndOperation(); }
        }

        async Task<(int Index, PhotoViewModel? Photo, Exception? Error)> LoadPhotoAsync(int index)
        {
            try
            {
                var photo = await Task.Run(async () =>
                {
                    var loaded = await _loader.LoadAsync(pending[index], token);
                    token.ThrowIfCancellationRequested();
                    // Cancellation is checked again after loading so no view model is built for a
                    // load that finished after cancel.
                    return new PhotoViewModel(loaded, _settings, true);
                }, token);
                return (index, photo, null);
            }
            catch (Exception ex) { return (index, null, ex); }
        }
    }

    public async Task FetchWeatherAsync()
    {
        if (!TryGetEnteredDate(out var date)) throw new InvalidOperationException("측정일자를 YYYYMMDD 형식으로 입력해주세요.");
        var selectedRegion = SelectedRegion;
        var region = selectedRegion.Name;
        if (!IsWeatherConfigured)
            throw new MelleRel.Licensing.Weather.WeatherUnavailableException("service_unavailable");
        if (!CanQueryRegion)
            throw new MelleRel.Licensing.Weather.WeatherUnavailableException("not_available");
        if (!selectedRegion.Station.MayHaveData(date))
            throw new MelleRel.Licensing.Weather.WeatherUnavailableException("station_not_active");
        // The revision is captured before the license check so that edits made during admission
        // also cancel the fetch before any request is sent.
        var revision = _weatherInputRevision;
        if (!await VerifyBeforeNewOperationAsync() || revision != _weatherInputRevision) return;
        BeginOperation("기상청 일평균 기온 조회 중...", indeterminate: true);
        var token = _operationCancellation!.Token;
        try
        {
            var query = new MelleRel.Licensing.Weather.WeatherQuery(selectedRegion.StationId, date);
            bool derived = false;
            double value;
            if (_licenseService is IApplicationWeatherService { UsesServerWeather: true } serverWeather)
            {
                var result = await serverWeather.FetchWeatherAsync(query, token);
                // A server reply is used only if it echoes the requested station and date, reports
                // an observed daily mean and has a finite value strictly between -60 and 60
                // degrees; anything else counts as an invalid response.
                if (result.Error is not null || result.Station != query.Station || result.Date != MelleRel.Licensing.Weather.WeatherProtocol.DateText(date)
                    || result.Method != "observed_daily_mean" || result.AverageC is not { } average || double.IsNaN(average) || double.IsInfinity(average)
                    || average <= -60 || average >= 60)
                    throw new MelleRel.Licensing.Weather.WeatherUnavailableException("invalid_response");
                value = average;
            }
            else
            {
                value = await _weatherService.FetchAverageAsync(date, selectedRegion.StationId, WeatherApiKey, token);
                derived = _weatherService.LastResultIsDerived;
            }
            token.ThrowIfCancellationRequested();
            // The result is dropped when the user changed the date, temperature or region while
            // the request was in flight; the revision counter catches edits that end back on the
            // same value.
            if (revision != _weatherInputRevision || SelectedRegion.Code != selectedRegion.Code || !TryGetEnteredDate(out var current) || current != date) return;
            AmbientTemperature = value.ToString("0.0", CultureInfo.InvariantCulture);
            var activeStation = selectedRegion.Station.At(date)?.Name ?? selectedRegion.Station.Name;
            SetWeatherAttribution(MelleRel.Licensing.Weather.WeatherProtocol.Attribution(query, derived).Replace($"관측소 {query.Station}", $"{activeStation} ASOS {query.Station}", StringComparison.Ordinal)
                + (selectedRegion.UsesReferenceStation ? " · " + selectedRegion.ReferenceNote : "")
                + (UsesServerWeather ? " · API 관측 스냅샷(정정 가능)" : ""));
            Status = $"{region} {date:yyyy-MM-dd} {(derived ? "최고·최저 평균(가공)" : "일평균 기온")} {value:0.0}℃";
        }
        catch (OperationCanceledException) { throw; }
        catch (MelleRel.Licensing.Weather.WeatherUnavailableException) { throw; }
        catch (Exception) { throw new MelleRel.Licensing.Weather.WeatherUnavailableException("service_unavailable"); }
        finally { EndOperation(); }
    }

    public bool TryGetEnteredDate(out DateOnly date) => DateOnly.TryParseExact(InspectionDate.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    /// <summary>
    /// Date order: a valid date typed by hand, then the photo's capture date, then any valid typed
    /// date, then today.
    /// </summary>
    public DateOnly GetReportDate(PhotoViewModel photo) => _dateManuallyEdited && TryGetEnteredDate(out var entered) ? entered : photo.CaptureDate ?? (TryGetEnteredDate(out entered) ? entered : DateOnly.FromDateTime(DateTime.Today));

    public void RemovePhotos(IEnumerable<PhotoViewModel> photos)
    {
        if (!IsIdle) return;
        foreach (var photo in photos.Distinct().ToArray())
        {
            photo.PropertyChanged -= Photo_OnPropertyChanged;
            photo.ReleasePreview();
            _previewHistory.Remove(photo);
            Photos.Remove(photo);
        }
        RefreshOrder();
        SelectedPhoto = Photos.FirstOrDefault();
        Status = $"사진을 삭제했습니다. 현재 {Photos.Count}장";
    }

    public bool ApplyTargetNames(TargetNamePastePlan<PhotoViewModel> plan, out string reason)
    {
        if (!IsIdle)
        {
            reason = "현재 작업 또는 라이선스 상태를 확인한 뒤 다시 적용해주세요.";
            return false;
        }
        if (!plan.TryApply(Photos, photo => photo.TargetName, (photo, value) => photo.TargetName = value, out reason))
            return false;
        Status = $"측정대상명 {plan.Items.Count:N0}개를 적용했습니다.";
        return true;
    }

    public void MoveSelected(int offset)
    {
        if (!IsIdle || SelectedPhoto is null) return;
        var index = Photos.IndexOf(SelectedPhoto);
        var target = Math.Clamp(index + offset, 0, Photos.Count - 1);
        if (index == target) return;
        Photos.Move(index, target);
        RefreshOrder();
    }

    public void MovePhotos(IReadOnlyList<PhotoViewModel> moving, int targetIndex)
    {
        if (!IsIdle || moving.Count == 0) return;
        var selected = moving.Distinct().ToArray();
        if (selected.Any(photo => !Photos.Contains(photo))) return;
        targetIndex = Math.Clamp(targetIndex, 0, Photos.Count);
        // Dropping onto one of the photos being moved is a no-op.
        if (targetIndex < Photos.Count && selected.Contains(Photos[targetIndex])) return;

        // Moved photos keep their current relative order whatever order the caller passed them in.
        var movingInOrder = selected.OrderBy(Photos.IndexOf).ToArray();
        // 삭제 후 같은 목록 위치에 다시 넣으면, 앞쪽 항목을 뒤로 옮길 때 실제 위치가 목표보다 한 칸 앞서게 됩니다.
        // 표시 위치(간격 후보)로 변환해 둔 값을 삭제된 항목 수만큼 보정합니다.
        targetIndex -= movingInOrder.Count(photo => Photos.IndexOf(photo) < targetIndex);
        var arranged = Photos.Where(photo => !selected.Contains(photo)).ToList();
        arranged.InsertRange(targetIndex, movingInOrder);
        // A move that leaves the order unchanged is skipped, so no collection change events fire.
        if (arranged.SequenceEqual(Photos)) return;

        foreach (var photo in movingInOrder) Photos.Remove(photo);
        targetIndex = Math.Clamp(targetIndex, 0, Photos.Count);
        foreach (var photo in movingInOrder) Photos.Insert(targetIndex++, photo);
        RefreshOrder();
    }

    public void SelectRelative(int offset)
    {
        if (Photos.Count == 0) return;
        var index = Math.Max(0, SelectedPhoto is null ? 0 : Photos.IndexOf(SelectedPhoto));
        SelectedPhoto = Photos[Math.Clamp(index + offset, 0, Photos.Count - 1)];
    }

    public void ApplyToPhotos(IEnumerable<PhotoViewModel> photos, Action<PhotoViewModel> change)
    {
        if (!IsIdle) return;
        // While a batch is applied, per-photo change events do not store defaults; they are stored
        // once at the end from the selected photo.
        _applyingDisplaySettings = true;
        try { foreach (var photo in photos.Distinct()) change(photo); }
        finally { _applyingDisplaySettings = false; }
        if (SelectedPhoto is not null) StoreDisplayDefaults(SelectedPhoto);
    }

    public async Task<bool> RunBusyAsync(string status, Func<IProgress<double>, CancellationToken, Task> action)
    {
        if (!await VerifyBeforeNewOperationAsync()) return false;
        BeginOperation(status);
        var operation = _operationCancellation!;
        var progress = new Progress<double>(value =>
        {
            // Progress reports from an earlier operation, or arriving after cancel, are ignored so
            // they cannot overwrite a newer status.
            if (_operationCancellation != operation || operation.IsCancellationRequested) return;
            ProgressValue = Math.Clamp(value * 100, 0, 100);
            Status = $"{status} {value:P0}";
        });
        try { await action(progress, operation.Token); }
        finally { EndOperation(); }
        return true;
    }

    public void BeginClosing()
    {
        _isClosing = true;
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged(nameof(CanRetry));
    }

    public void CancelCurrentOperation()
    {
        if (_operationCancellation is null || _operationCancellation.IsCancellationRequested) return;
        _operationCancellation.Cancel();
        Status = "중단 중... 완료된 작업을 정리하고 있습니다.";
        OnPropertyChanged(nameof(CanCancel));
    }

    private void BeginOperation(string status, bool indeterminate = false)
    {
        _operationCancellation = new CancellationTokenSource();
        // Continuations run asynchronously so that awaiting OperationCompletion cannot run inline
        // inside EndOperation.
        _operationCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Status = status;
        ProgressValue = 0;
        ProgressIndeterminate = indeterminate;
        IsBusy = true;
    }

    private void EndOperation()
    {
        // IsBusy is cleared before completion is signalled, so anyone awaiting OperationCompletion
        // finds the view model idle.
        _operationCancellation?.Dispose(); _operationCancellation = null; IsBusy = false; _operationCompletion?.TrySetResult();
    }

    public void UpdateSelectionSummary(IReadOnlyList<PhotoViewModel> selected)
    {
        _selectedCount = selected.Count;
        OnPropertyChanged(nameof(SelectionSummary));
        if (selected.Count < 2) { SelectionSettingsText = "현재 사진의 표시 설정"; return; }
        var mixed = new List<string>();
        MixedValue("팔레트", p => p.Palette);
        MixedValue("스케일", p => p.ScaleMode);
        MixedValue("라이닝", p => (p.LiningWidth, p.LiningStrength));
        MixedValue("섀도우", p => (p.ShadowMode, p.ShadowStrength));
        MixedValue("정렬 X", p => p.OverlayAlignmentX);
        MixedValue("정렬 Y", p => p.OverlayAlignmentY);
        MixedValue("스케일 바", p => p.PreviewScaleBar);
        SelectionSettingsText = mixed.Count == 0 ? $"선택 {selected.Count}장 · 같은 표시 설정" : $"혼합: {string.Join(", ", mixed)} · 현재 사진 값 표시 / 변경 시 선택 {selected.Count}장에 적용";
        void MixedValue<T>(string label, Func<PhotoViewModel, T> value)
        {
            if (selected.Select(value).Distinct().Skip(1).Any()) mixed.Add(label);
        }
    }

    private void Photo_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Logged once, when the first thermal preview of the selected photo appears after loading
        // into an empty list.
        if (e.PropertyName == nameof(PhotoViewModel.ThermalImage) && sender is PhotoViewModel { ThermalImage: not null } image
            && ReferenceEquals(image, SelectedPhoto) && _firstPreviewStopwatch is { } stopwatch)
        {
            AppLog.Info($"첫 열화상 미리보기 표시 · {stopwatch.Elapsed.TotalSeconds:0.00}s");
            _firstPreviewStopwatch = null;
        }
        if (_applyingDisplaySettings || sender is not PhotoViewModel photo || e.PropertyName is not (nameof(PhotoViewModel.Lining) or nameof(PhotoViewModel.Shadow)
            or nameof(PhotoViewModel.LiningStrength) or nameof(PhotoViewModel.ShadowStrength) or nameof(PhotoViewModel.LiningWidth)
            or nameof(PhotoViewModel.ShadowMode) or nameof(PhotoViewModel.PreviewScaleBar))) return;
        StoreDisplayDefaults(photo);
    }

    private void StoreDisplayDefaults(PhotoViewModel photo)
    {
        // Lining and shadow count as on exactly when their strength is above zero.
        _settings.Lining = photo.LiningStrength > 0;
        _settings.LiningStrength = photo.LiningStrength;
        _settings.LiningWidth = photo.LiningWidth;
        _settings.Shadow = photo.ShadowStrength > 0;
        _settings.ShadowStrength = photo.ShadowStrength;
        _settings.ShadowMode = photo.ShadowMode;
        _settings.PreviewScaleBar = photo.PreviewScaleBar;
        SaveSettings();
    }

    private void RefreshOrder()
    {
        for (var index = 0; index < Photos.Count; index++) Photos[index].Order = index + 1;
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(ReportScopeText));
    }

    private void SaveSettings()
    {
        // Restarting the timer debounces saves: settings are written 500 ms after the last change.
        _settingsTimer.Stop();
        _settingsTimer.Start();
    }

    /// <summary>
    /// Writes pending settings at once; it must be called before shutdown or the last changes
    /// within 500 ms are lost.
    /// </summary>
    public void FlushSettings()
    {
        _settingsTimer.Stop();
        _settingsService.Save(_settings);
    }

    public void ReleaseResources()
    {
        if (_licenseService is IApplicationLicenseService application) application.StateChanged -= OnLicenseStateChanged;
        FlushSettings();
        // Only previews are released here; the photos stay in the collection.
        foreach (var photo in Photos) photo.ReleasePreview();
    }
}
