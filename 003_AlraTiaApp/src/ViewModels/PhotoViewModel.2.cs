using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraTia.App.Services;
using AlraTia.Core.Domain;
using AlraTia.Core.Services;
using AlraTia.Core.Weather;

namespace AlraTia.App.ViewModels;

public sealed partial class PhotoViewModel : ObservableObject
{
    private readonly List<ThermalPoint> _spots = new();
    private ThermalBox? _box;
    private ThermalEvaluation _evaluation;
    private string _targetName = string.Empty;
    private int _order;
    private string _palette = "아이언보우";
    private string _scaleMode = "자동";
    private bool _lining = true;
    private double _liningStrength = 0.4;
    private string _liningWidth = "가늘게";
    private bool _shadow;
    private double _shadowStrength;
    private string _shadowMode = "그림자(밝기)";
    private double _overlayAlignmentX;
    private double _overlayAlignmentY;
    private bool _previewScaleBar;
    private BitmapSource? _thermalImage;
    private readonly bool _deferPreview;
    private bool _previewActive;
    private int _renderRevision;
    private int _completedRenderRevision = -1;
    private CancellationTokenSource? _previewCancellation;
    private bool _isPreviewRendering;
    private string _previewError = string.Empty;
    private double[,]? _analyzedTemperatures;
    private ThermalBox? _analyzedBox;
    private BoxAnalysis? _boxAnalysis;
    private string _cursorText = string.Empty;
    private string? _userOpinion;
    private int _marksRevision;
    private int _rotation;
    private double _realToIr;
    private double _offsetX;
    private double _offsetY;
    private readonly bool _orientationNormalized;
    private WeatherRegionSelection? _weatherRegion;
    private System.Text.Json.JsonElement? _weatherRegionJson;
    public WeatherRegionSelection WeatherRegion => _weatherRegion!;
    public bool HasUnsupportedWeatherRegion { get; private set; }

    public void SetWeatherRegion(WeatherRegionChoice region)
    {
        if (!AsosRegionCatalog.Regions.Contains(region))
        {
            throw new ArgumentException("Unknown region", nameof(region));
        }
        _weatherRegion = WeatherRegionSelection.From(region);
        _weatherRegionJson = _weatherRegion.ToJson();
        HasUnsupportedWeatherRegion = false;
        OnPropertyChanged(nameof(WeatherRegion));
        OnPropertyChanged(nameof(HasUnsupportedWeatherRegion));
    }

    public PhotoViewModel(LoadedThermalPhoto photo, AppSettings? defaults = null, bool deferPreview = false)
    {
        _deferPreview = deferPreview;
        // Cloning detaches the element from the document it was read from, so it can outlive that
        // document and be written back unchanged on save.
        _weatherRegionJson = photo.SavedMetadata?.WeatherRegion is { } weatherRegion
            ? weatherRegion.Clone()
            : null;
        var parsedWeatherRegion = WeatherRegionSelection.Read(_weatherRegionJson);
        // Set when the photo carried a non-null region that could not be parsed. The raw JSON is
        // still kept in _weatherRegionJson, so saving writes the stored value back rather than the
        // substituted default.
        HasUnsupportedWeatherRegion = _weatherRegionJson is { ValueKind: not System.Text.Json.JsonValueKind.Null }
            && parsedWeatherRegion is null;
        // An unparsed or missing region falls back to the settings default, so WeatherRegion is
        // never null after construction.
        _weatherRegion = parsedWeatherRegion
            ?? WeatherRegionSelection.From(AsosRegionCatalog.ResolveDefault(defaults?.WeatherRegion, defaults?.Region));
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
        // Photos without saved metadata count as normalized. Saved metadata decides for itself
        // whether the source orientation was applied.
        _orientationNormalized = photo.SavedMetadata is null || photo.SavedMetadata.OrientationNormalized;
        // Camera marks are added before the orientation turns below, so those turns carry them
        // into the rotated frame along with the pixels. At most three are kept, and points outside
        // the image are dropped.
        if (photo.SavedMetadata is null)
        {
            _spots.AddRange(photo.CameraSpots.Take(3).Where(IsInside));
            _box = photo.CameraBox is { } cameraBox ? ClampBox(cameraBox) : null;
        }
        if (_orientationNormalized)
        {
            // Each pass turns the data one quarter clockwise. Marks move only when they came from
            // the camera. Saved marks are added later and are already in the final frame.
            for (var quarterTurn = 0; quarterTurn < photo.SourceOrientationQuarterTurns; quarterTurn++)
            {
                RotateCore(clockwise: true, transformMarks: photo.SavedMetadata is null);
            }
        }
        // Saved rotation is replayed on the pixels only. Spots, box and alignment were stored in
        // the rotated frame, so turning them again would move them off target.
        if (photo.SavedMetadata is { } saved)
        {
            var savedRotation = NormalizeQuarterTurns(saved.Rotation);
            for (var quarterTurn = 0; quarterTurn < savedRotation; quarterTurn++)
            {
                RotateCore(clockwise: true, transformMarks: false);
            }
            _rotation = savedRotation;
            _targetName = saved.Target ?? string.Empty;
            SavedLocation = saved.Location ?? string.Empty;
            if (saved.Spots is not null)
            {
                // Entries that are null or have fewer than two coordinates are skipped. The bounds
                // check runs before Take(3), so an outside point does not use up one of the three
                // slots.
                _spots.AddRange(saved.Spots.Where(value => value is not null && value.Length >= 2)
                    .Select(point => new ThermalPoint(point[0], point[1])).Where(IsInside).Take(3));
            }
            if (saved.Box is not null && saved.Box.Length >= 4)
            {
                _box = ClampBox(new ThermalBox(saved.Box[0], saved.Box[1], saved.Box[2], saved.Box[3]));
            }
            _palette = FromSavedPalette(saved.Palette);
            _scaleMode = FromSavedScale(saved.ScaleMode);
            // A saved strength is applied only when its on flag is set. The on flag is then taken
            // from the clamped strength, so zero strength always reads as off.
            _liningStrength = saved.Lining ? Math.Clamp(saved.LiningStrength, 0, 1) : 0;
            _lining = _liningStrength > 0;
            _liningWidth = FromSavedLiningWidth(saved.LiningWidth);
            _shadowStrength = saved.Shadow ? Math.Clamp(saved.ShadowStrength, 0, 1) : 0;
            _shadow = _shadowStrength > 0;
            _shadowMode = FromSavedShadowMode(saved.ShadowMode);
            _previewScaleBar = saved.PreviewScaleBar;
            var alignment = OverlayAlignmentOffsets.Restore(
                saved.OverlayAlignment,
                saved.OverlayAlignmentX,
                saved.OverlayAlignmentY,
                ThermalWidth,
                ThermalHeight);
            _overlayAlignmentX = alignment.X;
            _overlayAlignmentY = alignment.Y;
        }
        else
        {
            // New photos that are taller than wide are turned a quarter counterclockwise, and the
            // marks go with them. A counterclockwise quarter is recorded as rotation 3, the same
            // as three clockwise quarters.
            if (ThermalHeight > ThermalWidth)
            {
                RotateCore(clockwise: false, transformMarks: true);
                _rotation = 3;
            }
            if (defaults is not null) ApplyDefaultValues(defaults);
        }
        // The evaluation has to exist before the first render and before any bound property is
        // read.
        _evaluation = EvaluateMarks();
        // With deferPreview, nothing is rendered here. The image is produced later by QueuePreview
        // once the preview becomes active.
        if (!deferPreview)
        {
            _thermalImage = RenderBaseThermal(true);
            _completedRenderRevision = _renderRevision;
        }
    }

    public string FilePath { get; }
    public string FileName { get; }
    public string SavedLocation { get; } = string.Empty;
    public bool HasSavedMetadata { get; }
    public double[,] Temperatures { get; private set; }
    public BitmapSource? RealImage { get; private set; }
    public DateOnly? CaptureDate { get; }
    public double RealToIr => _realToIr;
    public double OffsetX => _offsetX;
    public double OffsetY => _offsetY;
    public int Rotation => _rotation;
    /// <summary>
    /// Nonzero only for a landscape image after an odd number of quarter turns. It returns the
    /// turns that undo the rotation, e.g. rotation 3 gives 1 and rotation 1 gives 3.
    /// </summary>
    public int PointingDisplayQuarterTurns => ThermalWidth <= ThermalHeight || (_rotation & 1) != 1
        ? 0
        : NormalizeQuarterTurns(-_rotation);
    public int ThermalWidth => Temperatures.GetLength(1);
    public int ThermalHeight => Temperatures.GetLength(0);
    public IReadOnlyList<ThermalPoint> Spots => _spots;
    public ThermalBox? Box => _box;

    public int Order { get => _order; set => SetProperty(ref _order, value); }
    public string TargetName { get => _targetName; set => SetProperty(ref _targetName, value); }
    public BitmapSource? ThermalImage { get => _thermalImage; private set => SetProperty(ref _thermalImage, value); }
    public bool IsPreviewRendering { get => _isPreviewRendering; private set => SetProperty(ref _isPreviewRendering, value); }
    public string PreviewError { get => _previewError; private set => SetProperty(ref _previewError, value); }

    public void SetPreviewActive(bool active)
    {
        _previewActive = active;
        // A render is queued when there is no image yet or when settings changed after the last
        // completed render.
        if (active && (_thermalImage is null || _completedRenderRevision != _renderRevision))
        {
            QueuePreview();
        }
        else if (!active)
        {
            // Deactivating cancels any render in flight, so its result is never shown.
            _previewCancellation?.Cancel();
            IsPreviewRendering = false;
        }
    }

    public void ReleasePreview()
    {
        SetPreviewActive(false);
        ThermalImage = null;
    }
    public string Palette { get => _palette; set => SetAndRender(ref _palette, value); }
    public string ScaleMode { get => _scaleMode; set => SetAndRender(ref _scaleMode, value); }
    /// <summary>
    /// Turning lining on with no stored strength uses 0.4. Turning it off sets the strength to 0,
    /// and SetLiningStrength derives the flag from that.
    /// </summary>
    public bool Lining { get => _lining; set => SetLiningStrength(value ? _liningStrength > 0 ? _liningStrength : 0.4 : 0); }
    public double LiningStrength { get => _liningStrength; set => SetLiningStrength(value); }
    public string LiningWidth { get => _liningWidth; set => SetAndRender(ref _liningWidth, value); }
    /// <summary>
    /// Same rule as Lining, with 0.2 as the strength used when shadow is turned on.
    /// </summary>
    public bool Shadow { get => _shadow; set => SetShadowStrength(value ? _shadowStrength > 0 ? _shadowStrength : 0.2 : 0); }
    public double ShadowStrength { get => _shadowStrength; set => SetShadowStrength(value); }
    public string ShadowMode { get => _shadowMode; set => SetAndRender(ref _shadowMode, value); }
    public double OverlayAlignmentX { get => _overlayAlignmentX; set => SetOverlayAlignment(value, true); }
    public double OverlayAlignmentY { get => _overlayAlignmentY; set => SetOverlayAlignment(value, false); }
    /// <summary>
    /// Portrait images align along Y and landscape images along X. This value reads and writes
    /// whichever axis applies.
    /// </summary>
    public double OverlayAlignment
    {
        get => ThermalWidth < ThermalHeight ? OverlayAlignmentY : OverlayAlignmentX;
        set => SetOverlayAlignment(value, ThermalWidth >= ThermalHeight);
    }

    private static string AlignmentText(double value) => value switch
    {
        > 0 => $"+{value:P1}",
        < 0 => $"{value:P1}",
        _ => "0.0%"
    };
    public string OverlayAlignmentXText => AlignmentText(OverlayAlignmentX);
    public string OverlayAlignmentYText => AlignmentText(OverlayAlignmentY);
    public string OverlayAlignmentText => AlignmentText(OverlayAlignment);
    public string OverlayAlignmentAxisText => ThermalWidth < ThermalHeight
        ? "− 위쪽 · 메타 기준 0 · 아래쪽 +"
        : "− 왼쪽 · 메타 기준 0 · 오른쪽 +";
    public bool PreviewScaleBar { get => _previewScaleBar; set => SetAndRender(ref _previewScaleBar, value); }
    public string CursorText { get => _cursorText; set => SetProperty(ref _cursorText, value); }
    public string ResultText
    {
        get => string.IsNullOrWhiteSpace(_userOpinion) ? _evaluation.Opinion : _userOpinion;
        set
        {
            // Entering blank text, or text equal to the automatic opinion, stores null. ResultText
            // then keeps following the evaluation when marks change.
            var normalized = string.IsNullOrWhiteSpace(value) || value == _evaluation.Opinion ? null : value;
            if (SetProperty(ref _userOpinion, normalized)) OnPropertyChanged(nameof(IsOpinionAutomatic));
        }
    }
    public bool IsOpinionAutomatic => string.IsNullOrWhiteSpace(_userOpinion);
    public int MarksRevision { get => _marksRevision; private set => SetProperty(ref _marksRevision, value); }
    public string Spot1 => FormatSpot(0);
    public string Spot2 => FormatSpot(1);
    public string Spot3 => FormatSpot(2);
    public string Difference => _evaluation.SpotDifference is { } d ? $"{d:0.0}" : "-";
    public string BoxMaximum => _evaluation.Box is null ? "-" : $"{_evaluation.Box.Maximum:0.0}";
    public string BoxMinimum => _evaluation.Box is null ? "-" : $"{_evaluation.Box.Minimum:0.0}";
    public string BoxAverage => _evaluation.Box is null ? "-" : $"{_evaluation.Box.Average:0.0}";
    public string BoxDifference => _evaluation.Box is null ? "-" : $"{_evaluation.Box.Difference:0.0}";
    public double? SpotDifferenceValue => _evaluation.SpotDifference;
    public BoxTemperatureStats? BoxStats => _evaluation.Box;
    public IReadOnlyList<double> SpotTemperatures => _evaluation.SpotTemperatures;
    public string Grade => _evaluation.GradeText;
    public JudgementGrade GradeValue => _evaluation.Grade;
    public string Opinion => _evaluation.Opinion;

    public void ApplyDefaults(AppSettings settings)
    {
        // Nothing is redrawn or notified when the settings match the current values.
        if (!ApplyDefaultValues(settings)) return;
        RefreshRender();
        NotifyDisplaySettings();
    }

    public bool AddSpot(ThermalPoint point)
    {
        // Only three spots are allowed. A point outside the image is rejected and false is
        // returned.
        if (_spots.Count >= 3 || !IsInside(point)) return false;
        _spots.Add(point);
        RecalculateMarks();
        return true;
    }

    public void MoveSpot(int index, ThermalPoint point)
    {
        // Out-of-range indexes, outside points and moves to the same position do nothing and cause
        // no recalculation.
        if (index < 0 || index >= _spots.Count || !IsInside(point) || _spots[index].Equals(point)) return;
        _spots[index] = point;
        RecalculateMarks();
    }

    public void SetBox(ThermalBox box)
    {
        var clamped = ClampBox(box);
        // The comparison uses the clamped box, so a box dragged past the edges that clamps to the
        // current box causes no recalculation.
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
        RotateCore(clockwise, transformMarks: true);
        // A counterclockwise quarter adds 3, which equals subtracting 1 mod 4. For example,
        // rotation 0 becomes 3.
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
        // Clearing the deferred image keeps a frame with the old orientation from showing while
        // the new render is queued.
        if (_deferPreview) ThermalImage = null;
        RefreshRender();
    }

    public bool DeleteNearest(ThermalPoint point, double toleranceInThermalPixels)
    {
        var nearest = _spots.Select((spot, index) => new
        {
            index,
            distance = Math.Sqrt(Math.Pow(spot.X - point.X, 2) + Math.Pow(spot.Y - point.Y, 2))
        }).OrderBy(value => value.distance).FirstOrDefault();
        // Spots take priority over the box. The box is removed only when no spot lies within
        // tolerance, and the box check uses its edges inclusively.
        if (nearest is not null && nearest.distance <= toleranceInThermalPixels)
        {
            _spots.RemoveAt(nearest.index);
            RecalculateMarks();
            return true;
        }
        if (_box is { } box && point.X >= box.Left && point.X <= box.Right && point.Y >= box.Top && point.Y <= box.Bottom)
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
        if (!fromRealImage || RealImage is null)
        {
            return new ThermalPoint(
                Math.Clamp((int)Math.Round(x * (ThermalWidth - 1)), 0, ThermalWidth - 1),
                Math.Clamp((int)Math.Round(y * (ThermalHeight - 1)), 0, ThermalHeight - 1));
        }
        var displayX = x * RealImage.PixelWidth;
        var displayY = y * RealImage.PixelHeight;
        // When the thermal frame covers only the middle of the camera image, the camera coordinate
        // is mapped into that inset. Example: 1000×800 image, RealToIr 2, OffsetX 0. The inset is
        // 500 wide with left at 250. x = 0.5 gives displayX 500, so (500 − 250) / 500 = 0.5 in the
        // thermal image.
        if (RealToIr > 1)
        {
            var thermalWidth = RealImage.PixelWidth / RealToIr;
            var thermalHeight = RealImage.PixelHeight / RealToIr;
            var left = RealImage.PixelWidth / 2d + OffsetX - thermalWidth / 2d;
            var top = RealImage.PixelHeight / 2d + OffsetY - thermalHeight / 2d;
            x = (displayX - left) / thermalWidth;
            y = (displayY - top) / thermalHeight;
        }
        return new ThermalPoint(
            Math.Clamp((int)Math.Round(x * (ThermalWidth - 1)), 0, ThermalWidth - 1),
            Math.Clamp((int)Math.Round(y * (ThermalHeight - 1)), 0, ThermalHeight - 1));
    }

    public (double X, double Y) MapThermalToNormalized(ThermalPoint point, bool toRealImage)
    {
        // A one-pixel axis would divide by zero, so it maps to 0.
        var x = ThermalWidth <= 1 ? 0 : point.X / (double)(ThermalWidth - 1);
        var y = ThermalHeight <= 1 ? 0 : point.Y / (double)(ThermalHeight - 1);
        // At RealToIr ≤ 1 the two images share a frame, which matches the inverse mapping in
        // MapNormalizedToThermal.
        if (!toRealImage || RealImage is null || RealToIr <= 1)
            return (Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1));
        var thermalWidth = RealImage.PixelWidth / RealToIr;
        var thermalHeight = RealImage.PixelHeight / RealToIr;
        var left = RealImage.PixelWidth / 2d + OffsetX - thermalWidth / 2d;
        var top = RealImage.PixelHeight / 2d + OffsetY - thermalHeight / 2d;
        return (
            Math.Clamp((left + x * thermalWidth) / RealImage.PixelWidth, 0, 1),
            Math.Clamp((top + y * thermalHeight) / RealImage.PixelHeight, 0, 1));
    }

    public double? TemperatureAt(ThermalPoint point) => IsInside(point) ? Temperatures[point.Y, point.X] : null;

    public (ThermalPoint Hot, ThermalPoint Cold)? GetBoxExtrema()
    {
        EnsureBoxAnalysis();
        return _boxAnalysis is null ? null : (_boxAnalysis.Hot, _boxAnalysis.Cold);
    }

    private void EnsureBoxAnalysis()
    {
        // The cache is keyed on the array reference. RotateCore always creates a new array, so any
        // rotation forces a fresh analysis.
        if (ReferenceEquals(_analyzedTemperatures, Temperatures) && _analyzedBox == _box) return;
        _boxAnalysis = _box is { } box ? ThermalEvaluator.AnalyzeBox(Temperatures, box) : null;
        _analyzedTemperatures = Temperatures;
        _analyzedBox = _box;
    }

    private ThermalEvaluation EvaluateMarks()
    {
        EnsureBoxAnalysis();
        return ThermalEvaluator.EvaluateWithBoxStatistics(Temperatures, _spots, _boxAnalysis?.Statistics);
    }

    public BitmapSource RenderBaseThermal(bool includePreviewScaleBar = true, int minimumLongEdge = 960)
    {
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

    public byte[] ThermalPngBytes() => ThermalExportRenderer.RenderThermalPng(this, includeGrid: true);
    public byte[] CompositeJpegBytes() => ThermalExportRenderer.RenderCompositeJpeg(this);
    public byte[] RealPngBytes() => ThermalExportRenderer.RenderRealPng(this, includeRealMarks: true);

    public AlraTiaMetadata CreateSaveMetadata(string location)
    {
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
            _weatherRegionJson);
    }

    private string FormatSpot(int index) => index < _evaluation.SpotTemperatures.Count ? $"{_evaluation.SpotTemperatures[index]:0.0}" : "-";
    private bool IsInside(ThermalPoint point) => point.X >= 0 && point.X < ThermalWidth && point.Y >= 0 && point.Y < ThermalHeight;
    private ThermalBox ClampBox(ThermalBox box) => new(
        Math.Clamp(box.X1, 0, ThermalWidth - 1),
        Math.Clamp(box.Y1, 0, ThermalHeight - 1),
        Math.Clamp(box.X2, 0, ThermalWidth - 1),
        Math.Clamp(box.Y2, 0, ThermalHeight - 1));

    private void RecalculateMarks()
    {
        _evaluation = EvaluateMarks();
        MarksRevision++;
        foreach (var property in new[] { nameof(Spots), nameof(Box), nameof(Spot1), nameof(Spot2), nameof(Spot3), nameof(Difference), nameof(BoxMaximum), nameof(BoxMinimum), nameof(BoxAverage), nameof(BoxDifference), nameof(SpotDifferenceValue), nameof(BoxStats), nameof(SpotTemperatures), nameof(Grade), nameof(GradeValue), nameof(Opinion), nameof(ResultText), nameof(IsOpinionAutomatic) })
        {
            OnPropertyChanged(property);
        }
    }

    private void RefreshRender()
    {
        _renderRevision++;
        if (!_deferPreview)
        {
            ThermalImage = RenderBaseThermal();
            _completedRenderRevision = _renderRevision;
        }
        else if (_previewActive)
        {
            QueuePreview();
        }
        else
        {
            ThermalImage = null;
        }
    }

    /// <summary>
    /// async void, because the only caller is UI code that does not await. Every exception is
    /// caught below, so none escapes.
    /// </summary>
    private async void QueuePreview()
    {
        // A newer request cancels the older one. Only the latest token source is kept.
        _previewCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _previewCancellation = cancellation;
        var revision = _renderRevision;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Every input is copied into locals on the UI thread. The worker then never reads
        // view-model state that could change while it runs.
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
                // A frozen bitmap can be passed from the worker thread to the UI thread.
                if (!image.IsFrozen) image.Freeze();
                return image;
            }, cancellation.Token);
            // The result is dropped if it was cancelled, if the preview went inactive, or if
            // settings changed since it started. That keeps a stale frame from replacing a newer
            // one.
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
            // Only the current request reports an error. Failures from superseded renders are
            // ignored.
            if (!cancellation.IsCancellationRequested && revision == _renderRevision)
            {
                ThermalImage = null;
                PreviewError = "미리보기 생성 실패 · 사진을 다시 선택해 재시도";
                AppLog.Write(exception, "열화상 미리보기 생성 실패");
            }
        }
        finally
        {
            // The shared fields are cleared only if no newer request has replaced this one.
            // Otherwise this would turn off the newer request's rendering flag.
            if (ReferenceEquals(_previewCancellation, cancellation))
            {
                _previewCancellation = null;
                IsPreviewRendering = false;
            }
            cancellation.Dispose();
        }
    }

    private void SetAndRender<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (SetProperty(ref field, value, propertyName)) RefreshRender();
    }

    private void SetLiningStrength(double value)
    {
        var clamped = Math.Clamp(value, 0, 1);
        var enabled = clamped > 0;
        // The tolerance ignores float noise, so equal values do not trigger a redraw.
        if (Math.Abs(_liningStrength - clamped) < 0.000000001 && _lining == enabled) return;
        _liningStrength = clamped;
        _lining = enabled;
        OnPropertyChanged(nameof(LiningStrength));
        OnPropertyChanged(nameof(Lining));
        RefreshRender();
    }

    private void SetShadowStrength(double value)
    {
        var clamped = Math.Clamp(value, 0, 1);
        var enabled = clamped > 0;
        if (Math.Abs(_shadowStrength - clamped) < 0.000000001 && _shadow == enabled) return;
        _shadowStrength = clamped;
        _shadow = enabled;
        OnPropertyChanged(nameof(ShadowStrength));
        OnPropertyChanged(nameof(Shadow));
        RefreshRender();
    }

    private void NotifyOverlayAlignment()
    {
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

    /// <summary>
    /// Always assigns every value and returns whether anything differed, so the caller can decide
    /// whether to re-render. Palette and scale mode are not touched.
    /// </summary>
    private bool ApplyDefaultValues(AppSettings settings)
    {
        var liningStrength = settings.Lining ? Math.Clamp(settings.LiningStrength, 0, 1) : 0;
        var shadowStrength = settings.Shadow ? Math.Clamp(settings.ShadowStrength, 0, 1) : 0;
        var lining = liningStrength > 0;
        var shadow = shadowStrength > 0;
        var changed =
            _lining != lining ||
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
        foreach (var property in new[] { nameof(Lining), nameof(LiningStrength), nameof(LiningWidth), nameof(Shadow), nameof(ShadowStrength), nameof(ShadowMode), nameof(PreviewScaleBar) })
            OnPropertyChanged(property);
    }

    /// <summary>
    /// The new array has its dimensions swapped, [oldWidth, oldHeight]. Clockwise sends (x, y) to
    /// (oldHeight − 1 − y, x). Example: width 4, height 3, pixel (0, 0) lands at (2, 0).
    /// </summary>
    private void RotateCore(bool clockwise, bool transformMarks)
    {
        var oldHeight = ThermalHeight;
        var oldWidth = ThermalWidth;
        var rotated = new double[oldWidth, oldHeight];
        for (var y = 0; y < oldHeight; y++)
        {
            for (var x = 0; x < oldWidth; x++)
            {
                if (clockwise) rotated[x, oldHeight - 1 - y] = Temperatures[y, x];
                else rotated[oldWidth - 1 - x, y] = Temperatures[y, x];
            }
        }
        Temperatures = rotated;
        if (RealImage is not null)
        {
            var transformed = new TransformedBitmap(RealImage, new RotateTransform(clockwise ? 90 : -90));
            transformed.Freeze();
            RealImage = transformed;
        }
        var oldOffsetX = _offsetX;
        // The camera offset is rotated as a vector in the same direction as the pixels: clockwise
        // (x, y) becomes (−y, x).
        _offsetX = clockwise ? -_offsetY : _offsetY;
        _offsetY = clockwise ? oldOffsetX : -oldOffsetX;
        // Alignment, spots and box stay as they are when the caller says they are already in the
        // target frame.
        if (!transformMarks) return;

        var rotatedAlignment = new OverlayAlignmentOffsets(_overlayAlignmentX, _overlayAlignmentY).Rotate(clockwise);
        _overlayAlignmentX = rotatedAlignment.X;
        _overlayAlignmentY = rotatedAlignment.Y;
        ThermalPoint RotatePoint(ThermalPoint point) => clockwise
            ? new ThermalPoint(oldHeight - 1 - point.Y, point.X)
            : new ThermalPoint(point.Y, oldWidth - 1 - point.X);
        for (var index = 0; index < _spots.Count; index++)
            _spots[index] = RotatePoint(_spots[index]);
        if (_box is { } box)
        {
            // Both corners are rotated on their own, so X1/X2 and Y1/Y2 may swap order. Code that
            // reads the box uses Left/Right/Top/Bottom rather than assuming X1 < X2.
            var a = RotatePoint(new ThermalPoint(box.X1, box.Y1));
            var b = RotatePoint(new ThermalPoint(box.X2, box.Y2));
            _box = new ThermalBox(a.X, a.Y, b.X, b.Y);
        }
    }

    /// <summary>
    /// Unknown or missing saved names fall back to the default palette. The same holds for the
    /// other FromSaved mappings.
    /// </summary>
    private static string FromSavedPalette(string value) => value switch
    {
        "무지개(jet)" => "무지개",
        "흑백" or "화이트핫" => value,
        _ => "아이언보우"
    };

    private static string ToSavedPalette(string value) => value == "무지개" ? "무지개(jet)" : value;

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

    private static string FromSavedShadowMode(string value) => value == "invert" ? "반전 오버레이" : "그림자(밝기)";
    private static string ToSavedShadowMode(string value) => value == "반전 오버레이" ? "invert" : "shade";

    /// <summary>
    /// C# % keeps the sign of the dividend, so negative inputs are shifted up. For example, −1
    /// gives 3 and 5 gives 1.
    /// </summary>
    private static int NormalizeQuarterTurns(int value)
    {
        var normalized = value % 4;
        return normalized < 0 ? normalized + 4 : normalized;
    }
}
