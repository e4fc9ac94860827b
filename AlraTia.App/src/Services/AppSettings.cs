/*
 * Holds the mutable settings model that AppSettingsService fills from JSON and writes back through
 * its own snake_case keys. These property names are only matched during the first,
 * case-insensitive deserialization pass. After Load, the strengths lie in 0..1, and each flag is
 * true only when its strength is above zero.
 */
using System.Text.Json.Serialization;
using AlraTia.Core.Weather;

namespace AlraTia.App.Services;

public sealed class AppSettings
{
    public string Region { get; set; } = "서울";

    public string WeatherApiKey { get; set; } = string.Empty;

    public string InspectorName { get; set; } = string.Empty;

    public bool IncludeCover { get; set; } = true;

    public bool Lining { get; set; } = true;

    /// <summary>
    /// The range is 0..1 after Load. It is saved as a whole-number percent string, so 0.4 becomes
    /// "40 %".
    /// </summary>
    public double LiningStrength { get; set; } = 0.4;

    public string LiningWidth { get; set; } = "가늘게";

    public bool Shadow { get; set; }

    public double ShadowStrength { get; set; }

    public string ShadowMode { get; set; } = "그림자(밝기)";

    public string TemplatePackageId { get; set; } = string.Empty;

    public string TemplatePackageVersion { get; set; } = string.Empty;

    public string TemplatePackageSha256 { get; set; } = string.Empty;

    public string LastSaveDirectory { get; set; } = string.Empty;

    public bool PreviewScaleBar { get; set; }

    /// <summary>
    /// This is not serialized by name. Load reads it from "weather_region", and Save writes it back
    /// only when it is known.
    /// </summary>
    [JsonIgnore]
    public WeatherRegionSelection? WeatherRegion { get; set; }

    public bool LegacyTemplateSelectionDetected { get; set; }
}
