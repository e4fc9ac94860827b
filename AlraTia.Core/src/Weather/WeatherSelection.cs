/*
 * Stores a weather region choice as versioned JSON and models ASOS stations by their dated
 * operating intervals. From and ToJson produce the snake_case form. Read parses it back and yields
 * null unless each field has the right type and IsKnown confirms the catalog still maps the region
 * to that station.
 */
using System.Text.Json;

namespace AlraTia.Core.Weather;

public sealed record WeatherRegionSelection(
    [property: System.Text.Json.Serialization.JsonPropertyName("schema_version")] int SchemaVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("region_code")] string RegionCode,
    [property: System.Text.Json.Serialization.JsonPropertyName("station_id")] int StationId,
    [property: System.Text.Json.Serialization.JsonPropertyName("dataset")] string Dataset = "ASOS")
{
    public static WeatherRegionSelection From(WeatherRegionChoice region) =>
        new(1, region.Code, region.StationId);

    public JsonElement ToJson() => JsonSerializer.SerializeToElement(this);
    /// <summary>
    /// Rejects any schema version or dataset other than these, and a station id that differs from
    /// the one the catalog gives for the region code.
    /// </summary>
    public bool IsKnown => SchemaVersion == 1
        && Dataset == "ASOS"
        && AsosRegionCatalog.FindRegion(RegionCode) is { } region
        && region.StationId == StationId;

    public static WeatherRegionSelection? Read(JsonElement? json)
    {
        if (json is not { ValueKind: JsonValueKind.Object } value) return null;
        try
        {
            // Duplicate property names make ToDictionary throw ArgumentException, which the catch
            // below turns into null.
            var fields = value.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.Ordinal);
            // TryGetInt32 throws InvalidOperationException on a non-numeric value, and that is
            // caught below, so a string station id also yields null.
            if (!fields.TryGetValue("schema_version", out var schema) || !schema.TryGetInt32(out var schemaVersion)
                || !fields.TryGetValue("region_code", out var code) || code.ValueKind != JsonValueKind.String
                || !fields.TryGetValue("station_id", out var station) || !station.TryGetInt32(out var stationId)
                || !fields.TryGetValue("dataset", out var dataset) || dataset.ValueKind != JsonValueKind.String)
                return null;
            var selection = new WeatherRegionSelection(schemaVersion, code.GetString()!, stationId, dataset.GetString()!);
            return selection.IsKnown ? selection : null;
        }
        catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
    }
}

public sealed record WeatherRegionGroup(string Code, string Name);

public sealed record AsosOperatingInterval(
    DateOnly Start,
    DateOnly? End,
    string Name,
    string Address,
    double? Latitude,
    double? Longitude)
{
    /// <summary>
    /// Both bounds are inclusive, so an interval ending on a date contains that date. A null End
    /// means the interval has no end.
    /// </summary>
    public bool Contains(DateOnly date) => date >= Start && (End is null || date <= End);
}

public sealed record AsosStation(
    int Id,
    string Name,
    string AdministrativeArea,
    IReadOnlyList<AsosOperatingInterval> Intervals)
{
    public bool MayHaveData(DateOnly date) => Intervals.Any(interval => interval.Contains(date));

    /// <summary>
    /// Where intervals overlap, the last matching one in list order wins.
    /// </summary>
    public AsosOperatingInterval? At(DateOnly date) => Intervals.LastOrDefault(interval => interval.Contains(date));

    public bool IsOpenEnded => Intervals.Any(interval => interval.End is null);
    /// <summary>
    /// Only reached when every interval has an End, so this gives the latest closing date.
    /// </summary>
    public DateOnly? ClosedOn => IsOpenEnded ? null : Intervals.Max(interval => interval.End);
}
