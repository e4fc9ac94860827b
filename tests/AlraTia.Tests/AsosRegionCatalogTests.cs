/*
 * Checks the ASOS station catalog against fixed numbers of stations, intervals and regions. It
 * also checks that every legacy region name resolves to its mapped station, how the default region
 * falls back, how search filters by group or by words, that saved selections whose station no
 * longer matches their region are refused, and that closed stations show their closing date.
 */
using System.Text.Json;
using AlraTia.Core.Weather;

namespace AlraTia.Tests;

public class AsosRegionCatalogTests
{
    [Fact]
    public void CatalogLoadsWithItsPinnedCountsAndEveryLegacyRegion()
    {
        // These counts are pinned, so any change to the catalog data must update them together; 97
        // open-ended of 105 leaves 8 closed stations.
        Assert.Equal(105, AsosRegionCatalog.Stations.Count);
        Assert.Equal(148, AsosRegionCatalog.Stations.Sum(station => station.Intervals.Count));
        Assert.Equal(97, AsosRegionCatalog.Stations.Count(station => station.IsOpenEnded));
        Assert.Equal(105, AsosRegionCatalog.Regions.Count);
        // Each legacy name must resolve to exactly the station id it is mapped to, or the
        // assertion fails.
        Assert.All(AsosRegionCatalog.LegacyRegions, pair => Assert.Equal(pair.Value, AsosRegionCatalog.ResolveName(pair.Key)?.StationId));
    }

    [Fact]
    public void ResolveDefaultPrefersAKnownSelectionThenTheLegacyNameThenSeoul()
    {
        var busan = WeatherRegionSelection.From(AsosRegionCatalog.FindRegion("ft-location-0159")!);
        var unknown = new WeatherRegionSelection(1, "ft-location-9999", 9999);

        // A known selection wins even when a legacy name is also given: Busan stays 159.
        Assert.Equal(159, AsosRegionCatalog.ResolveDefault(busan, "경기(수원)").StationId);
        Assert.Equal(119, AsosRegionCatalog.ResolveDefault(unknown, "경기(수원)").StationId);
        Assert.Equal(108, AsosRegionCatalog.ResolveDefault(null, null).StationId);
    }

    [Fact]
    public void SearchListsAGroupWithoutWordsAndAllGroupsWithWords()
    {
        var jeju = AsosRegionCatalog.Search("jeju", null);
        // With words the group is ignored: the "seoul" group is named, yet Busan (159) is found,
        // and every hit's SearchText contains the word.
        var found = AsosRegionCatalog.Search("seoul", "부산");

        Assert.NotEmpty(jeju);
        Assert.All(jeju, region => Assert.Equal("jeju", region.GroupCode));
        Assert.Contains(found, region => region.StationId == 159);
        Assert.All(found, region => Assert.Contains("부산", region.SearchText));
    }

    [Fact]
    public void SelectionWhoseStationNoLongerMatchesItsRegionIsRefused()
    {
        // Region ft-location-0108 is paired with station 112 instead of 108, so Read rejects it,
        // while a fresh From then ToJson round trip is accepted.
        var stale = JsonSerializer.SerializeToElement(new WeatherRegionSelection(1, "ft-location-0108", 112));

        Assert.Null(WeatherRegionSelection.Read(stale));
        Assert.NotNull(WeatherRegionSelection.Read(WeatherRegionSelection.From(AsosRegionCatalog.FindRegion("ft-location-0108")!).ToJson()));
    }

    [Fact]
    public void ClosedStationShowsItsClosingDate() =>
        Assert.EndsWith("ASOS 116 · 종료 1990-12-31", AsosRegionCatalog.FindRegion("ft-location-0116")!.DisplayName);
}
