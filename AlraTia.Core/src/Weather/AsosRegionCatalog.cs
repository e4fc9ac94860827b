/*
 * Holds the catalog of ASOS weather stations and selectable regions, loaded once from an embedded
 * JSON resource when the class is first used, plus a small object tracking a default and a current
 * region. The static constructor checks the document against fixed counts, then builds the station
 * list with a lookup by ID. It next builds the regions, one per station followed by the document's
 * additional regions, with a lookup by code. The Find, Resolve and Search methods only read these.
 * WeatherRegionState gets its starting region through ResolveDefault and accepts only regions from
 * Regions.
 */
using System.Collections.ObjectModel;
using System.Text.Json;

namespace AlraTia.Core.Weather;

public static class AsosRegionCatalog
{
    public const string Revision = "asos-regions-20261006-v1";
    public const int ProvidedStationCount = 105;
    public const int OpenEndedStationCountAtRetrieval = 97;
    public const int OperatingIntervalCount = 148;
    public const string MetadataSource = "https://data.kma.go.kr/tmeta/stn/selectStnList.do?pgmNo=123";
    public static IReadOnlyList<WeatherRegionGroup> Groups { get; } = Array.AsReadOnly<WeatherRegionGroup>(
    [
        new("seoul", "서울"), new("incheon", "인천"), new("gyeonggi", "경기도"),
        new("gangwon", "강원도"), new("chungcheong", "충청도"), new("jeolla", "전라도"),
        new("gyeongsang", "경상도"), new("jeju", "제주도")
    ]);
    /// <summary>
    /// Keys compare ordinally, so a legacy name must match exactly; ResolveName turns a value such
    /// as 108 into the region code ft-location-0108.
    /// </summary>
    public static IReadOnlyDictionary<string, int> LegacyRegions { get; } = new ReadOnlyDictionary<string, int>(
        new Dictionary<string, int>(StringComparer.Ordinal) { ["서울"] = 108, ["인천"] = 112, ["경기(수원)"] = 119,
            ["강원(춘천)"] = 101, ["강원(강릉)"] = 105, ["대전"] = 133, ["세종"] = 239,
            ["충북(청주)"] = 131, ["충남(홍성)"] = 177, ["광주"] = 156, ["전북(전주)"] = 146,
            ["전남(목포)"] = 165, ["대구"] = 143, ["경북(포항)"] = 138, ["경북(안동)"] = 136,
            ["부산"] = 159, ["울산"] = 152, ["경남(창원)"] = 155, ["제주"] = 184 });
    public static IReadOnlyList<AsosStation> Stations { get; }
    private static readonly IReadOnlyDictionary<int, AsosStation> ByStation;
    public static IReadOnlyList<WeatherRegionChoice> Regions { get; }
    private static readonly IReadOnlyDictionary<string, WeatherRegionChoice> ByRegion;

    static AsosRegionCatalog()
    {
        using Stream source = typeof(AsosRegionCatalog).Assembly.GetManifestResourceStream(
            "AlraTia.Core.Weather.asos-stations-20261006.json") ?? throw new InvalidDataException("ASOS catalog missing");
        var document = JsonSerializer.Deserialize<CatalogDocument>(source, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("ASOS catalog invalid");
        // A mismatch in schema, dataset, station count, interval total or number of stations with
        // an open-ended interval throws here, and since this is a static constructor every later
        // use of the class fails with TypeInitializationException.
        if (document.SchemaVersion != 1 || document.Dataset != "ASOS" || document.Stations.Length != ProvidedStationCount
            || document.Stations.Sum(station => station.Intervals.Length) != OperatingIntervalCount
            || document.Stations.Count(station => station.Intervals.Any(interval => interval.End is null)) != OpenEndedStationCountAtRetrieval)
        {
            throw new InvalidDataException("ASOS catalog review required");
        }
        Stations = Array.AsReadOnly(document.Stations.Select(station => new AsosStation(station.StationId,
            station.Name, station.AdministrativeArea, Array.AsReadOnly(station.Intervals))).ToArray());
        // ToDictionary throws on a repeated station ID; ByStation must exist before the region
        // check below, which looks stations up through FindStation.
        ByStation = new ReadOnlyDictionary<int, AsosStation>(Stations.ToDictionary(station => station.Id));
        // Station-derived regions never use a reference station and carry an empty note; only
        // additional regions can set those.
        Regions = Array.AsReadOnly(document.Stations.Select(station => new WeatherRegionChoice(station.RegionCode,
            station.Name, station.GroupCode, station.AdministrativeArea, station.AdministrativeCode, station.StationId,
            false, "")).Concat(document.AdditionalRegions.Select(region => new WeatherRegionChoice(region.RegionCode,
            region.Name, region.GroupCode, region.AdministrativeArea, region.AdministrativeCode, region.StationId,
            region.UsesReferenceStation, region.ReferenceNote))).ToArray());
        if (Regions.Any(region => FindStation(region.StationId) is null || !Groups.Any(group =>
            group.Code == region.GroupCode)))
        {
            throw new InvalidDataException("ASOS region mapping invalid");
        }
        // Region codes must be unique under ordinal comparison or ToDictionary throws.
        ByRegion = new ReadOnlyDictionary<string, WeatherRegionChoice>(
            Regions.ToDictionary(region => region.Code, StringComparer.Ordinal));
    }

    public static AsosStation? FindStation(int id) => ByStation.GetValueOrDefault(id);
    public static WeatherRegionChoice? FindRegion(string? code) => code is not null ? ByRegion.GetValueOrDefault(code) : null;
    /// <summary>
    /// Throws InvalidOperationException for a code not in Groups.
    /// </summary>
    public static string GroupName(string code) => Groups.First(group => group.Code == code).Name;
    /// <summary>
    /// A known saved selection wins; otherwise the legacy name is tried, and if it resolves to
    /// nothing the region for station 108 is used.
    /// </summary>
    public static WeatherRegionChoice ResolveDefault(WeatherRegionSelection? selection, string? legacyName) =>
        selection is not null && selection.IsKnown ? FindRegion(selection.RegionCode)!
            : ResolveName(legacyName) ?? FindRegion("ft-location-0108")!;
    public static WeatherRegionChoice? ResolveName(string? name)
    {
        if (name is null) return null;
        if (LegacyRegions.TryGetValue(name, out int station)) return FindRegion($"ft-location-{station:0000}");
        // Taking two is enough to tell a unique match from an ambiguous one; zero or two matches
        // both give null.
        var matches = Regions.Where(region => region.DisplayName == name || region.Name == name).Take(2).ToArray();
        return matches is [WeatherRegionChoice only] ? only : null;
    }
    public static string LegacyNameOrDisplay(WeatherRegionChoice region) =>
        LegacyRegions.FirstOrDefault(pair => pair.Value == region.StationId && !region.UsesReferenceStation).Key ?? region.DisplayName;
    public static IReadOnlyList<WeatherRegionChoice> Search(string groupCode, string? text)
    {
        // Splitting drops empty pieces, so null or blank text gives no words. With words, each
        // must occur in SearchText ignoring case and the group is ignored; without words, the
        // group alone filters. Results sort by Name ordinally, then station ID.
        string[] words = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return Array.AsReadOnly(Regions.Where(region => words.Length > 0
            ? words.All(word => region.SearchText.Contains(word, StringComparison.OrdinalIgnoreCase))
            : region.GroupCode == groupCode).OrderBy(region => region.Name, StringComparer.Ordinal)
            .ThenBy(region => region.StationId).ToArray());
    }

    /// <summary>
    /// Deserialization targets; a Stations array missing from the JSON stays empty and then fails
    /// the station count check.
    /// </summary>
    private sealed class CatalogDocument
    {
        public int SchemaVersion { get; set; }
        public string Dataset { get; set; } = "";
        public CatalogStation[] Stations { get; set; } = [];
        public CatalogRegion[] AdditionalRegions { get; set; } = [];
    }
    private sealed class CatalogStation
    {
        public int StationId { get; set; }
        public string Name { get; set; } = "";
        public string AdministrativeArea { get; set; } = "";
        public string? AdministrativeCode { get; set; }
        public string GroupCode { get; set; } = "";
        public string RegionCode { get; set; } = "";
        public AsosOperatingInterval[] Intervals { get; set; } = [];
    }
    private sealed class CatalogRegion
    {
        public string RegionCode { get; set; } = "";
        public string Name { get; set; } = "";
        public string GroupCode { get; set; } = "";
        public string AdministrativeArea { get; set; } = "";
        public string? AdministrativeCode { get; set; }
        public int StationId { get; set; }
        public bool UsesReferenceStation { get; set; }
        public string ReferenceNote { get; set; } = "";
    }
}

/// <summary>
/// Default and Current start equal; Choose moves both, while Restore moves only Current.
/// </summary>
public sealed class WeatherRegionState
{
    public WeatherRegionSelection Default { get; private set; }
    public WeatherRegionSelection Current { get; private set; }

    public WeatherRegionState(WeatherRegionSelection? savedDefault, string? legacyName) =>
        Default = Current = WeatherRegionSelection.From(AsosRegionCatalog.ResolveDefault(savedDefault, legacyName));

    /// <summary>
    /// A missing or unknown photo region falls back to Default rather than keeping the previous
    /// Current.
    /// </summary>
    public void Restore(WeatherRegionSelection? photoRegion) =>
        Current = photoRegion is not null && photoRegion.IsKnown ? photoRegion : Default;
    public void Choose(WeatherRegionChoice region)
    {
        // Rejects any region that Contains does not find in Regions.
        if (!AsosRegionCatalog.Regions.Contains(region)) throw new ArgumentException("Unknown region", nameof(region));
        Default = Current = WeatherRegionSelection.From(region);
    }
}
