/*
 * Loads and saves the settings JSON file under roaming application data. Load first deserializes
 * into AppSettings, then re-reads each snake_case key from the raw document, mapping stored tokens
 * to display labels and normalizing the strengths. It also clones every top-level property so that
 * Save can merge current values over them, and keys this class does not know survive a round trip.
 * Save drops legacy template paths and, in server-weather mode, the API key, then replaces the
 * file through a temporary copy. If Load fails and its backup also fails, all saves are blocked
 * for this instance.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using AlraTia.Core.Weather;

namespace AlraTia.App.Services;

public sealed class AppSettingsService
{
    /// <summary>
    /// Case-insensitive matching lets PascalCase or lowercase keys bind to AppSettings properties
    /// during the first deserialization pass.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Holds the top-level properties from the last successful Load. Save uses them as its base
    /// dictionary, which is case-sensitive, so "Region" and "region" are kept as separate keys.
    /// </summary>
    private Dictionary<string, object?> _preservedSettings = new();

    /// <summary>
    /// This is set only when the unreadable file could not be copied aside. Save then returns
    /// false, so that file is never overwritten.
    /// </summary>
    private bool _unpreservedReadFailure;

    public AppSettingsService(string? settingsPath = null)
    {
        SettingsPath = settingsPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AwsPreviewBuildProfile.StorageNamespace,
            "thermal_report_config.json");
    }

    public event Action<string>? Warning;

    /// <summary>
    /// When true, Load ignores any stored api_key, and Save strips both "api_key" and
    /// "WeatherApiKey" in any casing.
    /// </summary>
    public bool UseServerWeather { get; set; }

    public string SettingsPath { get; }

    public string? WarningMessage { get; private set; }

    public AppSettings Load()
    {
        // The state is reset on each call, so a failure from an earlier Load neither blocks saves
        // nor suppresses a repeated warning.
        _unpreservedReadFailure = false;
        _preservedSettings = [];
        WarningMessage = null;
        try
        {
            // A missing file is not treated as an error: defaults are returned with no warning,
            // and nothing is preserved.
            if (!File.Exists(SettingsPath))
                return new AppSettings();

            string json = File.ReadAllText(SettingsPath);
            // A literal null yields defaults. Malformed JSON throws here and goes to the backup
            // path in the catch.
            AppSettings settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            _preservedSettings = [];
            // EnumerateObject throws when the root is not an object, which sends that case to the
            // catch. Clone is needed because the document is disposed when the method returns.
            foreach (JsonProperty property in root.EnumerateObject())
                _preservedSettings[property.Name] = property.Value.Clone();
            // Snake_case keys override the deserialized values. A missing or non-string key keeps
            // the value from the first pass.
            settings.Region = String(root, "region", settings.Region ?? "서울");
            settings.WeatherRegion = root.TryGetProperty("weather_region", out JsonElement weatherRegion)
                ? WeatherRegionSelection.Read(weatherRegion)
                : null;
            settings.WeatherApiKey = UseServerWeather
                ? string.Empty
                : String(root, "api_key", settings.WeatherApiKey ?? string.Empty);
            settings.InspectorName = String(root, "manager", settings.InspectorName ?? string.Empty);
            settings.IncludeCover = Boolean(root, "gapji", settings.IncludeCover);
            settings.Lining = Boolean(root, "lining", settings.Lining);
            settings.LiningStrength = Strength(
                root,
                "lining_strength",
                double.IsFinite(settings.LiningStrength) ? settings.LiningStrength : 0.4);
            // Maps stored English tokens to the display labels. Any other string, including a
            // label that was already Korean, passes through unchanged.
            settings.LiningWidth = String(
                root,
                "lining_width",
                settings.LiningWidth ?? "가늘게") switch
                {
                    "thin" => "가늘게",
                    "normal" => "보통",
                    "thick" => "굵게",
                    var value => value
                };
            settings.Shadow = Boolean(root, "shadow", settings.Shadow);
            settings.ShadowStrength = Strength(
                root,
                "shadow_strength",
                double.IsFinite(settings.ShadowStrength) ? settings.ShadowStrength : 0);
            settings.ShadowMode = String(
                root,
                "shadow_mode",
                settings.ShadowMode ?? "그림자(밝기)") switch
                {
                    "shade" => "그림자(밝기)",
                    "invert" => "반전 오버레이",
                    var value => value
                };
            settings.PreviewScaleBar = Boolean(
                root,
                "preview_scalebar",
                settings.PreviewScaleBar);
            settings.TemplatePackageId = String(
                root,
                "template_package_id",
                settings.TemplatePackageId ?? string.Empty);
            settings.TemplatePackageVersion = String(
                root,
                "template_package_version",
                settings.TemplatePackageVersion ?? string.Empty);
            settings.TemplatePackageSha256 = String(
                root,
                "template_package_sha256",
                settings.TemplatePackageSha256 ?? string.Empty);
            // The flag is true if the stored flag is true or if any legacy template key holds a
            // non-blank string. Save removes those keys, so the flag is what carries the detection
            // forward.
            settings.LegacyTemplateSelectionDetected = Boolean(
                root,
                "template_selection_required",
                settings.LegacyTemplateSelectionDetected)
                || root.EnumerateObject().Any(property =>
                    IsLegacyTemplatePath(property.Name)
                    && property.Value.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(property.Value.GetString()));
            settings.LastSaveDirectory = String(root, "last_save_dir", settings.LastSaveDirectory ?? string.Empty);
            // A disabled feature is forced to strength 0, and the enabled flag is then recomputed.
            // For example, lining true with strength 0 gives Lining false, and lining false with
            // 0.7 gives strength 0.
            settings.LiningStrength = settings.Lining ? Math.Clamp(settings.LiningStrength, 0, 1) : 0;
            settings.Lining = settings.LiningStrength > 0;
            settings.ShadowStrength = settings.Shadow ? Math.Clamp(settings.ShadowStrength, 0, 1) : 0;
            settings.Shadow = settings.ShadowStrength > 0;
            return settings;
        }
        catch (Exception ex)
        {
            AppLog.Write(ex, "설정 파일 읽기 실패");
            // The GUID keeps two failures within the same second from colliding. The copy with
            // overwrite false never replaces an existing backup.
            string failedPath = SettingsPath + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")
                + "-" + Guid.NewGuid().ToString("N") + ".bak";
            try
            {
                // A failed copy, for example of a locked file, leaves no preserved copy, so saving
                // is disabled for this run.
                File.Copy(SettingsPath, failedPath, false);
                NotifyWarning("설정 파일을 읽지 못해 기본값으로 시작했습니다. 이전 파일은 보존했습니다.\n" + failedPath);
            }
            catch (Exception backupException)
            {
                _unpreservedReadFailure = true;
                AppLog.Write(backupException, "읽지 못한 설정 파일 보존 실패");
                NotifyWarning("설정을 읽거나 백업하지 못해 기본값으로 시작했습니다. 기존 설정을 보호하기 위해 이번 실행에서는 설정을 저장하지 않습니다.");
            }
            return new AppSettings();
        }
    }

    public bool Save(AppSettings settings)
    {
        // The call returns without a warning, because Load already reported why saving is off.
        if (_unpreservedReadFailure)
            return false;
        string? temporaryPath = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // The temporary file sits beside the target, so the existing file is only replaced
            // once the full text has been written.
            temporaryPath = SettingsPath + ".tmp-" + Guid.NewGuid().ToString("N");
            // Current values replace preserved keys of the same name. Unknown lining widths are
            // saved as "thin", and every shadow mode other than the inverted overlay is saved as
            // "shade".
            var values = new Dictionary<string, object?>(_preservedSettings)
            {
                ["api_key"] = settings.WeatherApiKey,
                ["region"] = settings.Region,
                ["lining"] = settings.LiningStrength > 0,
                ["lining_strength"] = settings.LiningStrength.ToString("P0", CultureInfo.InvariantCulture),
                ["lining_width"] = settings.LiningWidth switch
                {
                    "보통" => "normal",
                    "굵게" => "thick",
                    _ => "thin"
                },
                ["shadow"] = settings.ShadowStrength > 0,
                ["shadow_strength"] = settings.ShadowStrength.ToString("P0", CultureInfo.InvariantCulture),
                ["shadow_mode"] = settings.ShadowMode == "반전 오버레이" ? "invert" : "shade",
                ["preview_scalebar"] = settings.PreviewScaleBar,
                ["gapji"] = settings.IncludeCover,
                ["manager"] = settings.InspectorName,
                ["template_package_id"] = settings.TemplatePackageId,
                ["template_package_version"] = settings.TemplatePackageVersion,
                ["template_package_sha256"] = settings.TemplatePackageSha256,
                ["template_selection_required"] = settings.LegacyTemplateSelectionDetected,
                ["last_save_dir"] = settings.LastSaveDirectory
            };
            WeatherRegionSelection? weatherRegion = settings.WeatherRegion;
            // When the region is unknown, any "weather_region" value preserved from Load is
            // written back unchanged.
            if (weatherRegion is not null && weatherRegion.IsKnown)
                values["weather_region"] = weatherRegion.ToJson();
            // The key list is copied with ToArray because removing entries while enumerating Keys
            // would throw.
            foreach (string key in values.Keys.Where(IsLegacyTemplatePath).ToArray())
                values.Remove(key);
            if (UseServerWeather)
            {
                foreach (string key in values.Keys
                    .Where(k => k.Equals("api_key", StringComparison.OrdinalIgnoreCase)
                        || k.Equals("WeatherApiKey", StringComparison.OrdinalIgnoreCase))
                    .ToArray())
                    values.Remove(key);
            }
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(values, JsonOptions));
            // Clearing temporaryPath after the move tells the finally block there is no leftover
            // file to delete.
            File.Move(temporaryPath, SettingsPath, true);
            temporaryPath = null;
            // Clearing the message lets the same failure warn again later, since NotifyWarning
            // skips a message identical to the current one.
            WarningMessage = null;
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Write(ex, "설정 파일 저장 실패");
            NotifyWarning("설정을 저장하지 못했습니다. 현재 화면의 값은 계속 사용할 수 있지만, 앱을 다시 열면 유지되지 않을 수 있습니다.");
            return false;
        }
        finally
        {
            if (temporaryPath is not null)
            {
                try { File.Delete(temporaryPath); }
                catch (Exception ex) { AppLog.Write(ex, "설정 임시 파일 정리 실패"); }
            }
        }
    }

    private static bool IsLegacyTemplatePath(string name) =>
        name.Equals("report_template", StringComparison.OrdinalIgnoreCase)
        || name.Equals("gapji_template", StringComparison.OrdinalIgnoreCase)
        || name.Equals("ReportTemplatePath", StringComparison.OrdinalIgnoreCase)
        || name.Equals("CoverTemplatePath", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The Warning event fires once per distinct message until Load or a successful Save clears
    /// WarningMessage.
    /// </summary>
    private void NotifyWarning(string message)
    {
        if (WarningMessage == message)
            return;
        WarningMessage = message;
        Warning?.Invoke(message);
    }

    /// <summary>
    /// Only JSON strings are accepted. Numbers, booleans and null all fall back.
    /// </summary>
    private static string String(JsonElement root, string name, string fallback) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? fallback
            : fallback;

    /// <summary>
    /// Only the literals true and false are accepted. A string such as "true" falls back.
    /// </summary>
    private static bool Boolean(JsonElement root, string name, bool fallback) =>
        root.TryGetProperty(name, out JsonElement value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : fallback;

    /// <summary>
    /// JSON numbers are clamped directly, so a stored 40 becomes 1. Strings are trimmed, stripped
    /// of a trailing '%', parsed in the invariant culture, and treated as a percent when above 1.
    /// For example, "40 %" becomes "40 ", then 40, then 0.4, while "0.25" stays 0.25. Non-finite or
    /// unparsable values use the fallback.
    /// </summary>
    private static double Strength(JsonElement root, string name, double fallback)
    {
        if (!root.TryGetProperty(name, out JsonElement value))
            return fallback;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double numeric))
            return double.IsFinite(numeric) ? Math.Clamp(numeric, 0, 1) : fallback;
        if (!double.TryParse(
                value.ToString().Trim().TrimEnd('%'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out numeric))
            return fallback;
        if (!double.IsFinite(numeric))
            return fallback;
        return Math.Clamp(numeric > 1 ? numeric / 100 : numeric, 0, 1);
    }
}
