/*
 * Shows a photo's thermal or real bitmap, optionally rotated by quarter turns, and turns mouse
 * gestures over it into edits of that photo's spots and box. The four dependency properties all
 * route to OnDisplayPropertyChanged, which re-subscribes to the view model when Photo changes and
 * then calls RefreshDisplay. View-model notifications then trigger redraws or message updates.
 * Display positions and thermal pixels are converted through GetImageRect, TryMap and ToDisplay.
 * Marks are rebuilt from scratch on MarksCanvas, with ScheduleMarks merging repeated requests into
 * one Render-priority pass, and spot labels are placed so they avoid rectangles already marked as
 * occupied.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using AlraTia.App.ViewModels;
using AlraTia.Core.Domain;
using AlraTia.Core.Services;

namespace AlraTia.App.Controls;

public partial class PointingSurface : UserControl
{
    /// <summary>
    /// A change to any of the four properties runs OnDisplayPropertyChanged, so each one refreshes
    /// the bitmap, the messages and the marks.
    /// </summary>
    public static readonly DependencyProperty PhotoProperty =
        DependencyProperty.Register(nameof(Photo), typeof(PhotoViewModel), typeof(PointingSurface),
            new PropertyMetadata(null, OnDisplayPropertyChanged));

    public static readonly DependencyProperty IsRealImageProperty =
        DependencyProperty.Register(nameof(IsRealImage), typeof(bool), typeof(PointingSurface),
            new PropertyMetadata(false, OnDisplayPropertyChanged));

    public static readonly DependencyProperty ShowMarksProperty =
        DependencyProperty.Register(nameof(ShowMarks), typeof(bool), typeof(PointingSurface),
            new PropertyMetadata(true, OnDisplayPropertyChanged));

    /// <summary>
    /// The raw value is stored as given. RefreshDisplay, DrawMarks and the right-click handler pass
    /// it through QuarterTurnTransform.Normalize, while TryMap and ToDisplay hand it to
    /// QuarterTurnTransform as it is.
    /// </summary>
    public static readonly DependencyProperty DisplayQuarterTurnsProperty =
        DependencyProperty.Register(nameof(DisplayQuarterTurns), typeof(int), typeof(PointingSurface),
            new PropertyMetadata(0, OnDisplayPropertyChanged));

    /// <summary>
    /// Gesture state: a null _mouseDown means no left-button gesture is in progress. _candidateSpot
    /// is the index of the spot hit at press time, or -1. _moved becomes true once the drag passes
    /// 6 px and stays true until ResetGesture.
    /// </summary>
    private Point? _mouseDown;
    private ThermalPoint? _thermalDown;
    private int _candidateSpot = -1;
    private bool _moved;

    /// <summary>
    /// Kept apart from Photo so the handler can still be detached from the old instance after the
    /// dependency property already holds the new one.
    /// </summary>
    private PhotoViewModel? _subscribedPhoto;
    /// <summary>
    /// True from the moment a DrawMarks pass is queued on the dispatcher until that pass starts.
    /// </summary>
    private bool _marksQueued;

    public PointingSurface()
    {
        InitializeComponent();
        // 최초 로드 시점엔 레이아웃이 확정되지 않았을 수 있으므로, 크기가 정해질 때 마커를 다시 그린다.
        SizeChanged += (_, _) => ScheduleMarks();
        // The handler is attached only while the control is loaded, so an unloaded control is not
        // kept referenced through the view model's event.
        Loaded += (_, _) => SubscribeToPhoto();
        Unloaded += (_, _) => UnsubscribeFromPhoto();
    }

    public PhotoViewModel? Photo
    {
        get => (PhotoViewModel?)GetValue(PhotoProperty);
        set => SetValue(PhotoProperty, value);
    }

    public bool IsRealImage
    {
        get => (bool)GetValue(IsRealImageProperty);
        set => SetValue(IsRealImageProperty, value);
    }

    public bool ShowMarks
    {
        get => (bool)GetValue(ShowMarksProperty);
        set => SetValue(ShowMarksProperty, value);
    }

    public int DisplayQuarterTurns
    {
        get => (int)GetValue(DisplayQuarterTurnsProperty);
        set => SetValue(DisplayQuarterTurnsProperty, value);
    }

    private static void OnDisplayPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs args)
    {
        var surface = (PointingSurface)source;
        // While unloaded, only the old subscription is dropped; the Loaded handler subscribes
        // later.
        if (ReferenceEquals(args.Property, PhotoProperty))
        {
            surface.UnsubscribeFromPhoto();
            if (surface.IsLoaded)
            {
                surface.SubscribeToPhoto();
            }
        }
        surface.RefreshDisplay();
    }

    private void SubscribeToPhoto()
    {
        // Prevents attaching the handler twice when both Loaded and the property callback try to
        // subscribe the same instance.
        if (ReferenceEquals(_subscribedPhoto, Photo))
        {
            return;
        }

        UnsubscribeFromPhoto();
        _subscribedPhoto = Photo;
        if (_subscribedPhoto is not null)
        {
            _subscribedPhoto.PropertyChanged += Photo_OnPropertyChanged;
        }
    }

    private void UnsubscribeFromPhoto()
    {
        if (_subscribedPhoto is not null)
        {
            _subscribedPhoto.PropertyChanged -= Photo_OnPropertyChanged;
            _subscribedPhoto = null;
        }
    }

    /// <summary>
    /// A bitmap change matters only for the bitmap currently shown; for example, a RealImage change
    /// is ignored while the thermal view is active. Dispatcher.Invoke runs RefreshDisplay on the
    /// control's thread and blocks the raiser until it finishes.
    /// </summary>
    private void Photo_OnPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(PhotoViewModel.MarksRevision))
        {
            ScheduleMarks();
        }
        else if ((!IsRealImage && args.PropertyName == nameof(PhotoViewModel.ThermalImage))
                 || (IsRealImage && args.PropertyName == nameof(PhotoViewModel.RealImage)))
        {
            Dispatcher.Invoke(RefreshDisplay);
        }
        else if (args.PropertyName is nameof(PhotoViewModel.IsPreviewRendering) or nameof(PhotoViewModel.PreviewError))
        {
            UpdatePreviewMessage();
        }
    }

    private void ScheduleMarks()
    {
        // Several requests in a row, such as a size change plus a marks revision, produce a single
        // DrawMarks call. The flag is cleared before drawing, so a request made while drawing
        // queues another pass.
        if (_marksQueued)
        {
            return;
        }

        _marksQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _marksQueued = false;
            // The control can be unloaded between queueing and running.
            if (IsLoaded)
            {
                DrawMarks();
            }
        }, System.Windows.Threading.DispatcherPriority.Render);
    }

    private void UpdatePreviewMessage()
    {
        // Message precedence: no photo first, then real-image mode, then a non-empty preview
        // error, then the pending text. RefreshDisplay makes this text visible only when no bitmap
        // is shown.
        EmptyText.Text = Photo is null
            ? "사진을 선택해주세요"
            : IsRealImage
                ? "실화상이 없는 사진입니다"
                : Photo.PreviewError.Length > 0
                    ? Photo.PreviewError
                    : "미리보기 준비 중...";
        // The refresh notice appears only in thermal mode while the photo reports rendering.
        PreviewStateText.Text = IsRealImage || !(Photo?.IsPreviewRendering ?? false)
            ? string.Empty
            : "미리보기 갱신 중...";
    }

    private void RefreshDisplay()
    {
        // With one quarter turn, the bitmap is wrapped in a 90° TransformedBitmap whose PixelWidth
        // and PixelHeight are swapped. GetImageRect therefore fits the rotated shape. Freezing
        // makes the wrapper read-only.
        BitmapSource? source = IsRealImage ? Photo?.RealImage : Photo?.ThermalImage;
        int quarterTurns = QuarterTurnTransform.Normalize(DisplayQuarterTurns);
        if (source is not null && quarterTurns != 0)
        {
            var rotated = new TransformedBitmap(
                source,
                new RotateTransform(quarterTurns * 90));
            rotated.Freeze();
            source = rotated;
        }

        PhotoImage.Source = source;
        EmptyText.Visibility = PhotoImage.Source is null ? Visibility.Visible : Visibility.Collapsed;
        UpdatePreviewMessage();
        ScheduleMarks();
    }

    private Rect GetImageRect()
    {
        // Fits the bitmap uniformly and centers it in the control's actual size. Example: a
        // 1000×600 control and a 320×240 bitmap give scale min(3.125, 2.5)=2.5, size 800×600 and
        // Left (1000−800)/2=100. Mapping is correct only while PhotoImage is laid out this same
        // way over the control.
        if (PhotoImage.Source is not BitmapSource source || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return Rect.Empty;
        }

        double scale = Math.Min(ActualWidth / source.PixelWidth, ActualHeight / source.PixelHeight);
        double width = source.PixelWidth * scale;
        double height = source.PixelHeight * scale;
        return new Rect((ActualWidth - width) / 2, (ActualHeight - height) / 2, width, height);
    }

    /// <summary>
    /// Without clampToImage, points in the letterbox margin fail, so presses and hover there are
    /// ignored. With it, the point is pinned to the nearest image edge so a drag leaving the image
    /// still updates. Example: Left 100, Width 800 and X 500 give visibleX 0.5. These fractions are
    /// in the rotated frame; Inverse turns them back before the view model maps them to thermal
    /// pixels.
    /// </summary>
    private bool TryMap(Point displayPoint, out ThermalPoint thermalPoint, bool clampToImage = false)
    {
        thermalPoint = default;
        var imageRect = GetImageRect();
        if (Photo is null || imageRect.IsEmpty || (!clampToImage && !imageRect.Contains(displayPoint)))
        {
            return false;
        }

        double visibleX = Math.Clamp((displayPoint.X - imageRect.Left) / imageRect.Width, 0, 1);
        double visibleY = Math.Clamp((displayPoint.Y - imageRect.Top) / imageRect.Height, 0, 1);
        (double normalizedX, double normalizedY) = QuarterTurnTransform.Inverse(
            visibleX, visibleY, DisplayQuarterTurns);
        thermalPoint = Photo.MapNormalizedToThermal(normalizedX, normalizedY, IsRealImage);
        return true;
    }

    /// <summary>
    /// Reverse of TryMap: thermal point to unrotated fraction, rotated by Forward, then scaled into
    /// the image rectangle. Returns (0,0) when there is no photo or image area.
    /// </summary>
    private Point ToDisplay(ThermalPoint point)
    {
        var imageRect = GetImageRect();
        if (Photo is null || imageRect.IsEmpty)
        {
            return default;
        }

        (double normalizedX, double normalizedY) = Photo.MapThermalToNormalized(point, IsRealImage);
        (double visibleX, double visibleY) = QuarterTurnTransform.Forward(
            normalizedX, normalizedY, DisplayQuarterTurns);
        return new Point(
            imageRect.Left + visibleX * imageRect.Width,
            imageRect.Top + visibleY * imageRect.Height);
    }

    /// <summary>
    /// Tolerance is in display units. The strict less-than keeps the lowest index on ties, and -1
    /// means no spot lies within tolerance.
    /// </summary>
    private int FindNearestSpot(Point displayPoint, double tolerance = 13)
    {
        if (Photo is null)
        {
            return -1;
        }

        int best = -1;
        double bestDistance = double.MaxValue;
        for (int index = 0; index < Photo.Spots.Count; index++)
        {
            double distance = (ToDisplay(Photo.Spots[index]) - displayPoint).Length;
            if (distance < bestDistance && distance <= tolerance)
            {
                best = index;
                bestDistance = distance;
            }
        }
        return best;
    }

    private void Surface_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs args)
    {
        // Presses outside the image are left unhandled so they continue routing.
        Point point = args.GetPosition(Surface);
        if (!TryMap(point, out ThermalPoint thermalPoint))
        {
            return;
        }

        Focus();
        _mouseDown = point;
        _thermalDown = thermalPoint;
        _candidateSpot = FindNearestSpot(point);
        _moved = false;
        // Capture keeps move and release events arriving after the pointer leaves Surface
        // mid-drag.
        Surface.CaptureMouse();
        args.Handled = true;
    }

    private void Surface_OnMouseMove(object sender, MouseEventArgs args)
    {
        Point point = args.GetPosition(Surface);
        // The hover readout updates whether or not a gesture is active, for example "X 12  Y 34  ·
        // 36.5 °C". It is cleared when TemperatureAt returns null.
        if (TryMap(point, out ThermalPoint thermal) && Photo is not null)
        {
            double? temperature = Photo.TemperatureAt(thermal);
            Photo.CursorText = temperature is { } value
                ? $"X {thermal.X}  Y {thermal.Y}  ·  {value:0.0} °C"
                : string.Empty;
        }

        if (_mouseDown is not { } downPoint || args.LeftButton != MouseButtonState.Pressed || Photo is null)
        {
            return;
        }

        double distance = (point - downPoint).Length;
        // A 6 px dead zone lets a jittery click stay a click. Once it is exceeded, _moved stays
        // true even if the pointer returns near the start.
        if (!_moved && distance < 6)
        {
            return;
        }

        _moved = true;
        if (!TryMap(point, out thermal, clampToImage: true))
        {
            return;
        }

        // A press on a spot drags that spot live. Otherwise a dashed rectangle previews the box
        // from the press point, and nothing is committed until release.
        if (_candidateSpot >= 0)
        {
            Photo.MoveSpot(_candidateSpot, thermal);
        }
        else if (_thermalDown is { } start)
        {
            DrawBoxPreview(start, thermal);
        }
    }

    private void Surface_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs args)
    {
        if (_mouseDown is null || Photo is null)
        {
            ResetGesture();
            return;
        }

        Point point = args.GetPosition(Surface);
        // Release outcomes: pressed off any spot and moved, the box spans press to release;
        // pressed off any spot without moving, a spot is added at the release point. When pressed
        // on a spot, AddSpot runs only if the pointer did not move, because a moved spot was
        // already updated during the drag.
        if (TryMap(point, out ThermalPoint current, clampToImage: true))
        {
            if (_candidateSpot >= 0)
            {
                if (!_moved)
                {
                    Photo.AddSpot(current);
                }
            }
            else if (_moved && _thermalDown is { } start)
            {
                Photo.SetBox(new ThermalBox(start.X, start.Y, current.X, current.Y));
            }
            else
            {
                Photo.AddSpot(current);
            }
        }

        // ResetGesture redraws the marks, which also wipes any box preview.
        ResetGesture();
        args.Handled = true;
    }

    private void Surface_OnMouseRightButtonDown(object sender, MouseButtonEventArgs args)
    {
        if (Photo is null || !TryMap(args.GetPosition(Surface), out ThermalPoint point))
        {
            return;
        }

        var imageRect = GetImageRect();
        double tolerance = 8;
        if (!imageRect.IsEmpty)
        {
            // Converts the 13-unit display tolerance into thermal pixels, swapping axes for odd
            // turns because the displayed rectangle is then rotated. Example: a 320×240 thermal
            // image shown at 800×600 gives scale 0.4 and tolerance 5.2, with a floor of 3.
            double scale = QuarterTurnTransform.Normalize(DisplayQuarterTurns) % 2 == 0
                ? Math.Max(Photo.ThermalWidth / imageRect.Width, Photo.ThermalHeight / imageRect.Height)
                : Math.Max(Photo.ThermalWidth / imageRect.Height, Photo.ThermalHeight / imageRect.Width);
            tolerance = Math.Max(3, 13 * scale);
        }

        Photo.DeleteNearest(point, tolerance);
        args.Handled = true;
    }

    private void Surface_OnMouseLeave(object sender, MouseEventArgs args)
    {
        // Keeps the last readout while the left button is held, since a captured drag can cross
        // the edge.
        if (Photo is not null && args.LeftButton != MouseButtonState.Pressed)
        {
            Photo.CursorText = string.Empty;
        }
    }

    private void ResetGesture()
    {
        Surface.ReleaseMouseCapture();
        _mouseDown = null;
        _thermalDown = null;
        _candidateSpot = -1;
        _moved = false;
        DrawMarks();
    }

    private void DrawMarks()
    {
        // Clearing first means hiding marks or removing the photo leaves the canvas empty.
        MarksCanvas.Children.Clear();
        if (!ShowMarks || Photo is null)
        {
            return;
        }

        var imageRect = GetImageRect();
        if (imageRect.IsEmpty)
        {
            return;
        }

        // Areas spot labels must avoid: the scale-bar strip, a 28×28 square around each cross, and
        // the box label. Every cross is registered before any label is placed, so no label covers
        // a later spot's cross.
        var occupiedLabelRects = new List<Rect>();
        if (!IsRealImage && Photo.PreviewScaleBar)
        {
            int quarterTurns = QuarterTurnTransform.Normalize(DisplayQuarterTurns);
            // The strip is 9.5% of the image's unrotated width, minimum 48, and follows the
            // rotation: right edge at 0 turns, bottom at 1, left at 2, top at 3. Example: 800
            // wide, no turn gives a 76-wide strip on the right. It is only reserved here, not
            // drawn.
            double barSize = Math.Max(48, (quarterTurns % 2 == 0 ? imageRect.Width : imageRect.Height) * 0.095);
            var scaleRect = quarterTurns switch
            {
                1 => new Rect(imageRect.Left, imageRect.Bottom - barSize, imageRect.Width, barSize),
                2 => new Rect(imageRect.Left, imageRect.Top, barSize, imageRect.Height),
                3 => new Rect(imageRect.Left, imageRect.Top, imageRect.Width, barSize),
                _ => new Rect(imageRect.Right - barSize, imageRect.Top, barSize, imageRect.Height)
            };
            occupiedLabelRects.Add(scaleRect);
        }

        foreach (var spot in Photo.Spots)
        {
            var point = ToDisplay(spot);
            const double arm = 14;
            occupiedLabelRects.Add(new Rect(point.X - arm, point.Y - arm, arm * 2, arm * 2));
        }

        if (Photo.Box is { } box)
        {
            AddBox(box, Brushes.Yellow, 2, new DoubleCollection { 6, 4 });
            var topLeft = ToDisplay(new ThermalPoint(box.Left, box.Top));
            var bottomRight = ToDisplay(new ThermalPoint(box.Right, box.Bottom));
            var areaRect = new Rect(topLeft, bottomRight);
            var areaLabel = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(220, 10, 14, 20)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 2, 5, 2),
                Child = new TextBlock
                {
                    Text = "Bx1",
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.SemiBold
                }
            };
            // An unconstrained Measure yields the natural DesiredSize before layout, which the
            // placement below needs.
            areaLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double hostedBoxLeft = imageRect.Left + 3;
            double hostedBoxRight = imageRect.Right;
            // Math.Clamp throws when min exceeds max, so Math.Max keeps the upper bound at least
            // the lower one when the label is wider than the image.
            double hostedBoxLabelLeft = Math.Clamp(
                areaRect.Left + 6,
                hostedBoxLeft,
                Math.Max(hostedBoxLeft, hostedBoxRight - areaLabel.DesiredSize.Width - 3));

            double hostedBoxTop = imageRect.Top + 3;
            double hostedBoxBottom = imageRect.Bottom;
            // The lowest top that still keeps the label 3 px above the image bottom.
            double hostedBoxLabelTop = Math.Max(
                hostedBoxTop,
                hostedBoxBottom - areaLabel.DesiredSize.Height - 3);

            double aboveBoxTop = areaRect.Top - areaLabel.DesiredSize.Height - 6;
            double insideBoxTop = areaRect.Top + 2 + 6;
            double belowBoxTop = areaRect.Bottom + 2 + 6;
            double boxHeight = Math.Max(0, areaRect.Bottom - areaRect.Top);
            // Preference order: above the box if that stays inside the image, then inside its top
            // if the box is at least label height plus 14 tall, then below if it still fits, else
            // clamped. Example: label 20 high, box top at image top+10 gives above = top−16, which
            // fails; a box of 34 or taller then puts the label at top+18.
            double boxLabelTop = aboveBoxTop >= hostedBoxTop
                ? aboveBoxTop
                : boxHeight >= areaLabel.DesiredSize.Height + 12 + 2
                    ? insideBoxTop
                    : belowBoxTop <= hostedBoxLabelTop
                        ? belowBoxTop
                        : Math.Clamp(aboveBoxTop, hostedBoxTop, hostedBoxLabelTop);
            Canvas.SetLeft(areaLabel, hostedBoxLabelLeft);
            Canvas.SetTop(areaLabel, boxLabelTop);
            MarksCanvas.Children.Add(areaLabel);
            var areaLabelRect = new Rect(
                hostedBoxLabelLeft, boxLabelTop,
                areaLabel.DesiredSize.Width, areaLabel.DesiredSize.Height);
            // The inflated rectangle keeps spot labels a few units clear of the box label.
            areaLabelRect.Inflate(3, 2);
            occupiedLabelRects.Add(areaLabelRect);

            // Hot gets a red triangle pointing down at the point and cold a blue one pointing up.
            // They are drawn only while a box exists and GetBoxExtrema returns a value.
            if (Photo.GetBoxExtrema() is { } extrema)
            {
                AddPointer(extrema.Hot, true, Brushes.Red);
                AddPointer(extrema.Cold, false, Brushes.DodgerBlue);
            }
        }

        // Each label records its rectangle, so earlier spots get first pick of free positions.
        for (int index = 0; index < Photo.Spots.Count; index++)
        {
            AddSpot(Photo.Spots[index], index, 11, occupiedLabelRects);
        }
    }

    private void AddSpot(ThermalPoint thermalPoint, int spotIndex, double arm,
                         ICollection<Rect> occupiedLabelRects)
    {
        var point = ToDisplay(thermalPoint);
        AddCross(point, arm, Brushes.White, 2.2);

        // Without a temperature the label is just the number, such as "Sp1".
        double? temperature = Photo?.TemperatureAt(thermalPoint);
        string text = temperature is { } value
            ? $"Sp{spotIndex + 1}  {value:0.0}°C"
            : $"Sp{spotIndex + 1}";
        var label = CreateOutlinedLabel(text, 15);
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        var imageRect = GetImageRect();
        double width = label.DesiredSize.Width;
        double height = label.DesiredSize.Height;
        const double separation = 5;
        // Eight candidates: right, left, above, below, then the four diagonals, each 5 units
        // beyond the cross arm. Each is then clamped into the image, which can push it back over
        // the cross; the cross's reserved square then rules it out.
        var candidates = new[]
        {
            new Rect(point.X + arm + separation, point.Y - height / 2, width, height),
            new Rect(point.X - arm - separation - width, point.Y - height / 2, width, height),
            new Rect(point.X - width / 2, point.Y - arm - separation - height, width, height),
            new Rect(point.X - width / 2, point.Y + arm + separation, width, height),
            new Rect(point.X + arm + separation, point.Y - arm - separation - height, width, height),
            new Rect(point.X - arm - separation - width, point.Y - arm - separation - height, width, height),
            new Rect(point.X + arm + separation, point.Y + arm + separation, width, height),
            new Rect(point.X - arm - separation - width, point.Y + arm + separation, width, height)
        }.Select(candidate => ClampLabelRect(candidate, imageRect)).ToArray();

        // Picks the free candidate nearest the spot. If none is free, it picks the one with the
        // least total overlap, then the nearest. OrderBy is stable, so exact ties keep list order,
        // right side first.
        var chosen = candidates
            .Where(candidate => occupiedLabelRects.All(occupied => !occupied.IntersectsWith(candidate)))
            .OrderBy(candidate => DistanceFromPoint(candidate, point))
            .Select(candidate => (Rect?)candidate)
            .FirstOrDefault()
                     ?? candidates.OrderBy(candidate => occupiedLabelRects.Sum(
                         occupied => OverlapArea(candidate, occupied)))
                         .ThenBy(candidate => DistanceFromPoint(candidate, point))
                         .First();

        Canvas.SetLeft(label, chosen.Left);
        Canvas.SetTop(label, chosen.Top);
        MarksCanvas.Children.Add(label);
        // Inflating after placing the label leaves a margin for the labels placed after it.
        chosen.Inflate(3, 2);
        occupiedLabelRects.Add(chosen);
    }

    /// <summary>
    /// Text is turned into geometry and drawn twice: black fill plus stroke underneath as a halo,
    /// then white fill on top. Outline width is 8.5% of line height with a minimum of 1.5, so a
    /// height of 20 gives 1.7. The geometry is inset by that width so the stroke is not clipped,
    /// and the Grid ignores hit tests so clicks reach the surface.
    /// </summary>
    private FrameworkElement CreateOutlinedLabel(string text, double fontSize)
    {
        var typeface = new Typeface(
            new FontFamily("Malgun Gothic"),
            FontStyles.Normal,
            FontWeights.Bold,
            FontStretches.Normal);
        var formatted = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSize,
            Brushes.White,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        double outlineThickness = Math.Max(1.5, formatted.Height * 0.085);
        double inset = outlineThickness + 1;
        var geometry = formatted.BuildGeometry(new Point(inset, inset));
        geometry.Freeze();
        double width = Math.Ceiling(formatted.WidthIncludingTrailingWhitespace + inset * 2);
        double height = Math.Ceiling(formatted.Height + inset * 2);

        return new Grid
        {
            Width = width,
            Height = height,
            IsHitTestVisible = false,
            Children =
            {
                new Path
                {
                    Data = geometry,
                    Fill = Brushes.Black,
                    Stroke = Brushes.Black,
                    StrokeThickness = outlineThickness,
                    SnapsToDevicePixels = true
                },
                new Path
                {
                    Data = geometry,
                    Fill = Brushes.White,
                    SnapsToDevicePixels = true
                }
            }
        };
    }

    /// <summary>
    /// Math.Max keeps the clamp range valid when the label is larger than the image; the label is
    /// then pinned at the left or top margin.
    /// </summary>
    private static Rect ClampLabelRect(Rect label, Rect image)
    {
        double margin = 3;
        double left = image.Left + margin;
        double top = image.Top + margin;
        double maxLeft = Math.Max(left, image.Right - label.Width - margin);
        double maxTop = Math.Max(top, image.Bottom - label.Height - margin);
        return new Rect(
            Math.Clamp(label.X, left, maxLeft),
            Math.Clamp(label.Y, top, maxTop),
            label.Width,
            label.Height);
    }

    private static double OverlapArea(Rect first, Rect second)
    {
        // Rect.Intersect returns Rect.Empty for disjoint rectangles, and Empty's sizes are not
        // usable as an area.
        var intersection = Rect.Intersect(first, second);
        if (intersection.IsEmpty)
        {
            return 0;
        }

        return intersection.Width * intersection.Height;
    }

    /// <summary>
    /// Distance from the point to the rectangle's nearest edge, zero when inside. Example: Left
    /// 120, Right 180 and X 100 give dx 20.
    /// </summary>
    private static double DistanceFromPoint(Rect rectangle, Point point)
    {
        double dx = Math.Max(rectangle.Left - point.X, Math.Max(0, point.X - rectangle.Right));
        double dy = Math.Max(rectangle.Top - point.Y, Math.Max(0, point.Y - rectangle.Bottom));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private void AddCross(
        Point center,
        double arm,
        Brush brush,
        double thickness)
    {
        // Two separate unfilled, open strokes form the plus sign. The black copy is 3 units
        // thicker and is added first so it shows as an outline.
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(new Point(center.X - arm, center.Y), false, false);
            ctx.LineTo(new Point(center.X + arm, center.Y), true, false);
            ctx.BeginFigure(new Point(center.X, center.Y - arm), false, false);
            ctx.LineTo(new Point(center.X, center.Y + arm), true, false);
        }
        geometry.Freeze();

        MarksCanvas.Children.Add(new Path
        {
            Data = geometry,
            Stroke = Brushes.Black,
            StrokeThickness = thickness + 3,
            StrokeStartLineCap = PenLineCap.Square,
            StrokeEndLineCap = PenLineCap.Square,
            StrokeLineJoin = PenLineJoin.Round,
            SnapsToDevicePixels = true
        });

        MarksCanvas.Children.Add(new Path
        {
            Data = geometry,
            Stroke = brush,
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Square,
            StrokeEndLineCap = PenLineCap.Square,
            StrokeLineJoin = PenLineJoin.Round,
            SnapsToDevicePixels = true
        });
    }

    private void AddBox(ThermalBox box, Brush brush, double thickness, DoubleCollection? dash = null)
    {
        var topLeft = ToDisplay(new ThermalPoint(box.Left, box.Top));
        var bottomRight = ToDisplay(new ThermalPoint(box.Right, box.Bottom));
        // Abs and Min keep the rectangle correct when rotation or an up-left drag swaps the
        // corners. The 1-unit minimum keeps a zero-area box visible.
        var rect = new Rectangle
        {
            Width = Math.Max(1, Math.Abs(bottomRight.X - topLeft.X)),
            Height = Math.Max(1, Math.Abs(bottomRight.Y - topLeft.Y)),
            Stroke = brush,
            StrokeThickness = thickness,
            StrokeDashArray = dash
        };
        Canvas.SetLeft(rect, Math.Min(topLeft.X, bottomRight.X));
        Canvas.SetTop(rect, Math.Min(topLeft.Y, bottomRight.Y));
        MarksCanvas.Children.Add(rect);
    }

    private void AddPointer(ThermalPoint thermalPoint, bool downward, Brush fill)
    {
        var point = ToDisplay(thermalPoint);
        // The tip sits on the point with a 20-unit base 10 units away, above the tip when downward
        // and below it otherwise.
        var polygon = new Polygon
        {
            Fill = fill,
            Stroke = Brushes.Black,
            StrokeThickness = 2,
            Points = downward
                ? new PointCollection { point, new(point.X - 10, point.Y - 10), new(point.X + 10, point.Y - 10) }
                : new PointCollection { point, new(point.X - 10, point.Y + 10), new(point.X + 10, point.Y + 10) }
        };
        MarksCanvas.Children.Add(polygon);
    }

    private void DrawBoxPreview(ThermalPoint start, ThermalPoint end)
    {
        // Each drag move rebuilds every mark and then overlays the blue preview, so the previous
        // preview never lingers.
        DrawMarks();
        var box = new ThermalBox(start.X, start.Y, end.X, end.Y);
        AddBox(box, Brushes.DeepSkyBlue, 2, new DoubleCollection { 4, 3 });
    }
}
