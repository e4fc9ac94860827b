/*
 * Tests AppSettingsService against a real settings file in a temporary folder made for each test
 * instance and deleted on Dispose. One test saves settings, reads them back through a fresh
 * service, and checks that a key outside the settings model survives the save. The other feeds
 * truncated JSON and expects defaults, a .bak copy of the exact bad text, and one warning that
 * names the backup and matches WarningMessage.
 */
using System.Text.Json.Nodes;
using AlraTia.App.Services;
using AlraTia.Core.Weather;

namespace AlraTia.Tests;

public sealed class AppSettingsServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    private string SettingsPath => Path.Combine(_folder, "thermal_report_config.json");

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SavedSettingsLoadBackAndUnmodelledKeysAreKept()
    {
        // A key the settings model does not have, which the save must carry over.
        File.WriteAllText(SettingsPath, """{ "window": { "width": 1280 } }""");
        var service = new AppSettingsService(SettingsPath);
        var settings = service.Load();
        settings.InspectorName = "홍길동";
        settings.IncludeCover = false;
        settings.LiningStrength = 0.6;
        settings.LiningWidth = "굵게";
        settings.Shadow = true;
        settings.ShadowStrength = 0.3;
        settings.ShadowMode = "반전 오버레이";
        settings.PreviewScaleBar = true;
        settings.WeatherRegion = WeatherRegionSelection.From(AsosRegionCatalog.FindRegion("ft-location-0159")!);

        Assert.True(service.Save(settings));
        // A new service instance, so the values come from the file and not from the first
        // service's memory.
        var loaded = new AppSettingsService(SettingsPath).Load();

        Assert.Equal("홍길동", loaded.InspectorName);
        Assert.False(loaded.IncludeCover);
        Assert.Equal((true, 0.6, "굵게"), (loaded.Lining, loaded.LiningStrength, loaded.LiningWidth));
        Assert.Equal((true, 0.3, "반전 오버레이"), (loaded.Shadow, loaded.ShadowStrength, loaded.ShadowMode));
        Assert.True(loaded.PreviewScaleBar);
        Assert.Equal(settings.WeatherRegion, loaded.WeatherRegion);
        Assert.Equal(1280, JsonNode.Parse(File.ReadAllText(SettingsPath))!["window"]!["width"]!.GetValue<int>());
    }

    [Fact]
    public void ACorruptFileGivesDefaultsKeepsABackupAndWarns()
    {
        // The JSON is cut off inside an object, so it cannot be parsed.
        File.WriteAllText(SettingsPath, """{ "manager": "홍길동", """);
        var service = new AppSettingsService(SettingsPath);
        var warnings = new List<string>();
        service.Warning += warnings.Add;

        var settings = service.Load();

        // Default values: an empty inspector name and the cover included.
        Assert.Equal("", settings.InspectorName);
        Assert.True(settings.IncludeCover);
        var backup = Assert.Single(Directory.GetFiles(_folder, "*.bak"));
        Assert.Equal("""{ "manager": "홍길동", """, File.ReadAllText(backup));
        // The single warning must contain the backup's full path.
        Assert.Contains(backup, Assert.Single(warnings));
        Assert.Equal(warnings[0], service.WarningMessage);
    }
}
