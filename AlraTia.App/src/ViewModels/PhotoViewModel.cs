/*
 * Holds the editable state of one loaded thermal photo and exposes it for binding through
 * ObservableObject. That state covers the temperature grid, the optional visible-light image, the
 * spot and box marks, the render settings, the grade choice and the weather region. The
 * constructor either restores saved metadata or seeds marks from camera data, then applies
 * orientation turns, evaluates the marks and, unless the preview is deferred, renders at once.
 * Mark edits flow through RecalculateMarks, which re-evaluates temperatures and raises
 * notifications for every derived value. Render-setting edits flow through RefreshRender, which
 * draws inline or queues a cancellable background render checked against a revision counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraTia.App.Services;
using AlraTia.Core.Domain;
using AlraTia.Core.Services;
using AlraTia.Core.Weather;

namespace AlraTia.App.ViewModels;

public sealed partial class PhotoViewModel : ObservableObject
{
    /// <summary>
    /// Spot marks in the current, rotated grid coordinates. AddSpot and both load paths keep the
    /// count at ThermalEvaluator.MaximumSpotCount or below.
    /// </summary>
    private readonly List<ThermalPoint> _spots = new();
    private ThermalBox? _box;
    /// <summary>
    /// Cached result for the current marks. Only the constructor and RecalculateMarks replace it;
    /// the grade override is applied on top of it later.
    /// </summary>
    private ThermalEvaluation _evaluation;
    private string _targetName = string.Empty;
    private int _order;
    private string _palette = "아이언보우";
    private string _scaleMode = "자동";
    private bool _lining = true;
    private double _liningStrength = 0.40;
    private string _liningWidth = "가늘게";
    private bool _shadow;
    private double _shadowStrength;
    private string _shadowMode = "그림자(밝기)";
    private double _overlayAlignmentX;
    private double _overlayAlignmentY;
    private bool _previewScaleBar;
    private BitmapSource? _thermalImage;
    private BitmapSource? _realPreviewImage;
    /// <summary>
    /// When true, the constructor does not render, and images are produced only by QueuePreview
    /// while the preview is active.
    /// </summary>
    private readonly bool _deferPreview;
    private bool _previewActive;
    /// <summary>
    /// Bumped by each RefreshRender. It is compared with _completedRenderRevision, which records
    /// the revision of the image now held, to detect a stale preview; -1 means no image has been
    /// completed yet.
    /// </summary>
    private int _renderRevision;
    private int _completedRenderRevision = -1;
    /// <summary>
    /// Token source for the in-flight preview render. Each QueuePreview replaces it, and its
    /// finally block clears it only if it is still the current one.
    /// </summary>
    private CancellationTokenSource? _previewCancellation;
    private bool _isPreviewRendering;
    private string _previewError = string.Empty;
    /// <summary>
    /// Cache key for _boxAnalysis: the temperature array reference and the box it was computed
    /// from. Rotation assigns a new array, so the reference check alone invalidates the cache.
    /// </summary>
    private double[,]? _analyzedTemperatures;
    private ThermalBox? _analyzedBox;
    private BoxAnalysis? _boxAnalysis;
    private string _cursorText = string.Empty;
    /// <summary>
    /// Null means ResultText follows the automatic Opinion.
    /// </summary>
    private string? _userOpinion;
    private PhotoGradeSelection _gradeSelection;
    /// <summary>
    /// Incremented once per mark recalculation, so views have a single value to watch for overlay
    /// redraws.
    /// </summary>
    private int _marksRevision;
    /// <summary>
    /// Clockwise quarter turns, 0 to 3, applied by the user or by the portrait-to-landscape step.
    /// This is the value saved and replayed; the source orientation turns are not counted in it.
    /// </summary>
    private int _rotation;
    private double _realToIr;
    private double _offsetX;
    private double _offsetY;
    /// <summary>
    /// True for fresh loads, and for saved files that recorded normalized orientation. It decides
    /// whether the source orientation turns are applied, and it is written back on save.
    /// </summary>
    private readonly bool _orientationNormalized;
    private WeatherRegionSelection _weatherRegion;
    /// <summary>
    /// Region JSON exactly as stored, or as generated. An unreadable stored value is kept here, so
    /// saving writes it back unchanged instead of the default region.
    /// </summary>
    private JsonElement? _weatherRegionJson;

    public WeatherRegionSelection WeatherRegion => _weatherRegion;

    public bool HasUnsupportedWeatherRegion { get; private set; }

    /// <summary>
    /// Accepts only regions listed in AsosRegionCatalog.Regions. It replaces both the selection and
    /// its JSON, so a previously unsupported stored value is overwritten and the flag is cleared.
    /// </summary>
    public void SetWeatherRegion(WeatherRegionChoice region)
    {
        if (!AsosRegionCatalog.Regions.Contains(region))
            throw new ArgumentException("Unknown region", nameof(region));
        _weatherRegion = WeatherRegionSelection.From(region);
        _weatherRegionJson = _weatherRegion.ToJson();
        HasUnsupportedWeatherRegion = false;
        OnPropertyChanged(nameof(WeatherRegion));
        OnPropertyChanged(nameof(HasUnsupportedWeatherRegion));
    }

    public PhotoViewModel(
        LoadedThermalPhoto photo,
        AppSettings? defaults = null,
        bool deferPreview = false)
    {
        _deferPreview = deferPreview;
        // Clone gives a JsonElement that stays usable after the metadata's JsonDocument goes away.
        _weatherRegionJson = photo.SavedMetadata?.WeatherRegion is { } value ? value.Clone() : null;
        var storedWeather = WeatherRegionSelection.Read(_weatherRegionJson);
        // Flags only a stored non-null value that Read could not interpret. An absent region, or a
        // JSON null, is treated as no stored region.
        HasUnsupportedWeatherRegion = _weatherRegionJson is { ValueKind: not JsonValueKind.Null } && storedWeather is null;
        _weatherRegion = storedWeather ?? WeatherRegionSelection.From(
            AsosRegionCatalog.ResolveDefault(defaults?.WeatherRegion, defaults?.Region));
        // Fills the JSON only when nothing was stored, so an unreadable stored value survives
        // until SetWeatherRegion is called.
        _weatherRegionJson ??= _weatherRegion.ToJson();
        FilePath = photo.FilePath;
        FileName = photo.FileName;
        Temperatures = photo.Temperatures;
        RealImage = photo.RealImage;
        CaptureDate = photo.CaptureDate;
        _realToIr = photo.RealToIr;
        _offsetX = photo.OffsetX;
        _offsetY = photo.OffsetY;
        HasSavedMetadata = photo.SavedMetadata is not null;
        HasUnreadableEditMetadata = photo.HasUnreadableEditMetadata;
        _orientationNormalized = photo.SavedMetadata is null ||
            photo.SavedMetadata.OrientationNormalized;
        if (photo.SavedMetadata is null)
        {
            // Take runs before Where: only the first MaximumSpotCount camera spots are considered,
            // and any outside the grid are then dropped, so fewer may remain.
            _spots.AddRange(photo.CameraSpots
                .Take(ThermalEvaluator.MaximumSpotCount)
                .Where(IsInside));
            _box = photo.CameraBox is { } cameraBox ? ClampBox(cameraBox) : null;
        }
        // Source orientation turns run before saved marks are added. Saved spots and the saved box
        // are therefore read in the final frame. Camera marks, which are already in the list, are
        // rotated with the image.
        if (_orientationNormalized)
        {
            for (var index = 0; index < photo.SourceOrientationQuarterTurns; index++)
                RotateCore(
                    clockwise: true,
                    transformMarks: photo.SavedMetadata is null);
        }

        if (photo.SavedMetadata is { } saved)
        {
            // Replays the stored turns without transforming marks, because saved marks are added
            // afterwards in the rotated frame. For example, a stored -1 normalizes to 3, giving
            // three clockwise turns.
            var targetRotation = NormalizeQuarterTurns(saved.Rotation);
            for (var index = 0; index < targetRotation; index++) RotateCore(clockwise: true, transformMarks: false);
            _rotation = targetRotation;
            _targetName = saved.Target ?? string.Empty;
            _gradeSelection = PhotoJudgement.FromSaved(saved.GradeSelection);
            SavedLocation = saved.Location ?? string.Empty;
            if (saved.Spots is not null)
            {
                // Entries with fewer than two coordinates are skipped. Here the outside filter
                // runs before Take, unlike the camera path.
                _spots.AddRange(saved.Spots
                    .Where(value => value is not null && value.Length >= 2)
                    .Select(point => new ThermalPoint(point[0], point[1]))
                    .Where(IsInside)
                    .Take(ThermalEvaluator.MaximumSpotCount));
            }
            if (saved.Box is { Length: >= 4 })
                _box = ClampBox(new ThermalBox(saved.Box[0], saved.Box[1], saved.Box[2], saved.Box[3]));
            _palette = FromSavedPalette(saved.Palette);
            _scaleMode = FromSavedScale(saved.ScaleMode);
            // A disabled setting loads as strength 0, and the on/off flag is derived from the
            // strength. A stored "on" with strength 0 therefore loads as off.
            _liningStrength = saved.Lining ? Math.Clamp(saved.LiningStrength, 0, 1) : 0;
            _lining = _liningStrength > 0;
            _liningWidth = FromSavedLiningWidth(saved.LiningWidth);
            _shadowStrength = saved.Shadow ? Math.Clamp(saved.ShadowStrength, 0, 1) : 0;
            _shadow = _shadowStrength > 0;
            _shadowMode = FromSavedShadowMode(saved.ShadowMode);
            _previewScaleBar = saved.PreviewScaleBar;
            // Restores alignment against the width and height after rotation.
            var restoredAlignment = OverlayAlignmentOffsets.Restore(
                saved.OverlayAlignment, saved.OverlayAlignmentX,
                saved.OverlayAlignmentY, ThermalWidth, ThermalHeight);
            _overlayAlignmentX = restoredAlignment.X;
            _overlayAlignmentY = restoredAlignment.Y;
        }
        else
        {
            // Portrait thermal images are turned to landscape on first load
            // only. Saved app files keep their stored quarter turns.
            if (ThermalHeight > ThermalWidth)
            {
                // One counterclockwise turn is recorded as three clockwise turns. Replaying
                // Rotation on the next load then reproduces the same orientation.
                RotateCore(clockwise: false, transformMarks: true);
                _rotation = 3;
            }
            // The change flag is ignored here because no image or listener exists yet.
            if (defaults is not null) ApplyDefaultValues(defaults);
        }
        // Evaluated only after every rotation, so spot and box temperatures come from the final
        // grid.
        _evaluation = EvaluateMarks();
        if (!deferPreview)
        {
            // Marks the initial render as current, so SetPreviewActive does not queue a duplicate.
            _thermalImage = RenderBaseThermal(minimumLongEdge: 960);
            _completedRenderRevision = _renderRevision;
        }
    }

    public string FilePath { get; }
    public string FileName { get; }
    public string SavedLocation { get; } = string.Empty;
    public bool HasSavedMetadata { get; }
    public bool HasUnreadableEditMetadata { get; }
    public double[,] Temperatures { get; private set; }
    public BitmapSource? RealImage { get; private set; }
    /// <summary>
    /// Built lazily as a frozen pixel copy of RealImage. Rotation and ReleasePreview reset it, so
    /// the next access rebuilds it.
    /// </summary>
    public BitmapSource? RealPreviewImage =>
        _realPreviewImage ??= RealImage is null ? null : CopyBitmapPixels(RealImage);
    public DateOnly? CaptureDate { get; }
    public double RealToIr => _realToIr;
    public double OffsetX => _offsetX;
    public double OffsetY => _offsetY;
    public int Rotation => _rotation;
    /// <summary>
    /// Nonzero only when the grid is now landscape and an odd number of turns has been applied. It
    /// returns the turns that undo Rotation: Rotation 3 gives 1, and Rotation 1 gives 3.
    /// </summary>
    public int PointingDisplayQuarterTurns => ThermalWidth <= ThermalHeight || (_rotation & 1) != 1
        ? 0
        : NormalizeQuarterTurns(-_rotation);
    /// <summary>
    /// The grid is indexed [row, column], so dimension 1 is the width and dimension 0 is the
    /// height.
    /// </summary>
    public int ThermalWidth => Temperatures.GetLength(1);
    public int ThermalHeight => Temperatures.GetLength(0);
    public IReadOnlyList<ThermalPoint> Spots => _spots;
    public ThermalBox? Box => _box;

    public int Order
    {
        get => _order;
        set => SetProperty(ref _order, value);
    }

    public string TargetName
    {
        get => _targetName;
        set => SetProperty(ref _targetName, value);
    }

    public BitmapSource? ThermalImage
    {
        get => _thermalImage;
        private set => SetProperty(ref _thermalImage, value);
    }

    public bool IsPreviewRendering
    {
        get => _isPreviewRendering;
        private set => SetProperty(ref _isPreviewRendering, value);
    }

    public string PreviewError
    {
        get => _previewError;
        private set => SetProperty(ref _previewError, value);
    }

    /// <summary>
    /// Activating renders only when there is no image or the image predates the latest setting
    /// change. Deactivating cancels any render in flight but keeps the current image.
    /// </summary>
    public void SetPreviewActive(bool active)
    {
        _previewActive = active;
        if (active &&
            (_thermalImage is null || _completedRenderRevision != _renderRevision))
        {
            QueuePreview();
        }
        else if (!active)
        {
            _previewCancellation?.Cancel();
            IsPreviewRendering = false;
        }
    }

    /// <summary>
    /// Drops both image references after stopping the preview. RealPreviewImage rebuilds on its
    /// next access, and the thermal image returns on the next activation.
    /// </summary>
    public void ReleasePreview()
    {
        SetPreviewActive(false);
        ThermalImage = null;
        _realPreviewImage = null;
    }

    public string Palette
    {
        get => _palette;
        set => SetAndRender(ref _palette, value);
    }

    public string ScaleMode
    {
        get => _scaleMode;
        set => SetAndRender(ref _scaleMode, value);
    }

    public bool Lining
    {
        get => _lining;
        // Turning on keeps a nonzero current strength, or else uses 0.40. Turning off stores 0, so
        // a later re-enable starts again from 0.40.
        set => SetLiningStrength(value ? _liningStrength > 0 ? _liningStrength : 0.40 : 0);
    }

    public double LiningStrength
    {
        get => _liningStrength;
        set => SetLiningStrength(value);
    }

    public string LiningWidth
    {
        get => _liningWidth;
        set => SetAndRender(ref _liningWidth, value);
    }

    public bool Shadow
    {
        get => _shadow;
        // Same scheme as Lining, with 0.20 as the strength used when turning on from zero.
        set => SetShadowStrength(value ? _shadowStrength > 0 ? _shadowStrength : 0.20 : 0);
    }

    public double ShadowStrength
    {
        get => _shadowStrength;
        set => SetShadowStrength(value);
    }

    public string ShadowMode
    {
        get => _shadowMode;
        set => SetAndRender(ref _shadowMode, value);
    }

    public double OverlayAlignmentX
    {
        get => _overlayAlignmentX;
        set => SetOverlayAlignment(value, changeX: true);
    }

    public double OverlayAlignmentY
    {
        get => _overlayAlignmentY;
        set => SetOverlayAlignment(value, changeX: false);
    }

    public double OverlayAlignment
    {
        // Single-axis view of the alignment: the Y axis for portrait grids, the X axis otherwise,
        // with square grids counting as landscape.
        get => ThermalWidth < ThermalHeight ? OverlayAlignmentY : OverlayAlignmentX;
        set => SetOverlayAlignment(value, ThermalWidth >= ThermalHeight);
    }

    /// <summary>
    /// The P1 format scales by 100, so 0.015 shows as a plus sign and 1.5 percent in the current
    /// culture's style. Negative values already carry their own minus sign.
    /// </summary>
    private static string AlignmentText(double value) =>
        value > 0 ? $"+{value:P1}"
        : value < 0 ? $"{value:P1}"
        : "0.0%";

    public string OverlayAlignmentXText => AlignmentText(OverlayAlignmentX);

    public string OverlayAlignmentYText => AlignmentText(OverlayAlignmentY);

    public string OverlayAlignmentText => AlignmentText(OverlayAlignment);

    public string OverlayAlignmentAxisText => ThermalWidth < ThermalHeight
        ? "− 위쪽 · 메타 기준 0 · 아래쪽 +"
        : "− 왼쪽 · 메타 기준 0 · 오른쪽 +";

    public bool PreviewScaleBar
    {
        get => _previewScaleBar;
        set => SetAndRender(ref _previewScaleBar, value);
    }

    public string CursorText
    {
        get => _cursorText;
        set => SetProperty(ref _cursorText, value);
    }

    public string ResultText
    {
        get => _userOpinion ?? Opinion;
        set
        {
            // Storing the automatic text, or a blank one, resets to automatic mode. A value is
            // kept only when it differs from Opinion.
            var userOpinion = string.IsNullOrWhiteSpace(value) || value == Opinion ? null : value;
            if (SetProperty(ref _userOpinion, userOpinion)) OnPropertyChanged(nameof(IsOpinionAutomatic));
        }
    }

    public bool IsOpinionAutomatic => string.IsNullOrWhiteSpace(_userOpinion);

    public PhotoGradeSelection GradeSelection
    {
        get => _gradeSelection;
        set
        {
            // Undefined enum values are rejected. Every grade-derived property is re-announced
            // because SelectedEvaluation depends on this selection.
            if (!Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(value));
            if (!SetProperty(ref _gradeSelection, value)) return;
            OnPropertyChanged(nameof(Grade));
            OnPropertyChanged(nameof(GradeValue));
            OnPropertyChanged(nameof(Opinion));
            OnPropertyChanged(nameof(ResultText));
        }
    }

    /// <summary>
    /// Recomputed on every read by applying the grade override to the cached evaluation.
    /// </summary>
    private ThermalEvaluation SelectedEvaluation =>
        PhotoJudgement.Apply(_evaluation, GradeSelection);

    public int MarksRevision
    {
        get => _marksRevision;
        private set => SetProperty(ref _marksRevision, value);
    }

    public string Spot1 => FormatSpot(0);
    public string Spot2 => FormatSpot(1);
    public string Spot3 => FormatSpot(2);
    /// <summary>
    /// A dash marks a value the evaluation could not provide, for example when fewer spots exist
    /// than a difference needs.
    /// </summary>
    public string Difference => _evaluation.SpotDifference is { } value ? $"{value:0.0}" : "-";
    public string BoxMaximum => _evaluation.Box is { } box ? $"{box.Maximum:0.0}" : "-";
    public string BoxMinimum => _evaluation.Box is { } box ? $"{box.Minimum:0.0}" : "-";
    public string BoxAverage => _evaluation.Box is { } box ? $"{box.Average:0.0}" : "-";
    public string BoxDifference => _evaluation.Box is { } box ? $"{box.Difference:0.0}" : "-";
    public double? SpotDifferenceValue => _evaluation.SpotDifference;
    public BoxTemperatureStats? BoxStats => _evaluation.Box;
    public IReadOnlyList<double> SpotTemperatures => _evaluation.SpotTemperatures;
    public string Grade => SelectedEvaluation.GradeText;
    public JudgementGrade GradeValue => SelectedEvaluation.Grade;
    public string Opinion => SelectedEvaluation.Opinion;

    public void ApplyDefaults(AppSettings settings)
    {
        // Re-renders and notifies only when a display setting actually changed.
        if (!ApplyDefaultValues(settings)) return;
        RefreshRender();
        NotifyDisplaySettings();
    }

    public bool AddSpot(ThermalPoint point)
    {
        // Returns false, with no change, when the list is full or the point lies outside the grid.
        if (_spots.Count >= ThermalEvaluator.MaximumSpotCount || !IsInside(point)) return false;
        _spots.Add(point);
        RecalculateMarks();
        return true;
    }

    public void MoveSpot(int index, ThermalPoint point)
    {
        // Invalid indexes, outside points and moves to the same position are ignored, which avoids
        // needless re-evaluation.
        if (index < 0 || index >= _spots.Count || !IsInside(point) || _spots[index] == point) return;
        _spots[index] = point;
        RecalculateMarks();
    }

    public void SetBox(ThermalBox box)
    {
        // The clamped box is what gets compared, so an out-of-range box that clamps to the current
        // box changes nothing.
        var clamped = ClampBox(box);
        if (_box == clamped) return;
        _box = clamped;
        RecalculateMarks();
    }

    public void ClearSpots()
    {
        if (_spots.Count == 0) return;
        _spots.Clear();
        RecalculateMarks();
    }

    public void ClearBox()
    {
        if (_box is null) return;
        _box = null;
        RecalculateMarks();
    }

    public void ClearAllMarks()
    {
        if (_spots.Count == 0 && _box is null) return;
        _spots.Clear();
        _box = null;
        RecalculateMarks();
    }

    public void ResetOpinion()
    {
        if (_userOpinion is null) return;
        _userOpinion = null;
        OnPropertyChanged(nameof(ResultText));
        OnPropertyChanged(nameof(IsOpinionAutomatic));
    }

    public void Rotate(bool clockwise)
    {
        // The grid, image and marks are rotated first, so the dimensions and mark values are
        // already in the new orientation when notifications fire. A counterclockwise turn adds 3
        // modulo 4, so 0 becomes 3.
        RotateCore(clockwise, transformMarks: true);
        _rotation = (_rotation + (clockwise ? 1 : 3)) % 4;
        OnPropertyChanged(nameof(Rotation));
        OnPropertyChanged(nameof(PointingDisplayQuarterTurns));
        OnPropertyChanged(nameof(ThermalWidth));
        OnPropertyChanged(nameof(ThermalHeight));
        OnPropertyChanged(nameof(OverlayAlignment));
        OnPropertyChanged(nameof(OverlayAlignmentText));
        OnPropertyChanged(nameof(OverlayAlignmentAxisText));
        NotifyOverlayAlignment();
        OnPropertyChanged(nameof(RealImage));
        RecalculateMarks();
        // In deferred mode the old-orientation image is cleared, so it is not shown while the new
        // render is queued.
        if (_deferPreview) ThermalImage = null;
        RefreshRender();
    }

    public bool DeleteNearest(ThermalPoint point, double toleranceInThermalPixels)
    {
        // Euclidean distance in grid pixels. Because OrderBy is stable, ties go to the earlier
        // spot. For example, spot (10,10) and click (12,11) are about 2.24 apart.
        var nearest = _spots
            .Select((spot, index) => new { Index = index, Distance = Math.Sqrt(Math.Pow(spot.X - point.X, 2) + Math.Pow(spot.Y - point.Y, 2)) })
            .OrderBy(value => value.Distance)
            .FirstOrDefault();
        if (nearest is not null && nearest.Distance <= toleranceInThermalPixels)
        {
            _spots.RemoveAt(nearest.Index);
            RecalculateMarks();
            return true;
        }
        // Spots take priority. The box is removed only when no spot is within tolerance and the
        // point lies inside the box, edges included.
        if (_box is { } box && point.X >= box.Left && point.X <= box.Right &&
            point.Y >= box.Top && point.Y <= box.Bottom)
        {
            _box = null;
            RecalculateMarks();
            return true;
        }
        return false;
    }

    public ThermalPoint MapNormalizedToThermal(double x, double y, bool fromRealImage)
    {
        x = Math.Clamp(x, 0, 1);
        y = Math.Clamp(y, 0, 1);
        // Scales by size minus one and rounds to the nearest even integer. With a width of 160, x
        // 0.5 gives 79.5, which rounds to 80.
        if (!fromRealImage || RealImage is null)
        {
            return new ThermalPoint(
                Math.Clamp((int)Math.Round(x * (ThermalWidth - 1)), 0, ThermalWidth - 1),
                Math.Clamp((int)Math.Round(y * (ThermalHeight - 1)), 0, ThermalHeight - 1));
        }

        // Converts to real-image pixels, then to a position within the thermal footprint. Points
        // outside the footprint land in the grid's edge cells through the final clamp.
        var rawX = x * RealImage.PixelWidth;
        var rawY = y * RealImage.PixelHeight;
        var (cropLeft, cropTop, cropWidth, cropHeight) = RealImageCrop(RealImage);
        x = (rawX - cropLeft) / cropWidth;
        y = (rawY - cropTop) / cropHeight;

        return new ThermalPoint(
            Math.Clamp((int)Math.Round(x * (ThermalWidth - 1)), 0, ThermalWidth - 1),
            Math.Clamp((int)Math.Round(y * (ThermalHeight - 1)), 0, ThermalHeight - 1));
    }

    public (double X, double Y) MapThermalToNormalized(ThermalPoint point, bool toRealImage)
    {
        // A one-pixel dimension maps to 0, so there is no division by zero.
        var x = ThermalWidth <= 1 ? 0 : point.X / (double)(ThermalWidth - 1);
        var y = ThermalHeight <= 1 ? 0 : point.Y / (double)(ThermalHeight - 1);
        if (!toRealImage || RealImage is null)
        {
            return (Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1));
        }

        // Inverse of MapNormalizedToThermal's real-image branch, clamped so that marks near the
        // footprint edge stay within the image.
        var (cropLeft, cropTop, cropWidth, cropHeight) = RealImageCrop(RealImage);
        var rawX = cropLeft + x * cropWidth;
        var rawY = cropTop + y * cropHeight;
        return (
            Math.Clamp(rawX / RealImage.PixelWidth, 0, 1),
            Math.Clamp(rawY / RealImage.PixelHeight, 0, 1));
    }

    private (double Left, double Top, double Width, double Height) RealImageCrop(BitmapSource image)
    {
        // With a ratio above 1, the footprint is the image divided by the ratio and centred on the
        // image centre shifted by the offsets. For a 640×480 image at ratio 2 with zero offsets,
        // that gives 320×240 at (160,120). A ratio of 1 or less uses the whole image.
        var width = RealToIr > 1 ? image.PixelWidth / RealToIr : image.PixelWidth;
        var height = RealToIr > 1 ? image.PixelHeight / RealToIr : image.PixelHeight;
        var left = RealToIr > 1 ? image.PixelWidth / 2.0 + OffsetX - width / 2.0 : 0;
        var top = RealToIr > 1 ? image.PixelHeight / 2.0 + OffsetY - height / 2.0 : 0;
        (left, top) = new OverlayAlignmentOffsets(OverlayAlignmentX, OverlayAlignmentY)
            .SamplingOrigin(left, top, width, height);
        return (left, top, width, height);
    }

    public double? TemperatureAt(ThermalPoint point)
    {
        // Grid lookup is [row, column], so Y comes first. Points outside the grid yield null.
        return IsInside(point) ? Temperatures[point.Y, point.X] : null;
    }

    public (ThermalPoint Hot, ThermalPoint Cold)? GetBoxExtrema()
    {
        EnsureBoxAnalysis();
        return _boxAnalysis is null ? null : (_boxAnalysis.Hot, _boxAnalysis.Cold);
    }

    private void EnsureBoxAnalysis()
    {
        // Recomputes only when the grid array or the box changed. A null box clears the analysis.
        if (ReferenceEquals(_analyzedTemperatures, Temperatures) &&
            _analyzedBox == _box) return;
        _boxAnalysis = _box is { } region ?
            ThermalEvaluator.AnalyzeBox(Temperatures, region) : null;
        _analyzedTemperatures = Temperatures;
        _analyzedBox = _box;
    }

    private ThermalEvaluation EvaluateMarks()
    {
        // Refreshes the box analysis first, so the evaluator receives statistics for the current
        // box.
        EnsureBoxAnalysis();
        return ThermalEvaluator.EvaluateWithBoxStatistics(
            Temperatures,
            _spots,
            _boxAnalysis?.Statistics);
    }

    public BitmapSource RenderBaseThermal(bool includePreviewScaleBar = true, int minimumLongEdge = 960)
    {
        // Synchronous render used outside the deferred preview path. The scale bar is drawn only
        // when both the caller and the setting allow it.
        return ThermalRenderer.RenderXY(
            Temperatures,
            Palette,
            ScaleMode,
            RealImage,
            RealToIr,
            OffsetX,
            OffsetY,
            Lining,
            LiningStrength,
            LiningWidth,
            Shadow,
            ShadowStrength,
            ShadowMode,
            OverlayAlignmentX,
            OverlayAlignmentY,
            includePreviewScaleBar && PreviewScaleBar,
            minimumLongEdge);
    }

    public byte[] ThermalPngBytes() => ThermalExportRenderer.RenderThermalPng(this);

    public byte[] CompositeJpegBytes() => ThermalExportRenderer.RenderCompositeJpeg(this);

    public byte[]? RealPngBytes() => ThermalExportRenderer.RenderRealPng(this);

    public AlraTiaMetadata CreateSaveMetadata(string location)
    {
        // Display labels are converted to stored tokens. The raw weather JSON is passed on, so an
        // unreadable stored region is preserved.
        return JpegMetadataService.CreateMetadata(
            location,
            TargetName,
            Spots,
            Box,
            Rotation,
            ToSavedPalette(Palette),
            ToSavedScale(ScaleMode),
            Lining,
            LiningStrength,
            ToSavedLiningWidth(LiningWidth),
            Shadow,
            ShadowStrength,
            ToSavedShadowMode(ShadowMode),
            _orientationNormalized,
            OverlayAlignment,
            OverlayAlignmentX,
            OverlayAlignmentY,
            PreviewScaleBar,
            _weatherRegionJson,
            gradeSelection: PhotoJudgement.ToSaved(GradeSelection));
    }

    /// <summary>
    /// A dash means no spot at that index. Non-finite temperatures get a separate text, so they are
    /// never formatted as numbers.
    /// </summary>
    private string FormatSpot(int index) =>
        index < _evaluation.SpotTemperatures.Count
            ? double.IsFinite(_evaluation.SpotTemperatures[index])
                ? $"{_evaluation.SpotTemperatures[index]:0.0}"
                : "계산 불가"
            : "-";

    private bool IsInside(ThermalPoint point) =>
        point.X >= 0 && point.X < ThermalWidth && point.Y >= 0 && point.Y < ThermalHeight;

    /// <summary>
    /// Each corner is clamped on its own without reordering, so X1 may remain greater than X2.
    /// </summary>
    private ThermalBox ClampBox(ThermalBox box) =>
        new(
            Math.Clamp(box.X1, 0, ThermalWidth - 1),
            Math.Clamp(box.Y1, 0, ThermalHeight - 1),
            Math.Clamp(box.X2, 0, ThermalWidth - 1),
            Math.Clamp(box.Y2, 0, ThermalHeight - 1));

    private void RecalculateMarks()
    {
        // The evaluation is replaced before the revision bump and the notifications, so listeners
        // read the new values.
        _evaluation = EvaluateMarks();
        MarksRevision++;
        foreach (var propertyName in new[]
        {
            nameof(Spots), nameof(Box), nameof(Spot1), nameof(Spot2), nameof(Spot3),
            nameof(Difference), nameof(BoxMaximum), nameof(BoxMinimum), nameof(BoxAverage),
            nameof(BoxDifference), nameof(SpotDifferenceValue), nameof(BoxStats),
            nameof(SpotTemperatures), nameof(Grade), nameof(GradeValue), nameof(Opinion),
            nameof(ResultText), nameof(IsOpinionAutomatic)
        })
        {
            OnPropertyChanged(propertyName);
        }
    }

    private void RefreshRender()
    {
        // Immediate mode renders inline and marks that revision complete. Deferred mode queues a
        // render only while active; otherwise it drops the image so the next activation
        // re-renders.
        _renderRevision++;
        if (!_deferPreview)
        {
            ThermalImage = RenderBaseThermal(minimumLongEdge: 960);
            _completedRenderRevision = _renderRevision;
            return;
        }
        if (_previewActive)
        {
            QueuePreview();
            return;
        }

        ThermalImage = null;
    }

    private async void QueuePreview()
    {
        // Starting a new render cancels the previous one, so only the latest request can publish.
        _previewCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _previewCancellation = cancellation;
        var revision = _renderRevision;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Every input is captured on the calling thread before the worker runs. The array is
        // captured by reference, which still holds because RotateCore assigns a new array instead
        // of changing this one.
        var temperatures = Temperatures;
        var realImage = RealImage;
        var palette = Palette;
        var scale = ScaleMode;
        var realToIr = RealToIr;
        var offsetX = OffsetX;
        var offsetY = OffsetY;
        var lining = Lining;
        var liningStrength = LiningStrength;
        var liningWidth = LiningWidth;
        var shadow = Shadow;
        var shadowStrength = ShadowStrength;
        var shadowMode = ShadowMode;
        var alignmentX = OverlayAlignmentX;
        var alignmentY = OverlayAlignmentY;
        var scaleBar = PreviewScaleBar;
        IsPreviewRendering = true;
        PreviewError = string.Empty;
        try
        {
            var rendered = await PreviewRenderWorker.RunAsync(() =>
            {
                var image = ThermalRenderer.RenderXY(
                    temperatures,
                    palette,
                    scale,
                    realImage,
                    realToIr,
                    offsetX,
                    offsetY,
                    lining,
                    liningStrength,
                    liningWidth,
                    shadow,
                    shadowStrength,
                    shadowMode,
                    alignmentX,
                    alignmentY,
                    scaleBar,
                    960);
                // Freezing lets the WPF image be used from the thread that receives it.
                if (!image.IsFrozen) image.Freeze();
                return image;
            }, cancellation.Token);
            // The result is published only if it was not cancelled, the preview is still active,
            // and no setting changed during the render.
            if (!cancellation.IsCancellationRequested && _previewActive && revision == _renderRevision)
            {
                ThermalImage = rendered;
                _completedRenderRevision = revision;
                AppLog.Info($"미리보기 완료 · {stopwatch.Elapsed.TotalMilliseconds:0}ms");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Errors from superseded or cancelled renders are ignored, so only a failure of the
            // current request shows the message.
            if (!cancellation.IsCancellationRequested && revision == _renderRevision)
            {
                ThermalImage = null;
                PreviewError = "미리보기 생성 실패 · 사진을 다시 선택해 재시도";
                AppLog.Write(exception, "열화상 미리보기 생성 실패");
            }
        }
        finally
        {
            // Only the render that still owns _previewCancellation clears the busy flag. An older
            // render finishing late cannot hide a newer one's progress.
            if (ReferenceEquals(_previewCancellation, cancellation))
            {
                _previewCancellation = null;
                IsPreviewRendering = false;
            }
            cancellation.Dispose();
        }
    }

    private void SetAndRender<T>(ref T field, T value,
        [CallerMemberName] string? propertyName = null)
    {
        // CallerMemberName supplies the property name. RefreshRender runs only when SetProperty
        // reports a real change.
        if (!SetProperty(ref field, value, propertyName)) return;
        RefreshRender();
    }

    private void SetLiningStrength(double value)
    {
        var clamped = Math.Clamp(value, 0, 1);
        var enabled = clamped > 0;
        // A tolerance of 1e-9 treats tiny float differences as no change. Both properties are
        // announced because setting either one changes the other.
        if (Math.Abs(_liningStrength - clamped) < 0.000000001 && _lining == enabled) return;
        _liningStrength = clamped;
        _lining = enabled;
        OnPropertyChanged(nameof(LiningStrength));
        OnPropertyChanged(nameof(Lining));
        // A fixed-label toggle can set either Lining or LiningStrength; the
        // other value and its numeric text must update immediately.
        RefreshRender();
    }

    private void SetShadowStrength(double value)
    {
        var clamped = Math.Clamp(value, 0, 1);
        var enabled = clamped > 0;
        // Same rules as SetLiningStrength, applied to the shadow pair.
        if (Math.Abs(_shadowStrength - clamped) < 0.000000001 && _shadow == enabled) return;
        _shadowStrength = clamped;
        _shadow = enabled;
        OnPropertyChanged(nameof(ShadowStrength));
        OnPropertyChanged(nameof(Shadow));
        RefreshRender();
    }

    /// <summary>
    /// Sets one axis of the overlay alignment, clamped to the allowed range, and redraws.
    /// </summary>
    private void SetOverlayAlignment(double value, bool changeX)
    {
        var clamped = OverlayAlignmentOffsets.Clamp(value);
        // The comparison happens after clamping, so a value beyond the limit while already at that
        // limit triggers no render.
        if ((changeX ? _overlayAlignmentX : _overlayAlignmentY) == clamped) return;
        if (changeX) _overlayAlignmentX = clamped;
        else _overlayAlignmentY = clamped;
        NotifyOverlayAlignment();
        RefreshRender();
    }

    private void NotifyOverlayAlignment()
    {
        // The combined OverlayAlignment depends on orientation, so every axis and text property is
        // announced together.
        foreach (var property in new[]
        {
            nameof(OverlayAlignmentX),
            nameof(OverlayAlignmentY),
            nameof(OverlayAlignmentXText),
            nameof(OverlayAlignmentYText),
            nameof(OverlayAlignment),
            nameof(OverlayAlignmentText)
        })
        {
            OnPropertyChanged(property);
        }
    }

    private bool ApplyDefaultValues(AppSettings settings)
    {
        // The change flag is computed before any field is written, and a disabled setting counts
        // as strength 0. Palette, scale and alignment are left untouched.
        var liningStrength = settings.Lining ? Math.Clamp(settings.LiningStrength, 0, 1) : 0;
        var shadowStrength = settings.Shadow ? Math.Clamp(settings.ShadowStrength, 0, 1) : 0;
        var lining = liningStrength > 0;
        var shadow = shadowStrength > 0;
        var changed = _lining != lining ||
            Math.Abs(_liningStrength - liningStrength) > 0.000000001 ||
            _liningWidth != settings.LiningWidth ||
            _shadow != shadow ||
            Math.Abs(_shadowStrength - shadowStrength) > 0.000000001 ||
            _shadowMode != settings.ShadowMode ||
            _previewScaleBar != settings.PreviewScaleBar;
        _lining = lining;
        _liningStrength = liningStrength;
        _liningWidth = settings.LiningWidth;
        _shadow = shadow;
        _shadowStrength = shadowStrength;
        _shadowMode = settings.ShadowMode;
        _previewScaleBar = settings.PreviewScaleBar;
        return changed;
    }

    private void NotifyDisplaySettings()
    {
        foreach (var propertyName in new[]
        {
            nameof(Lining), nameof(LiningStrength), nameof(LiningWidth), nameof(Shadow), nameof(ShadowStrength), nameof(ShadowMode), nameof(PreviewScaleBar)
        })
        {
            OnPropertyChanged(propertyName);
        }
    }

    private void RotateCore(bool clockwise, bool transformMarks)
    {
        var oldWidth = ThermalWidth;
        var oldHeight = ThermalHeight;
        // Clockwise maps (x,y) to (oldHeight−1−y, x). In a grid 4 wide and 3 tall, (0,0) becomes
        // (2,0) in the new grid, which is 3 wide and 4 tall.
        ThermalPoint RotatePoint(ThermalPoint point) => clockwise
            ? new ThermalPoint(oldHeight - 1 - point.Y, point.X)
            : new ThermalPoint(point.Y, oldWidth - 1 - point.X);

        var rotated = new double[oldWidth, oldHeight];
        for (var row = 0; row < oldHeight; row++)
            for (var col = 0; col < oldWidth; col++)
                if (clockwise) rotated[col, oldHeight - 1 - row] = Temperatures[row, col];
                else rotated[oldWidth - 1 - col, row] = Temperatures[row, col];
        Temperatures = rotated;
        if (RealImage is not null)
        {
            // The rotated image is copied into a plain pixel bitmap, and the cached preview copy
            // is reset so it rebuilds from the rotated image.
            var rotatedReal = new TransformedBitmap(RealImage,
                new System.Windows.Media.RotateTransform(clockwise ? 90 : -90));
            rotatedReal.Freeze();
            RealImage = CopyBitmapPixels(rotatedReal);
            _realPreviewImage = null;
        }
        var oldOffsetX = _offsetX;
        // The offsets turn with the image: clockwise sends (x,y) to (−y,x), and counterclockwise
        // sends it to (y,−x).
        _offsetX = clockwise ? -_offsetY : _offsetY;
        _offsetY = clockwise ? oldOffsetX : -oldOffsetX;
        // Alignment and marks are left alone when the caller adds marks in the rotated frame
        // afterwards.
        if (!transformMarks) return;
        var alignment = new OverlayAlignmentOffsets(
            _overlayAlignmentX, _overlayAlignmentY).Rotate(clockwise);
        _overlayAlignmentX = alignment.X;
        _overlayAlignmentY = alignment.Y;
        for (var index = 0; index < _spots.Count; index++) _spots[index] = RotatePoint(_spots[index]);
        if (_box is { } box)
        {
            // Corners are rotated one at a time, so their order may swap, for example X1 ending up
            // greater than X2.
            var first = RotatePoint(new ThermalPoint(box.X1, box.Y1));
            var second = RotatePoint(new ThermalPoint(box.X2, box.Y2));
            _box = new ThermalBox(first.X, first.Y, second.X, second.Y);
        }
    }

    private static BitmapSource CopyBitmapPixels(BitmapSource source)
    {
        // Row bytes are rounded up from bits: 101 pixels at 24 bits per pixel give 303 bytes. The
        // checked arithmetic throws OverflowException instead of wrapping for huge images.
        var stride = checked((source.PixelWidth * source.Format.BitsPerPixel + 7) / 8);
        var pixels = new byte[checked(stride * source.PixelHeight)];
        source.CopyPixels(pixels, stride, 0);
        var copied = BitmapSource.Create(
            source.PixelWidth,
            source.PixelHeight,
            source.DpiX,
            source.DpiY,
            source.Format,
            source.Palette,
            pixels,
            stride);
        copied.Freeze();
        return copied;
    }

    /// <summary>
    /// Unknown stored palettes fall back to the default palette. Only the rainbow label differs
    /// between display and storage, and ToSavedPalette reverses that one mapping.
    /// </summary>
    private static string FromSavedPalette(string value) => value switch
    {
        "무지개(jet)" => "무지개",
        "흑백" or "화이트핫" => value,
        _ => "아이언보우"
    };

    private static string ToSavedPalette(string value) =>
        value == "무지개" ? "무지개(jet)" : value;

    /// <summary>
    /// Unknown scale tokens load as the automatic label, and any unlisted label saves as "auto".
    /// </summary>
    private static string FromSavedScale(string value) => value switch
    {
        "hist" => "고대비",
        "full" => "전체범위",
        _ => "자동"
    };

    private static string ToSavedScale(string value) => value switch
    {
        "고대비" => "hist",
        "전체범위" => "full",
        _ => "auto"
    };

    /// <summary>
    /// Unknown widths load as the thinnest label, and any unlisted label saves as "thin".
    /// </summary>
    private static string FromSavedLiningWidth(string value) => value switch
    {
        "normal" => "보통",
        "thick" => "굵게",
        _ => "가늘게"
    };

    private static string ToSavedLiningWidth(string value) => value switch
    {
        "보통" => "normal",
        "굵게" => "thick",
        _ => "thin"
    };

    /// <summary>
    /// Any token other than "invert" loads as the brightness-shadow label.
    /// </summary>
    private static string FromSavedShadowMode(string value) =>
        value == "invert" ? "반전 오버레이" : "그림자(밝기)";

    private static string ToSavedShadowMode(string value) =>
        value == "반전 오버레이" ? "invert" : "shade";

    private static int NormalizeQuarterTurns(int value)
    {
        // C# remainder keeps the sign of the dividend, so -1 % 4 is -1, which is then lifted to 3.
        // A value of 5 gives 1.
        var normalized = value % 4;
        return normalized < 0 ? normalized + 4 : normalized;
    }
}
