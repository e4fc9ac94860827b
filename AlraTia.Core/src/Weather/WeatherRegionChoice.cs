/*
 * Describes a selectable weather region tied to an ASOS station id, and builds its display and
 * search text from that station.
 */
using System.Linq;

namespace AlraTia.Core.Weather;

/// <summary>Public region choice mapped to an ASOS station.</summary>
public sealed record WeatherRegionChoice(
  string Code,
  string Name,
  string GroupCode,
  string AdministrativeArea,
  string AdministrativeCode,
  int StationId,
  bool UsesReferenceStation = false,
  string ReferenceNote = "")
{
  /// <summary>
  /// The catalog lookup runs again on each access, and the other properties here each call it
  /// again.
  /// </summary>
  public AsosStation Station => AsosRegionCatalog.FindStation(StationId);
  /// <summary>
  /// The station name is shown only for reference-station regions, and a closing date is appended
  /// only when the station has one.
  /// </summary>
  public string DisplayName =>
    $"{Name} · {(UsesReferenceStation ? Station.Name + " 참고 · " : "")}ASOS {StationId}" +
    (Station.ClosedOn is { } closed ? $" · 종료 {closed:yyyy-MM-dd}" : "");
  /// <summary>
  /// Interval names are deduplicated, so a name shared by several intervals appears once.
  /// </summary>
  public string SearchText => $"{Name} {AdministrativeArea} {StationId} {Station.Name} {string.Join(' ', Station.Intervals.Select(interval => interval.Name).Distinct())} {AsosRegionCatalog.GroupName(GroupCode)}";
  public override string ToString() => DisplayName;
}
