/*
 * Drives the main window: it loads thermal photos into an observable list with up to four loads at
 * once, tracks the inspection date, region and ambient temperature used for weather lookups, and
 * manages the purchased template selection. AddPhotosAsync, FetchWeatherAsync and RunBusyAsync
 * first pass the license admission check in VerifyBeforeNewOperationAsync and then run between
 * BeginOperation and EndOperation, which own the single cancellation source and a completion task
 * that callers can await. IsIdle gates most commands that change state. Settings edits go into one
 * shared AppSettings instance and are written after a 500 ms debounce. A revision counter, bumped
 * by every date, region or photo-set change, lets weather fetches drop replies that arrive after
 * their inputs changed.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using AlraTia.App.Services;
using AlraTia.Core.Licensing;
using AlraTia.Core.Services;
using AlraTia.Core.Weather;
using MelleRel.Licensing.Templates;
using MelleRel.Licensing.Weather;

namespace AlraTia.App.ViewModels;

/// <summary>
/// Derived properties such as IsIdle, CanRetry, HasSelection and SelectionSummary are computed on
/// each read, so every place that changes their inputs must raise OnPropertyChanged for them by
/// hand.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    private readonly ILicenseService _licenseService;
    private readonly AppSettingsService _settingsService;
    private readonly AppSettings _settings;
    private readonly ThermalPhotoLoader _loader = new();
    private readonly WeatherService _weatherService = new();
    /// <summary>
    /// Cache of fetched daily temperatures keyed by station and date. Derived is true when the
    /// local WeatherService reports a computed value rather than an observed daily mean. Only the
    /// entry for the current station and entered date is displayed. The cache is cleared only when
    /// the last photo is removed, and a failed refetch removes its own entry.
    /// </summary>
    private readonly Dictionary<WeatherQuery, (double Celsius, bool Derived)> _weatherReadings = new();
    /// <summary>
    /// Snapshotted by FetchWeatherAsync before it awaits anything. A reply is dropped when the
    /// counter has moved on, so a slow answer for an old date or region never overwrites the field.
    /// </summary>
    private int _weatherInputRevision;
    private string _weatherAttribution = "";
    /// <summary>
    /// Server weather applies only when the license service also implements
    /// IApplicationWeatherService and reports it. Otherwise the local WeatherService is used with
    /// the key the user entered.
    /// </summary>
    public bool UsesServerWeather => _licenseService is IApplicationWeatherService { UsesServerWeather: true };
    /// <summary>
    /// Outside server mode this is always true; in server mode it follows the service's own flag.
    /// </summary>
    public bool IsWeatherConfigured => !UsesServerWeather || _licenseService is IApplicationWeatherService { IsWeatherConfigured: true };
    public bool RequiresWeatherApiKey => !UsesServerWeather;
    public string WeatherAttribution => _weatherAttribution;
    public event Action<string>? SettingsWarning;
    public string? StartupSettingsWarning => _settingsService.WarningMessage;
    /// <summary>
    /// True while AmbientTemperature shows a cached reading. Typing a value clears it, so later
    /// date or region changes stop replacing the user's number.
    /// </summary>
    private bool _automaticWeather;
    private string _customerName = string.Empty;
    private string _inspectionDate = string.Empty;
    private string _ambientTemperature = string.Empty;
    private PhotoViewModel? _selectedPhoto;
    /// <summary>
    /// Set only through the InspectionDate setter and never cleared here. RefreshOrder writes the
    /// backing field directly, so dates filled in from capture dates leave this false.
    /// </summary>
    private bool _dateManuallyEdited;
    private string _inspectorName;
    private string _region;
    /// <summary>
    /// Holds both the default region and the current region, which can be a photo's own. Choose and
    /// Restore switch it, and DisplayCurrentRegion copies Current into the _selected* fields.
    /// </summary>
    private readonly WeatherRegionState _regionState;
    private WeatherRegionChoice _selectedRegion;
    private WeatherRegionGroup _selectedRegionGroup;
    private string _regionSearch = "";
    private string _weatherApiKey;
    private bool _includeCover;
    private IReadOnlyList<TemplateCatalogEntry> _templateCatalog = Array.Empty<TemplateCatalogEntry>();
    private TemplateCatalogEntry? _selectedTemplate;
    private string _templateSelectionStatus = "구매한 양식 목록을 불러와주세요.";
    private string _status = "열화상 사진(FLIR·Fluke)을 추가해주세요.";
    private bool _isBusy;
    private bool _isClosing;
    private bool _applyingDisplaySettings;
    /// <summary>
    /// Used by IsLicensed only when the license service does not implement
    /// IApplicationLicenseService.
    /// </summary>
    private bool _licenseIsActive;
    /// <summary>
    /// True during the admission check so that IsIdle is false while the license is being verified.
    /// </summary>
    private bool _licenseAdmissionPending;
    private string _licenseText = "라이선스 확인 중";
    /// <summary>
    /// At most one exists at a time. BeginOperation creates it and EndOperation disposes it and
    /// sets it to null, so a null value means no operation is running.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    private TaskCompletionSource? _operationCompletion;
    private int _selectedCount;
    private double _progressValue;
    private bool _progressIndeterminate;
    /// <summary>
    /// Assigned only when a batch starts loading into an empty list. It is logged and cleared the
    /// first time the selected photo's ThermalImage becomes non-null.
    /// </summary>
    private Stopwatch? _firstPreviewStopwatch;
    private bool _hasUnsavedEdits;
    /// <summary>
    /// Most recently selected photos come first. Only the first three keep their previews; older
    /// entries are released in the SelectedPhoto setter.
    /// </summary>
    private readonly LinkedList<PhotoViewModel> _previewHistory = new();
    /// <summary>
    /// Debounce timer restarted by SaveSettings; its tick runs FlushSettings.
    /// </summary>
    private readonly DispatcherTimer _settingsTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(500)
    };
    private string _selectionSettingsText = "현재 사진의 표시 설정";

    public IReadOnlyList<string> RetryPaths { get; private set; } = Array.Empty<string>();
    public string LastLoadSummary { get; private set; } = string.Empty;
    public ObservableCollection<PhotoViewModel> Photos { get; } = new();
    public IReadOnlyList<string> Palettes { get; } = new[] { "아이언보우", "무지개", "흑백", "화이트핫" };
    public IReadOnlyList<string> ScaleModes { get; } = new[] { "자동", "고대비", "전체범위" };
    public IReadOnlyList<string> LiningWidths { get; } = new[] { "가늘게", "보통", "굵게" };
    public IReadOnlyList<double> Strengths { get; } = new[] { 0.2, 0.3, 0.4, 0.5, 0.6, 0.7, 1.0 };
    public IReadOnlyList<string> ShadowModes { get; } = new[] { "그림자(밝기)", "반전 오버레이" };
    public IReadOnlyList<string> Regions { get; } = WeatherService.RegionStations.Keys.ToArray();
    public IReadOnlyList<string> LastLoadErrors { get; private set; } = Array.Empty<string>();

    public MainViewModel(ILicenseService? licenseService = null, AppSettingsService? settingsService = null)
    {
        // Without a supplied service an UnactivatedLicenseService is used, and licensing then
        // rests on the snapshots passed to UpdateLicense.
        _licenseService = licenseService ?? new UnactivatedLicenseService();
        if (_licenseService is IApplicationLicenseService applicationLicenseService)
        {
            applicationLicenseService.StateChanged += OnLicenseStateChanged;
        }
        _settingsService = settingsService ?? new AppSettingsService();
        // Assigned before Load is called, so the settings service already has the weather mode
        // while loading.
        _settingsService.UseServerWeather = UsesServerWeather;
        _settings = _settingsService.Load();
        _inspectorName = _settings.InspectorName;
        _regionState = new WeatherRegionState(_settings.WeatherRegion, _settings.Region);
        _selectedRegion = AsosRegionCatalog.FindRegion(_regionState.Current.RegionCode);
        // First throws when no group matches, so every catalog region's GroupCode must appear
        // among RegionGroups.
        _selectedRegionGroup = RegionGroups.First(group => group.Code == _selectedRegion.GroupCode);
        _region = AsosRegionCatalog.LegacyNameOrDisplay(_selectedRegion);
        // In server mode the stored key is blanked in both the field and the settings object, so
        // the next save no longer contains it.
        _weatherApiKey = UsesServerWeather ? "" : _settings.WeatherApiKey;
        if (UsesServerWeather)
        {
            _settings.WeatherApiKey = "";
        }
        _includeCover = _settings.IncludeCover;
        _settingsTimer.Tick += (_, _) => FlushSettings();
        // Settings-service warnings are forwarded to SettingsWarning subscribers.
        _settingsService.Warning += message => SettingsWarning?.Invoke(message);
    }

    public PhotoViewModel? SelectedPhoto
    {
        get => _selectedPhoto;
        set
        {
            // Returning early for the same photo keeps the SetPreviewActive(false) call below from
            // turning off the preview of a photo that stays selected.
            if (_selectedPhoto == value)
            {
                return;
            }
            _selectedPhoto?.SetPreviewActive(false);
            if (SetProperty(ref _selectedPhoto, value))
            {
                if (value is not null)
                {
                    // The photo's saved region is restored first, so region and weather displays
                    // match the newly selected photo.
                    RestorePhotoRegion(value);
                    _previewHistory.Remove(value);
                    _previewHistory.AddFirst(value);
                    value.SetPreviewActive(true);
                    // Example: selecting A, B, C and then D gives the history D, C, B, A. The
                    // count is 4, so A's preview is released and A is dropped. Reselecting B later
                    // only moves it to the front.
                    while (_previewHistory.Count > 3)
                    {
                        _previewHistory.Last!.Value.ReleasePreview();
                        _previewHistory.RemoveLast();
                    }
                }
                if (value is null)
                {
                    // Restoring null returns the region state to the default region when nothing
                    // is selected.
                    _regionState.Restore(null);
                    DisplayCurrentRegion();
                }
                OnPropertyChanged(nameof(HasSelection));
                OnPropertyChanged(nameof(SelectionSummary));
            }
        }
    }
    public bool HasSelection => SelectedPhoto is not null;
    public string CustomerName { get => _customerName; set => SetProperty(ref _customerName, value); }
    public string InspectionDate
    {
        get => _inspectionDate;
        set
        {
            if (!SetProperty(ref _inspectionDate, value))
            {
                return;
            }
            // Any real change through this setter, including one from the UI, pins the date. After
            // that, RefreshOrder stops replacing it with capture dates and GetReportDate prefers
            // it.
            _dateManuallyEdited = true;
            OnPropertyChanged(nameof(HasManualDateOverride));
            // A new date has no cached reading unless it was fetched before. The display update
            // then either shows that reading or clears the field.
            _weatherInputRevision++;
            UpdateAutomaticWeatherDisplay();
        }
    }
    public bool HasManualDateOverride => _dateManuallyEdited;
    public string InspectorName
    {
        get => _inspectorName;
        set
        {
            if (SetProperty(ref _inspectorName, value))
            {
                _settings.InspectorName = value;
                SaveSettings();
            }
        }
    }

    public string AmbientTemperature
    {
        get => _ambientTemperature;
        set
        {
            if (!SetProperty(ref _ambientTemperature, value))
            {
                return;
            }
            // A typed temperature switches to manual mode and clears the attribution, since it no
            // longer describes a fetched value.
            _automaticWeather = false;
            _weatherInputRevision++;
            SetWeatherAttribution("");
        }
    }
    /// <summary>
    /// Commas are accepted as decimal separators: "12,5" becomes "12.5" and parses to 12.5. Empty
    /// or non-numeric text gives null, and text that parses to NaN or infinity is also rejected by
    /// IsFinite.
    /// </summary>
    public double? AmbientTemperatureValue =>
        double.TryParse(AmbientTemperature.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && double.IsFinite(value)
        ? value
        : null;

    /// <summary>
    /// The setter resolves a name through the catalog and silently ignores unknown names. The
    /// getter returns the legacy or display name of the selected region.
    /// </summary>
    public string Region { get => _region; set { if (AsosRegionCatalog.ResolveName(value) is { } region) SelectedRegion = region; } }
    public IReadOnlyList<WeatherRegionGroup> RegionGroups => AsosRegionCatalog.Groups;
    /// <summary>
    /// Recomputed on every read from the selected group and the search text, which is why those
    /// setters raise RegionChoices.
    /// </summary>
    public IReadOnlyList<WeatherRegionChoice> RegionChoices => AsosRegionCatalog.Search(_selectedRegionGroup.Code, RegionSearch);

    public WeatherRegionGroup SelectedRegionGroup
    {
        get => _selectedRegionGroup;
        set
        {
            // Null values and groups outside the catalog are ignored, and no notifications are
            // raised when the group is unchanged.
            if (value is null || !RegionGroups.Contains(value) || !SetProperty(ref _selectedRegionGroup, value))
            {
                return;
            }
            OnPropertyChanged(nameof(RegionChoices));
            OnPropertyChanged(nameof(CanQueryRegion));
        }
    }

    public string RegionSearch
    {
        get => _regionSearch;
        set
        {
            if (!SetProperty(ref _regionSearch, value ?? ""))
            {
                return;
            }
            OnPropertyChanged(nameof(RegionChoices));
            OnPropertyChanged(nameof(CanQueryRegion));
        }
    }

    public WeatherRegionChoice SelectedRegion
    {
        get => _selectedRegion;
        set
        {
            // A change is ignored when the value is null, not in the catalog, or already selected.
            // It is also ignored while a photo is selected and the model is not idle. With no
            // photo selected, the change is allowed even while busy.
            if (value is null || !AsosRegionCatalog.Regions.Contains(value) || value == _selectedRegion || SelectedPhoto is not null && !IsIdle)
            {
                return;
            }
            // Choose updates the region state, and the selected photo, if any, keeps the region.
            // The settings store the state's Default.
            _regionState.Choose(value);
            SelectedPhoto?.SetWeatherRegion(value);
            _settings.WeatherRegion = _regionState.Default;
            _settings.Region = AsosRegionCatalog.LegacyNameOrDisplay(value);
            DisplayCurrentRegion();
            SaveSettings();
        }
    }

    /// <summary>
    /// The selected region must be in the current filtered choices, so a search text that hides it
    /// turns querying off. In server mode its station must also be in the allowed list.
    /// </summary>
    public bool CanQueryRegion => IsWeatherConfigured && RegionChoices.Contains(_selectedRegion)
        && (!UsesServerWeather || WeatherProtocol.AllowedStations.Contains(_selectedRegion.StationId));

    public string RegionStationText
    {
        get
        {
            // The base text names the region and its observation station. Suffixes are added for
            // reference stations, closed stations, stations the server cannot query, server checks
            // still pending, and a photo whose stored region could not be resolved.
            var station = _selectedRegion.Station;
            var text = $"현재 지역: {_selectedRegion.Name} · 관측소: {station.Name} ASOS {station.Id}";
            if (_selectedRegion.UsesReferenceStation)
            {
                text += " · " + _selectedRegion.ReferenceNote;
            }
            if (station.ClosedOn is { } closedOn)
            {
                text += $" · 관측 종료 {closedOn:yyyy-MM-dd}";
            }
            if (UsesServerWeather && !WeatherProtocol.AllowedStations.Contains(station.Id))
            {
                text += " · 현재 서비스에서 이 관측소 자료 조회 불가";
            }
            if (UsesServerWeather && !IsWeatherConfigured)
            {
                text += " · 서버 연결 검증 중 · 기온 직접 입력 가능";
            }
            if (SelectedPhoto?.HasUnsupportedWeatherRegion == true)
            {
                text += " · 사진의 저장된 지역을 확인할 수 없어 기본 지역을 표시합니다. 다른 지역을 선택하면 변경됩니다.";
            }
            return text;
        }
    }

    /// <summary>
    /// Called when a photo becomes selected, so the region controls show that photo's saved region.
    /// </summary>
    private void RestorePhotoRegion(PhotoViewModel photo)
    {
        _regionState.Restore(photo.WeatherRegion);
        DisplayCurrentRegion();
    }

    /// <summary>
    /// Writes the backing fields directly instead of going through the setters, so no settings are
    /// saved and Choose is not called again. It clears the search so the region is visible in
    /// RegionChoices, bumps the weather revision, and then raises all the dependent notifications
    /// together.
    /// </summary>
    private void DisplayCurrentRegion()
    {
        _selectedRegion = AsosRegionCatalog.FindRegion(_regionState.Current.RegionCode);
        _selectedRegionGroup = RegionGroups.First(group => group.Code == _selectedRegion.GroupCode);
        _regionSearch = "";
        _region = AsosRegionCatalog.LegacyNameOrDisplay(_selectedRegion);
        _weatherInputRevision++;
        UpdateAutomaticWeatherDisplay();
        foreach (var name in new[] { nameof(SelectedRegionGroup), nameof(RegionSearch), nameof(RegionChoices), nameof(SelectedRegion), nameof(Region), nameof(RegionStationText), nameof(CanQueryRegion) })
        {
            OnPropertyChanged(name);
        }
    }
    public string WeatherApiKey
    {
        get => _weatherApiKey;
        set
        {
            if (SetProperty(ref _weatherApiKey, value))
            {
                _settings.WeatherApiKey = value;
                SaveSettings();
            }
        }
    }
    public bool IncludeCover
    {
        get => _includeCover;
        set
        {
            if (SetProperty(ref _includeCover, value))
            {
                _settings.IncludeCover = value;
                SaveSettings();
            }
        }
    }
    public IReadOnlyList<TemplateCatalogEntry> TemplateCatalog => _templateCatalog;
    public string TemplateSelectionStatus => _templateSelectionStatus;
    public TemplateCatalogEntry? SelectedTemplate
    {
        get => _selectedTemplate;
        set
        {
            if (!IsIdle || value is null || !_templateCatalog.Contains(value))
            {
                return;
            }
            SetSelectedTemplate(value, persist: true);
        }
    }
    public void ApplyTemplateCatalog(IReadOnlyList<TemplateCatalogEntry> entries)
    {
        // Copies the entries, so later changes to the caller's list do not affect the catalog.
        _templateCatalog = Array.AsReadOnly(entries.ToArray());
        var hadTemplate = !string.IsNullOrWhiteSpace(_settings.TemplatePackageId)
            || !string.IsNullOrWhiteSpace(_settings.TemplatePackageVersion)
            || !string.IsNullOrWhiteSpace(_settings.TemplatePackageSha256);
        // A saved template matches only when the package id, version and hash all agree with the
        // settings.
        var savedTemplate = _templateCatalog.FirstOrDefault(entry =>
            entry.PackageId == _settings.TemplatePackageId
            && entry.Version == _settings.TemplatePackageVersion
            && entry.PackageSha256 == _settings.TemplatePackageSha256);
        // The default package is offered only when nothing was saved and no legacy selection was
        // found. A user whose earlier choice has disappeared is asked to choose again instead of
        // being switched silently.
        var freeTemplate = !hadTemplate && !_settings.LegacyTemplateSelectionDetected
            ? _templateCatalog.FirstOrDefault(entry => entry.PackageId == "mellerel.default")
            : null;
        // persist is true only when the default package was found, so that package becomes the
        // saved choice.
        SetSelectedTemplate(savedTemplate ?? freeTemplate, freeTemplate is not null);
        // Message order: a template is selected; otherwise a previous choice could not be found;
        // otherwise the catalog is empty; otherwise the user is asked to pick. This replaces the
        // status that SetSelectedTemplate set.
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

    /// <summary>
    /// The template fields in the settings are left alone, so the saved choice can match again the
    /// next time ApplyTemplateCatalog runs.
    /// </summary>
    public void ClearTemplateCatalog(string message)
    {
        _templateCatalog = Array.Empty<TemplateCatalogEntry>();
        SetSelectedTemplate(null, persist: false);
        _templateSelectionStatus = message;
        OnPropertyChanged(nameof(TemplateCatalog));
        OnPropertyChanged(nameof(TemplateSelectionStatus));
    }

    /// <summary>
    /// Always raises SelectedTemplate. Only a persisted, non-null entry writes the id, version and
    /// hash to the settings and clears the legacy flag.
    /// </summary>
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

    public string LastSaveDirectory
    {
        // Returns empty when the stored folder no longer exists. The setter stores the value
        // without checking it.
        get => Directory.Exists(_settings.LastSaveDirectory) ? _settings.LastSaveDirectory : string.Empty;
        set
        {
            _settings.LastSaveDirectory = value;
            SaveSettings();
        }
    }
    public string Status { get => _status; set => SetProperty(ref _status, value); }
    /// <summary>
    /// Notifications for IsIdle, CanCancel and CanRetry are raised here because all three read
    /// IsBusy.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) { OnPropertyChanged(nameof(IsIdle)); OnPropertyChanged(nameof(CanCancel)); OnPropertyChanged(nameof(CanRetry)); } } }
    /// <summary>
    /// When the service implements IApplicationLicenseService, its IsAuthorized value decides and
    /// the snapshot flag is not used.
    /// </summary>
    public bool IsLicensed => _licenseService is IApplicationLicenseService app ? app.IsAuthorized : _licenseIsActive;
    public bool IsLicenseLocked => !IsLicensed;
    /// <summary>
    /// All four conditions must hold. Closing, a pending admission check, a running operation, or a
    /// missing license each block commands.
    /// </summary>
    public bool IsIdle => !IsBusy && !_isClosing && !_licenseAdmissionPending && IsLicensed;
    public string LicenseText
    {
        get => _licenseText;
        private set => SetProperty(ref _licenseText, value);
    }

    public async Task InitializeAsync()
    {
        var snapshot = await _licenseService.GetCurrentAsync();
        UpdateLicense(snapshot);
    }

    /// <summary>
    /// Raised by the application license service; re-reads the snapshot so the license text and the
    /// flags stay current.
    /// </summary>
    private async void OnLicenseStateChanged(object? sender, EventArgs e)
    {
        var snapshot = await _licenseService.GetCurrentAsync();
        UpdateLicense(snapshot);
    }

    private void UpdateLicense(LicenseSnapshot snapshot)
    {
        // Active only when the state is Active and ValidUntil is set and later than now. A
        // snapshot without ValidUntil counts as inactive.
        _licenseIsActive = snapshot.State == LicenseState.Active && snapshot.ValidUntil is { } validUntil && validUntil > DateTimeOffset.UtcNow;
        LicenseText = snapshot.DisplayName;
        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(IsLicenseLocked));
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged(nameof(CanRetry));
    }

    /// <summary>
    /// Sets the pending flag before awaiting, so IsIdle is false and a second command cannot start
    /// during the verification. IsIdle is checked again at the end because closing or license
    /// changes may have happened during the await.
    /// </summary>
    private async Task<bool> VerifyBeforeNewOperationAsync()
    {
        if (!IsIdle) return false;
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
            OnPropertyChanged(nameof(IsIdle));
            OnPropertyChanged(nameof(CanRetry));
        }
        return IsIdle;
    }

    public async Task AddPhotosAsync(IReadOnlyList<string> paths)
    {
        // Reset before the early returns, so callers never read results left from an earlier
        // batch.
        WasLoadCancelled = false;
        LastLoadErrors = Array.Empty<string>();
        LastLoadSummary = string.Empty;
        if (paths.Count == 0 || !await VerifyBeforeNewOperationAsync())
        {
            return;
        }
        // Example: when a.jpg is already listed and the request is b.jpg, B.JPG and a.jpg, the
        // case-insensitive distinct-and-exclude step leaves only b.jpg. The rest is sorted with
        // the natural file-name comparer.
        var existing = Photos.Select(photo => Path.GetFullPath(photo.FilePath)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var pending = paths.Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(path => !existing.Contains(path))
            .OrderBy(path => path, NaturalFileNameComparer.Instance)
            .ToArray();
        if (pending.Length == 0)
        {
            Status = "선택한 사진은 이미 목록에 있습니다.";
            return;
        }
        BeginOperation("사진 확인 중...", indeterminate: true);
        var token = _operationCancellation!.Token;
        var timing = Stopwatch.StartNew();
        if (Photos.Count == 0)
        {
            _firstPreviewStopwatch = timing;
        }
        var succeeded = 0;
        var ignored = 0;
        var completed = 0;
        var unreadableEdits = 0;
        var failures = new List<(string Path, string Message)>();
        var retry = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // New photos go after the existing ones. accepted is sorted by request index so loads that
        // finish out of order still land in request order.
        var insertionStart = Photos.Count;
        var accepted = new SortedDictionary<int, PhotoViewModel>();
        WasLoadCancelled = false;
        LastLoadErrors = Array.Empty<string>();
        LastLoadSummary = string.Empty;
        RetryPaths = Array.Empty<string>();
        try
        {
            // If the loader's availability check fails, every pending path is marked failed and
            // retryable. The return still runs the outer finally.
            try
            {
                await _loader.CheckAvailabilityAsync(token);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                AppLog.Write(exception, "사진 로딩 사전 점검 실패");
                failures.AddRange(pending.Select(path => (path, exception.Message)));
                retry.UnionWith(pending);
                return;
            }
            ProgressIndeterminate = false;
            var next = 0;
            // Up to four loads run at once. No new load starts after cancellation is requested,
            // but running loads are still collected.
            var running = new List<Task<(int Index, PhotoViewModel? Photo, Exception? Error)>>(4);
            while (next < pending.Length || running.Count > 0)
            {
                while (!token.IsCancellationRequested && next < pending.Length && running.Count < 4)
                {
                    var index = next++;
                    running.Add(LoadAsync(index));
                }
                if (running.Count == 0)
                {
                    break;
                }
                // WhenAny yields the finished task. Awaiting it cannot throw, because LoadAsync
                // returns its errors as values.
                var finished = await Task.WhenAny(running);
                running.Remove(finished);
                var result = await finished;
                if (result.Photo is not null)
                {
                    accepted.Add(result.Index, result.Photo);
                    // Example: with insertionStart 5 and indices 0 and 3 already placed at
                    // positions 5 and 6, index 2 counts one smaller key and goes to position 6,
                    // ahead of index 3. This holds because the list cannot be edited while the
                    // model is busy.
                    var position = insertionStart + accepted.Keys.Count(key => key < result.Index);
                    result.Photo.PropertyChanged += Photo_OnPropertyChanged;
                    Photos.Insert(position, result.Photo);
                    RefreshOrder();
                    // The first photo to arrive is selected only when nothing is selected yet.
                    SelectedPhoto ??= result.Photo;
                    succeeded++;
                    unreadableEdits += result.Photo.HasUnreadableEditMetadata ? 1 : 0;
                }
                else if (result.Error is OperationCanceledException)
                {
                    retry.Add(pending[result.Index]);
                }
                else if (result.Error is NotThermalImageException)
                {
                    ignored++;
                }
                else
                {
                    var error = result.Error!;
                    AppLog.Write(error, "사진 분석 실패: " + pending[result.Index]);
                    failures.Add((pending[result.Index], error.Message));
                    retry.Add(pending[result.Index]);
                }
                completed++;
                // Example: 3 of 12 finished sets the progress to 25.
                ProgressValue = completed * 100.0 / pending.Length;
                Status = $"사진 처리 {completed}/{pending.Length}장 · 열화상 {succeeded}장 불러옴 · {ignored}장 제외(일반 사진) · 실패 {failures.Count}장"
                    + (unreadableEdits == 0 ? "" : $" · 편집 정보를 읽지 못한 사진 {unreadableEdits}장(편집 전 상태로 불러옴)");
            }
            if (token.IsCancellationRequested)
            {
                // Paths that never started because of cancellation are added to the retry set.
                retry.UnionWith(pending.Skip(next));
            }
            if (accepted.Count > 0)
            {
                // The customer name is filled only when it is empty, using the saved location of
                // the photo with the lowest request index.
                var first = accepted.First().Value;
                if (string.IsNullOrWhiteSpace(CustomerName) && !string.IsNullOrWhiteSpace(first.SavedLocation))
                {
                    CustomerName = first.SavedLocation;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when the availability check is cancelled. Every pending path that is not
            // already in Photos becomes retryable.
            retry.UnionWith(pending.Where(path => !Photos.Any(photo => StringComparer.OrdinalIgnoreCase.Equals(photo.FilePath, path))));
        }
        finally
        {
            WasLoadCancelled = token.IsCancellationRequested;
            LastLoadErrors = failures.Select(item => Path.GetFileName(item.Path) + ": " + item.Message).ToArray();
            // Failures are grouped by message, with at most 8 groups shown and each message cut at
            // 400 characters. A note is added when there are more distinct causes.
            LastLoadSummary = string.Join(Environment.NewLine,
                failures.GroupBy(item => item.Message).Take(8).Select(group =>
                    $"• {group.Count()}장: {(group.Key.Length > 400 ? group.Key[..400] + "…" : group.Key)}\n  예: {Path.GetFileName(group.First().Path)}"));
            if (failures.Select(item => item.Message).Distinct().Count() > 8)
            {
                LastLoadSummary += "\n그 밖의 원인은 상세 로그에서 확인할 수 있습니다.";
            }
            // Filtering pending instead of enumerating the set keeps the retry list in request
            // order.
            RetryPaths = pending.Where(retry.Contains).ToArray();
            Status = $"{(WasLoadCancelled ? "불러오기 중단" : "불러오기 완료")} · 열화상 {succeeded}장 불러옴 · {ignored}장 제외(일반 사진) · 실패 {failures.Count}장"
                + (unreadableEdits == 0 ? "" : $" · 편집 정보를 읽지 못한 사진 {unreadableEdits}장(편집 전 상태로 불러옴)");
            if (WasLoadCancelled && RetryPaths.Count > 0)
            {
                Status += $" · 재시도 {RetryPaths.Count}장";
            }
            // Logging is wrapped so a failure there cannot skip EndOperation. Working set is shown
            // in MiB by dividing bytes by 1048576.
            try
            {
                using var process = Process.GetCurrentProcess();
                AppLog.Info($"사진 로딩 · 요청={pending.Length} 성공={succeeded} 제외={ignored} 실패={failures.Count} 중단={WasLoadCancelled} 시간={timing.Elapsed.TotalSeconds:0.00}s 메모리={process.WorkingSet64 / 1048576.0:0.0}MiB");
            }
            catch (Exception error)
            {
                AppLog.Write(error, "로딩 성능 기록 실패");
            }
            finally
            {
                EndOperation();
            }
        }

        // Catches every exception and returns it with its index, so the scheduling loop can sort
        // it. Task.Run moves loading and PhotoViewModel construction off the calling thread. If
        // the token is already cancelled, the cancellation comes back as the error and the path
        // becomes retryable.
        async Task<(int Index, PhotoViewModel? Photo, Exception? Error)> LoadAsync(int index)
        {
            try
            {
                var photo = await Task.Run(async () =>
                {
                    var loaded = await _loader.LoadAsync(pending[index], token);
                    token.ThrowIfCancellationRequested();
                    return new PhotoViewModel(loaded, _settings, true);
                }, token);
                return (index, photo, null);
            }
            catch (Exception error)
            {
                return (index, null, error);
            }
        }
    }

    public async Task FetchWeatherAsync()
    {
        // Input problems are reported before the admission check, as exceptions the caller must
        // handle: InvalidOperationException for a bad date and WeatherUnavailableException codes
        // for the rest.
        if (!TryGetEnteredDate(out var date))
        {
            throw new InvalidOperationException("측정일자를 YYYYMMDD 형식으로 입력해주세요.");
        }
        var currentRegion = SelectedRegion;
        var region = currentRegion.Name;
        if (!IsWeatherConfigured)
        {
            throw new WeatherUnavailableException("service_unavailable");
        }
        if (!CanQueryRegion)
        {
            throw new WeatherUnavailableException("not_available");
        }
        if (!currentRegion.Station.MayHaveData(date))
        {
            throw new WeatherUnavailableException("station_not_active");
        }
        // Snapshotted before the license check. If the date or region changes during that await,
        // the fetch is abandoned without a message.
        var revision = _weatherInputRevision;
        if (!await VerifyBeforeNewOperationAsync() || revision != _weatherInputRevision)
        {
            return;
        }
        BeginOperation("기상청 일평균 기온 조회 중...", indeterminate: true);
        var token = _operationCancellation!.Token;
        var query = new WeatherQuery(currentRegion.StationId, date);
        try
        {
            var derived = false;
            double celsius;
            if (_licenseService is IApplicationWeatherService { UsesServerWeather: true } weather)
            {
                var response = await weather.FetchWeatherAsync(query, token);
                // A server reply is accepted only when it has no error, echoes the station and
                // date, uses the observed daily mean method, and gives a finite value strictly
                // between -60 and 60. For example, 60.0 is rejected and -59.9 is accepted.
                if (response.Error is not null || response.Station != query.Station
                    || response.Date != WeatherProtocol.DateText(date)
                    || response.Method != "observed_daily_mean"
                    || response.AverageC is not { } received
                    || !double.IsFinite(received) || received is <= -60 or >= 60)
                {
                    throw new WeatherUnavailableException("invalid_response");
                }
                celsius = received;
            }
            else
            {
                celsius = await _weatherService.FetchAverageAsync(date, currentRegion.StationId, WeatherApiKey, token);
                derived = _weatherService.LastResultIsDerived;
            }
            token.ThrowIfCancellationRequested();
            // Even a successful reply is dropped when the revision, region or entered date changed
            // during the request. In that case the status is not touched either.
            if (revision != _weatherInputRevision || SelectedRegion.Code != currentRegion.Code || !TryGetEnteredDate(out var latestDate) || latestDate != date)
            {
                return;
            }
            // The cache keeps the value produced by ThermalEvaluator.Displayed, and the display
            // update then shows that value.
            _weatherReadings[query] = (ThermalEvaluator.Displayed(celsius), derived);
            _automaticWeather = true;
            UpdateAutomaticWeatherDisplay();
            var sourceName = derived ? "최고·최저 평균(가공)" : "일평균 기온";
            Status = $"{region} {date:yyyy-MM-dd} {sourceName} {celsius:0.0}℃";
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // A cached reading for this query is removed only while the inputs are unchanged. The
            // display update then clears the field instead of showing a value the latest fetch
            // could not confirm.
            if (revision == _weatherInputRevision && _weatherReadings.Remove(query))
            {
                UpdateAutomaticWeatherDisplay();
            }
            if (exception is WeatherUnavailableException)
            {
                throw;
            }
            // Any other failure is reported as service_unavailable, so callers mainly handle
            // WeatherUnavailableException plus cancellation.
            throw new WeatherUnavailableException("service_unavailable");
        }
        finally
        {
            EndOperation();
        }
    }

    /// <summary>
    /// Does nothing in manual mode. It writes the backing field through SetProperty with the
    /// property name, so the AmbientTemperature setter, which would switch to manual mode, is
    /// bypassed.
    /// </summary>
    private void UpdateAutomaticWeatherDisplay()
    {
        if (!_automaticWeather)
        {
            return;
        }
        var region = SelectedRegion;
        if (!TryGetEnteredDate(out var date) || !_weatherReadings.TryGetValue(new WeatherQuery(region.StationId, date), out var reading))
        {
            SetProperty(ref _ambientTemperature, "", nameof(AmbientTemperature));
            SetWeatherAttribution("");
            return;
        }
        var query = new WeatherQuery(region.StationId, date);
        // Formatted with one decimal in invariant culture; for example, 12 becomes "12.0".
        SetProperty(ref _ambientTemperature, reading.Celsius.ToString("0.0", CultureInfo.InvariantCulture), nameof(AmbientTemperature));
        // Uses the station name valid on the date when At returns one, and the station's current
        // name otherwise. The plain station label in the protocol attribution is then replaced by
        // that name with its ASOS id.
        var observationStation = region.Station.At(date)?.Name ?? region.Station.Name;
        SetWeatherAttribution(
            WeatherProtocol.Attribution(query, reading.Derived).Replace(
                $"관측소 {query.Station}",
                $"{observationStation} ASOS {query.Station}",
                StringComparison.Ordinal)
            + (region.UsesReferenceStation ? " · " + region.ReferenceNote : "")
            + (UsesServerWeather ? " · API 관측 스냅샷(정정 가능)" : ""));
    }

    private void SetWeatherAttribution(string text)
    {
        _weatherAttribution = text;
        OnPropertyChanged(nameof(WeatherAttribution));
    }

    /// <summary>
    /// Returns null in manual mode. Otherwise the lookups are done now, so later cache changes do
    /// not affect the report. Each photo uses its own region's station and its report date, and a
    /// missing reading gives null.
    /// </summary>
    internal Func<PhotoViewModel, double?>? CaptureAutomaticReportTemperatures(IReadOnlyDictionary<PhotoViewModel, DateOnly> reportDates)
    {
        if (!_automaticWeather)
        {
            return null;
        }
        var temperatures = reportDates.ToDictionary(entry => entry.Key, entry =>
            _weatherReadings.TryGetValue(new WeatherQuery(entry.Key.WeatherRegion.StationId, entry.Value), out var reading)
                ? (double?)reading.Celsius
                : null);
        return photo => temperatures[photo];
    }

    /// <summary>
    /// Only an exact eight-digit year, month and day value after trimming parses; separators or
    /// extra characters fail.
    /// </summary>
    public bool TryGetEnteredDate(out DateOnly date) => DateOnly.TryParseExact(
        InspectionDate.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Order: a manually edited, valid entered date; then the photo's capture date; then any valid
    /// entered date; then today. A manual date that no longer parses falls back to the capture
    /// date.
    /// </summary>
    public DateOnly GetReportDate(PhotoViewModel photo)
    {
        if (_dateManuallyEdited && TryGetEnteredDate(out var entered))
        {
            return entered;
        }
        return photo.CaptureDate ?? (TryGetEnteredDate(out var fallback) ? fallback : DateOnly.FromDateTime(DateTime.Today));
    }

    public void RemovePhotos(IEnumerable<PhotoViewModel> photos)
    {
        if (!IsIdle)
        {
            return;
        }
        // Each photo is unsubscribed, releases its preview and leaves the history, so removed
        // photos keep no preview and no longer mark edits.
        foreach (var photo in photos.Distinct().ToArray())
        {
            photo.PropertyChanged -= Photo_OnPropertyChanged;
            photo.ReleasePreview();
            _previewHistory.Remove(photo);
            Photos.Remove(photo);
        }
        // The display update runs while automatic mode is still on, so the temperature field and
        // attribution are cleared before manual mode is restored.
        if (Photos.Count == 0)
        {
            _weatherReadings.Clear();
            _weatherInputRevision++;
            UpdateAutomaticWeatherDisplay();
            _automaticWeather = false;
        }
        // Renumbers the list and, unless the date is pinned, takes the date from the new first
        // photo.
        RefreshOrder();
        SelectedPhoto = Photos.FirstOrDefault();
        _hasUnsavedEdits = true;
        Status = $"사진을 삭제했습니다. 현재 {Photos.Count}장";
    }

    public bool ApplyTargetNames(TargetNamePastePlan<PhotoViewModel> plan, out string reason)
    {
        if (!IsIdle)
        {
            reason = "현재 작업 또는 라이선스 상태를 확인한 뒤 다시 적용해주세요.";
            return false;
        }
        // Names are read and written through the delegates, and on failure the reason comes from
        // the plan.
        if (!plan.TryApply(Photos, photo => photo.TargetName, (photo, name) => photo.TargetName = name, out reason))
        {
            return false;
        }
        Status = $"측정대상명 {plan.Items.Count:N0}개를 적용했습니다.";
        return true;
    }

    public void MoveSelected(int offset)
    {
        if (!IsIdle || SelectedPhoto is null)
        {
            return;
        }
        var index = Photos.IndexOf(SelectedPhoto);
        // Example: the first photo moved by -1 clamps to 0, equals its index, and nothing changes.
        var target = Math.Clamp(index + offset, 0, Photos.Count - 1);
        if (index == target)
        {
            return;
        }
        Photos.Move(index, target);
        _hasUnsavedEdits = true;
        RefreshOrder();
    }

    /// <summary>
    /// targetIndex is an insertion slot in the current list. Example: with A, B, C, D, E, moving D
    /// and B to slot 4 orders them B, D; both are before 4, so the slot becomes 2, and inserting
    /// into A, C, E gives A, C, B, D, E.
    /// </summary>
    public void MovePhotos(IReadOnlyList<PhotoViewModel> moving, int targetIndex)
    {
        if (!IsIdle || moving.Count == 0)
        {
            return;
        }
        var selected = moving.Distinct().ToArray();
        if (selected.Any(photo => !Photos.Contains(photo)))
        {
            return;
        }
        targetIndex = Math.Clamp(targetIndex, 0, Photos.Count);
        // Dropping onto a slot held by one of the moving photos is treated as no move.
        if (targetIndex < Photos.Count && selected.Contains(Photos[targetIndex]))
        {
            return;
        }
        var ordered = selected.OrderBy(Photos.IndexOf).ToArray();
        targetIndex -= ordered.Count(photo => Photos.IndexOf(photo) < targetIndex);
        var remaining = Photos.Where(photo => !selected.Contains(photo)).ToList();
        remaining.InsertRange(targetIndex, ordered);
        // Stops when the computed order matches the current list, so no edits are marked and no
        // renumbering happens.
        if (remaining.SequenceEqual(Photos))
        {
            return;
        }
        foreach (var photo in ordered) Photos.Remove(photo);
        targetIndex = Math.Clamp(targetIndex, 0, Photos.Count);
        foreach (var photo in ordered) Photos.Insert(targetIndex++, photo);
        _hasUnsavedEdits = true;
        RefreshOrder();
    }

    public void SelectRelative(int offset)
    {
        if (Photos.Count == 0)
        {
            return;
        }
        // Math.Max turns an IndexOf result of -1 into 0.
        var current = Math.Max(0, SelectedPhoto is null ? 0 : Photos.IndexOf(SelectedPhoto));
        SelectedPhoto = Photos[Math.Clamp(current + offset, 0, Photos.Count - 1)];
    }

    public void ApplyToPhotos(IEnumerable<PhotoViewModel> photos, Action<PhotoViewModel> change)
    {
        if (!IsIdle)
        {
            return;
        }
        // While set, Photo_OnPropertyChanged skips storing defaults for each change. After the
        // batch the selected photo's values are stored once.
        _applyingDisplaySettings = true;
        try
        {
            foreach (var photo in photos.Distinct())
            {
                change(photo);
            }
        }
        finally
        {
            _applyingDisplaySettings = false;
        }
        if (SelectedPhoto is not null)
        {
            StoreDisplayDefaults(SelectedPhoto);
        }
    }

    /// <summary>
    /// Returns false when admission is refused and true once the action completes. Exceptions from
    /// the action propagate after EndOperation has run.
    /// </summary>
    public async Task<bool> RunBusyAsync(string status, Func<IProgress<double>, CancellationToken, Task> action)
    {
        if (!await VerifyBeforeNewOperationAsync()) return false;
        BeginOperation(status);
        var cancellation = _operationCancellation!;
        var progress = new Progress<double>(value =>
        {
            // Reports that arrive after this operation ended or was cancelled are ignored. A value
            // of 0.42 shows as 42 progress and a percent in the status text.
            if (_operationCancellation != cancellation || cancellation.IsCancellationRequested) return;
            ProgressValue = Math.Clamp(value * 100, 0, 100);
            Status = $"{status} {value:P0}";
        });
        try { await action(progress, cancellation.Token); }
        finally { EndOperation(); }
        return true;
    }

    /// <summary>
    /// Never reset in this class, so after this call IsIdle stays false and new operations are
    /// refused.
    /// </summary>
    public void BeginClosing()
    {
        _isClosing = true;
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged(nameof(CanRetry));
    }

    public bool CanCancel => IsBusy && _operationCancellation is { IsCancellationRequested: false };
    public bool CanRetry => IsIdle && RetryPaths.Count > 0;
    public double ProgressValue
    {
        get => _progressValue;
        private set => SetProperty(ref _progressValue, value);
    }
    public bool ProgressIndeterminate
    {
        get => _progressIndeterminate;
        private set => SetProperty(ref _progressIndeterminate, value);
    }
    public bool WasLoadCancelled { get; private set; }

    /// <summary>
    /// Gives an already completed task before any operation has run. After an operation ends, it
    /// gives that operation's completed task.
    /// </summary>
    public Task OperationCompletion => _operationCompletion?.Task ?? Task.CompletedTask;

    public void CancelCurrentOperation()
    {
        // Only the first call per operation cancels; later calls do nothing until a new operation
        // begins.
        if (_operationCancellation is not { IsCancellationRequested: false })
        {
            return;
        }
        _operationCancellation.Cancel();
        Status = "중단 중... 완료된 작업을 정리하고 있습니다.";
        OnPropertyChanged(nameof(CanCancel));
    }

    /// <summary>
    /// Callers reach this only after the admission check has passed, so no other operation's source
    /// is still in use. Continuations run asynchronously, so code awaiting OperationCompletion does
    /// not run inside EndOperation.
    /// </summary>
    private void BeginOperation(string status, bool indeterminate = false)
    {
        _operationCancellation = new CancellationTokenSource();
        _operationCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Status = status;
        ProgressValue = 0;
        ProgressIndeterminate = indeterminate;
        IsBusy = true;
    }

    /// <summary>
    /// The completion task is set last, after IsBusy is false, so awaiters see the model idle.
    /// </summary>
    private void EndOperation()
    {
        _operationCancellation?.Dispose();
        _operationCancellation = null;
        IsBusy = false;
        _operationCompletion?.TrySetResult();
    }

    public int SelectedCount
    {
        get => _selectedCount;
        private set => SetProperty(ref _selectedCount, value);
    }
    public string SelectionSummary => $"전체 {Photos.Count}장 · 선택 {SelectedCount}장 · 현재 {SelectedPhoto?.Order.ToString() ?? "-"}번";
    public string ReportScopeText => $"보고서: 전체 {Photos.Count}장 저장";
    public string SelectionSettingsText
    {
        get => _selectionSettingsText;
        private set => SetProperty(ref _selectionSettingsText, value);
    }

    public void UpdateSelectionSummary(IReadOnlyList<PhotoViewModel> selected)
    {
        // Only the backing field is written, and SelectionSummary is the notification raised. With
        // fewer than two photos the text names the current photo.
        _selectedCount = selected.Count;
        OnPropertyChanged(nameof(SelectionSummary));
        if (selected.Count < 2)
        {
            SelectionSettingsText = "현재 사진의 표시 설정";
            return;
        }
        var mixed = new List<string>();
        Add("팔레트", p => p.Palette);
        Add("스케일", p => p.ScaleMode);
        Add("윤곽선", p => (p.LiningWidth, p.LiningStrength));
        Add("음영", p => (p.ShadowMode, p.ShadowStrength));
        Add("정렬 X", p => p.OverlayAlignmentX);
        Add("정렬 Y", p => p.OverlayAlignmentY);
        Add("스케일 바", p => p.PreviewScaleBar);
        SelectionSettingsText = mixed.Count == 0
            ? $"선택 {selected.Count}장 · 같은 표시 설정"
            : $"혼합: {string.Join(", ", mixed)} · 현재 사진 값 표시 / 변경 시 선택 {selected.Count}장에 적용";

        void Add<T>(string label, Func<PhotoViewModel, T> value)
        {
            // True when at least two distinct values exist. Tuples compare by components, so width
            // and strength count as one setting.
            if (selected.Select(value).Distinct().Skip(1).Any())
            {
                mixed.Add(label);
            }
        }
    }

    /// <summary>
    /// An empty list never reports unsaved edits, even when the flag is still set.
    /// </summary>
    public bool HasUnsavedEdits => _hasUnsavedEdits && Photos.Count > 0;

    public void MarkEditsSaved(bool wasCancelled = false, int failedImages = 0, int unprocessedImages = 0)
    {
        // The flag is cleared only by a complete save: not cancelled, no failed images and no
        // unprocessed images.
        if (!wasCancelled && failedImages == 0 && unprocessedImages == 0)
        {
            _hasUnsavedEdits = false;
        }
    }

    /// <summary>
    /// Property names whose change marks the list as having unsaved edits.
    /// </summary>
    private static readonly HashSet<string> EditProperties = new(StringComparer.Ordinal)
    {
        nameof(PhotoViewModel.TargetName),
        nameof(PhotoViewModel.ResultText),
        nameof(PhotoViewModel.GradeSelection),
        nameof(PhotoViewModel.MarksRevision),
        nameof(PhotoViewModel.Rotation),
        nameof(PhotoViewModel.Palette),
        nameof(PhotoViewModel.ScaleMode),
        nameof(PhotoViewModel.Lining),
        nameof(PhotoViewModel.LiningStrength),
        nameof(PhotoViewModel.LiningWidth),
        nameof(PhotoViewModel.Shadow),
        nameof(PhotoViewModel.ShadowStrength),
        nameof(PhotoViewModel.ShadowMode),
        nameof(PhotoViewModel.OverlayAlignmentX),
        nameof(PhotoViewModel.OverlayAlignmentY),
        nameof(PhotoViewModel.PreviewScaleBar),
        nameof(PhotoViewModel.WeatherRegion)
    };

    private void Photo_OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not null && EditProperties.Contains(e.PropertyName))
        {
            _hasUnsavedEdits = true;
        }
        if (e.PropertyName == nameof(PhotoViewModel.ThermalImage)
            && sender is PhotoViewModel photo && photo.ThermalImage is not null
            && ReferenceEquals(photo, SelectedPhoto)
            && _firstPreviewStopwatch is { } timing)
        {
            AppLog.Info($"첫 열화상 미리보기 표시 · {timing.Elapsed.TotalSeconds:0.00}s");
            _firstPreviewStopwatch = null;
        }
        // Only lining, shadow and scale-bar changes become defaults for new photos. Palette, scale
        // mode and alignment changes do not.
        if (!_applyingDisplaySettings && sender is PhotoViewModel changed && e.PropertyName is
            nameof(PhotoViewModel.Lining) or nameof(PhotoViewModel.Shadow) or nameof(PhotoViewModel.LiningStrength) or
            nameof(PhotoViewModel.ShadowStrength) or nameof(PhotoViewModel.LiningWidth) or nameof(PhotoViewModel.ShadowMode) or nameof(PhotoViewModel.PreviewScaleBar))
        {
            StoreDisplayDefaults(changed);
        }
    }

    private void StoreDisplayDefaults(PhotoViewModel photo)
    {
        // The Lining and Shadow flags are derived from strength greater than 0, not from the
        // photo's own flags.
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
        for (var i = 0; i < Photos.Count; i++)
        {
            // Order numbers start at 1.
            Photos[i].Order = i + 1;
        }
        // Unless the date is pinned, it follows the first photo's capture date, or becomes empty
        // when the list is empty or the capture date is missing. Writing the backing field leaves
        // the date unpinned.
        if (!_dateManuallyEdited && SetProperty(ref _inspectionDate, Photos.FirstOrDefault()?.CaptureDate?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? "", nameof(InspectionDate)))
        {
            _weatherInputRevision++;
            UpdateAutomaticWeatherDisplay();
        }
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(ReportScopeText));
    }

    private void SaveSettings()
    {
        // Restarting the timer debounces saves. Three changes within 500 ms lead to a single write
        // 500 ms after the last one.
        _settingsTimer.Stop();
        _settingsTimer.Start();
    }

    /// <summary>
    /// Writes immediately and stops any pending tick, so the same state is not written twice.
    /// </summary>
    public void FlushSettings()
    {
        _settingsTimer.Stop();
        _settingsService.Save(_settings);
    }

    /// <summary>
    /// Unsubscribes from license changes, writes pending settings and releases every preview. The
    /// photo list itself is left as it is.
    /// </summary>
    public void ReleaseResources()
    {
        if (_licenseService is IApplicationLicenseService applicationLicenseService)
        {
            applicationLicenseService.StateChanged -= OnLicenseStateChanged;
        }
        FlushSettings();
        foreach (var photo in Photos)
        {
            photo.ReleasePreview();
        }
    }
}
