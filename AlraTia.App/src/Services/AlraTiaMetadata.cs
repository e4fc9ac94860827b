using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlraTia.App.Services;

/// <summary>
/// The app's edit record (marks, rotation, display settings, grade and weather region), saved as
/// JSON inside exported JPEGs by JpegMetadataService so that a saved image loads again with its
/// edits. Saved display values use the saved names (for example "auto", "thin", "shade").
/// </summary>
public sealed record AlraTiaMetadata
{
    public string? Location { get; init; }
    public string? Target { get; init; }
    /// <summary>Up to three spots, each [x, y] on the rotated grid.</summary>
    public int[]?[]? Spots { get; init; }
    /// <summary>[x1, y1, x2, y2] on the rotated grid.</summary>
    public int[]? Box { get; init; }
    /// <summary>Clockwise quarter turns.</summary>
    public int Rotation { get; init; }
    public string Palette { get; init; } = string.Empty;
    public string ScaleMode { get; init; } = string.Empty;
    public bool Lining { get; init; }
    public double LiningStrength { get; init; }
    public string LiningWidth { get; init; } = string.Empty;
    public bool Shadow { get; init; }
    public double ShadowStrength { get; init; }
    public string ShadowMode { get; init; } = string.Empty;
    /// <summary>Rotation counts after the source orientation turns.</summary>
    public bool OrientationNormalized { get; init; }
    public double OverlayAlignment { get; init; }
    public double? OverlayAlignmentX { get; init; }
    public double? OverlayAlignmentY { get; init; }
    public bool PreviewScaleBar { get; init; }
    public JsonElement? WeatherRegion { get; init; }
    /// <summary>The saved form of the user's grade choice; null is the automatic grade.</summary>
    public string? GradeSelection { get; init; }

    /// <summary>Set only on the marker for a record that is present but could not be read.</summary>
    [JsonIgnore]
    public bool IsUnreadable { get; init; }

    internal static AlraTiaMetadata Unreadable { get; } = new() { IsUnreadable = true };
}
