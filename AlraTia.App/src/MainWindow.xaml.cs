/*
 * Connects the window's controls to MainViewModel, the selected PhotoViewModel and the licence
 * session, and catches failures from its async void handlers so they are shown as dialogs instead
 * of reaching the dispatcher. Photos come in through the file dialog, a file drop or a retry, and
 * all three go through LoadPhotosAsync. The list is reordered by a drag that runs through three
 * handlers: mouse down records the start, mouse move starts the drag, and the drop computes the
 * target index, with _dragStart and _pressedSelectedRow carrying the press between them. Display
 * changes, target name pasting and report export act on the selection that SelectedPhotos gives.
 * Closing takes two passes, tracked by _closing and _closeConfirmed, so the window waits for the
 * running operation to end.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using AlraTia.App.Services;
using AlraTia.App.ViewModels;
using MelleRel.Licensing;
using MelleRel.Licensing.Templates;

namespace AlraTia.App;

/// <summary>
/// The main window: each control hands its job to MainViewModel, the selected PhotoViewModel or
/// the licence session; the window itself holds no state of the work.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly OnlineLicenseSession _session;
    /// <summary>
    /// Set once the user has agreed to close; further close attempts during the wait are cancelled
    /// without asking again.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Set only after the operation has ended and resources are released; the second Close then
    /// passes through OnClosing unchanged.
    /// </summary>
    private bool _closeConfirmed;
    /// <summary>
    /// List-relative point of a left press on a row outside a text box; null when no drag may
    /// start, and cleared as soon as a drag begins.
    /// </summary>
    private Point? _dragStart;
    /// <summary>
    /// An already selected row pressed with no modifier keys; the mouse-up handler narrows the
    /// selection to it unless a drag took over.
    /// </summary>
    private ListViewItem? _pressedSelectedRow;

    public MainWindow(MainViewModel viewModel, OnlineLicenseSession session)
    {
        _viewModel = viewModel;
        _session = session;
        // Named controls such as GradeBox are assigned inside InitializeComponent, so they can be
        // used only after this call.
        InitializeComponent();
        // Labels in the enum's order: automatic first, then the manual grades.
        GradeBox.ItemsSource = Enum.GetValues<PhotoGradeSelection>()
            .Zip(new[] { "자동", "적합", "요주의", "부적합" },
                (value, label) => new KeyValuePair<PhotoGradeSelection, string>(value, label))
            .ToArray();
        // Zip pairs values and labels by position and stops at the shorter sequence, so an enum
        // value past the fourth label gets no entry.
        DataContext = _viewModel;
        // Removed again in OnClosing once the work has ended, so a late warning opens no dialog on
        // a closing window.
        _viewModel.SettingsWarning += ViewModel_OnSettingsWarning;
        // A warning gathered while settings were read at startup is shown once, after the window
        // has loaded.
        Loaded += (_, _) =>
        {
            if (_viewModel.StartupSettingsWarning is { } warning)
            {
                Show("설정", warning, AppMessageDialogKind.Warning);
            }
        };
    }

    /// <summary>
    /// Every dialog goes through here with this window as owner; the result matters only for
    /// confirmations.
    /// </summary>
    private AppMessageDialogResult Show(string title, string message, AppMessageDialogKind kind) =>
        AppMessageDialog.Show(this, title, message, kind);

    /// <summary>
    /// BeginInvoke queues the modal dialog and returns at once, so the code that raised the event
    /// is not held up while the dialog is open.
    /// </summary>
    private void ViewModel_OnSettingsWarning(string message)
    {
        // Settings are written on a timer tick; the warning is shown after the current work.
        Dispatcher.BeginInvoke(() => Show("설정 저장", message, AppMessageDialogKind.Warning));
    }

    /// <summary>
    /// Falls back to the current photo when the list has no multi-selection. Two rows selected
    /// gives those two; none selected but a current photo gives a one-element array; the result is
    /// empty only when both are missing.
    /// </summary>
    private IReadOnlyList<PhotoViewModel> SelectedPhotos()
    {
        var selected = PhotoList.SelectedItems.Cast<PhotoViewModel>().ToArray();
        return selected.Length > 0 || _viewModel.SelectedPhoto is null ? selected : new[] { _viewModel.SelectedPhoto };
    }

    private async void AddPhotos_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "열화상 사진 추가",
            Filter = "열화상 사진 (*.jpg;*.jpeg;*.is2)|*.jpg;*.jpeg;*.is2",
            Multiselect = true
        };
        // A cancelled dialog gives false, and nothing is loaded.
        if (dialog.ShowDialog(this) == true)
        {
            await LoadPhotosAsync(dialog.FileNames);
        }
    }

    private async void Window_OnDrop(object sender, DragEventArgs e)
    {
        // The photo-array format is the one PhotoList_OnPreviewMouseMove puts on the drag. It is
        // checked first, so a move inside the list is never treated as a file drop.
        if (e.Data.GetData(typeof(PhotoViewModel[])) is PhotoViewModel[] moving)
        {
            // Dropped on a row, the photos go before it; anywhere else, to the end of the list.
            var target = e.OriginalSource is DependencyObject source
                && ItemsControl.ContainerFromElement(PhotoList, source) is ListViewItem row
                ? PhotoList.ItemContainerGenerator.IndexFromContainer(row)
                : _viewModel.Photos.Count;
            // Example: a drop on the row at index 3 passes 3; a drop below the last row or outside
            // the list passes Photos.Count.
            _viewModel.MovePhotos(moving, target);
        }
        else if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            // File.Exists is false for folders and for paths that no longer exist, so they are
            // dropped; the array can end up empty.
            await LoadPhotosAsync(paths.Where(File.Exists).ToArray());
        }
    }

    private async void Retry_OnClick(object sender, RoutedEventArgs e)
    {
        await LoadPhotosAsync(_viewModel.RetryPaths);
    }

    /// <summary>
    /// Shared by the add, drop and retry paths. An exception is logged, shown as an error and skips
    /// the summary. Otherwise a non-empty LastLoadSummary means some files failed to load, and a
    /// warning lists them.
    /// </summary>
    private async Task LoadPhotosAsync(IReadOnlyList<string> paths)
    {
        try
        {
            await _viewModel.AddPhotosAsync(paths);
        }
        catch (Exception exception)
        {
            AppLog.Write(exception, "사진 불러오기 실패");
            Show("사진 불러오기", exception.Message, AppMessageDialogKind.Error);
            return;
        }
        if (_viewModel.LastLoadSummary.Length > 0)
        {
            Show("사진 불러오기", "불러오지 못한 사진이 있습니다." + Environment.NewLine + Environment.NewLine + _viewModel.LastLoadSummary,
                AppMessageDialogKind.Warning);
        }
    }

    private void PhotoList_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A press on a row, outside its name box, may start moving the selected photos.
        var row = e.OriginalSource is DependencyObject source && !IsInsideTextBox(source)
            ? ItemsControl.ContainerFromElement(PhotoList, source) as ListViewItem
            : null;
        // A press outside any row, or inside a name box, clears the drag start, so a later move
        // starts no drag.
        _dragStart = row is null ? null : e.GetPosition(PhotoList);
        // A plain press on a selected row keeps the selection, so a drag moves every selected
        // photo; released without a drag, it selects that row alone.
        _pressedSelectedRow = row is { IsSelected: true } && Keyboard.Modifiers == ModifierKeys.None ? row : null;
        // Marking the press handled stops the ListView from collapsing a multi-selection to the
        // pressed row on mouse down. Presses on unselected rows and Ctrl or Shift clicks are left
        // to the ListView.
        e.Handled = _pressedSelectedRow is not null;
    }

    private void PhotoList_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Returns when no press is pending: the press was not on a selected row, or a drag already
        // cleared it.
        if (_pressedSelectedRow is not { DataContext: PhotoViewModel photo } row)
        {
            return;
        }
        _pressedSelectedRow = null;
        // The handled mouse-down kept the row from taking focus, so it is focused here.
        row.Focus();
        if (!Equals(PhotoList.SelectedItem, photo))
        {
            // In a multi-select list, setting SelectedItem replaces the whole selection with this
            // photo.
            PhotoList.SelectedItem = photo;
            return;
        }
        // Setting the current item again changes nothing: the others are unselected one by one.
        foreach (var other in PhotoList.SelectedItems.Cast<object>().Where(item => item != photo).ToArray())
        {
            // The selection was copied to an array first, so items can be removed from
            // SelectedItems while this loop runs.
            PhotoList.SelectedItems.Remove(other);
        }
    }

    private void PhotoList_OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Needs a pending press, the left button still down, and no running operation; while the
        // view model is busy the list cannot be reordered.
        if (_dragStart is not { } start || e.LeftButton != MouseButtonState.Pressed || !_viewModel.IsIdle)
        {
            return;
        }
        var offset = e.GetPosition(PhotoList) - start;
        // A drag starts only once the pointer passes the system minimum on one axis. With both
        // minimums at 4, a move of (3, 2) stays a click and (0, 5) starts a drag.
        if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        // Both are cleared before DoDragDrop, which blocks until the drop ends, so the mouse-up
        // that follows the drag leaves the selection alone.
        _dragStart = null;
        _pressedSelectedRow = null;
        // The press kept the selection, so every selected photo travels with the drag, keyed by
        // the array type that Window_OnDrop looks for.
        DragDrop.DoDragDrop(PhotoList, new DataObject(typeof(PhotoViewModel[]), SelectedPhotos().ToArray()), DragDropEffects.Move);
    }

    /// <summary>
    /// True when the node or any ancestor is a TextBox. Elements that are not Visuals, such as text
    /// content, are walked through the logical tree, because VisualTreeHelper.GetParent throws for
    /// them.
    /// </summary>
    private static bool IsInsideTextBox(DependencyObject? node)
    {
        for (; node is not null; node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
        {
            if (node is TextBox) return true;
        }
        return false;
    }

    private void RemovePhotos_OnClick(object sender, RoutedEventArgs e)
    {
        // With no multi-selection this removes only the current photo, as SelectedPhotos falls
        // back to it.
        _viewModel.RemovePhotos(SelectedPhotos());
    }

    private void MoveUp_OnClick(object sender, RoutedEventArgs e) => MoveSelected(-1);

    private void MoveDown_OnClick(object sender, RoutedEventArgs e) => MoveSelected(1);

    private void MoveSelected(int offset)
    {
        // -1 moves up and +1 moves down; the list then scrolls so the moved photo stays visible.
        _viewModel.MoveSelected(offset);
        ScrollToSelected();
    }

    private void ScrollToSelected()
    {
        // Does nothing when no photo is current.
        if (_viewModel.SelectedPhoto is { } photo)
        {
            PhotoList.ScrollIntoView(photo);
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // A window-level preview sees the key before the focused list, and setting Handled keeps
        // the ListView from paging on its own.
        base.OnPreviewKeyDown(e);
        // PageUp/PageDown step to the previous or next photo, except while typing in a text box.
        if (e.Key is Key.PageUp or Key.PageDown && Keyboard.FocusedElement is not TextBox)
        {
            _viewModel.SelectRelative(e.Key == Key.PageUp ? -1 : 1);
            ScrollToSelected();
            e.Handled = true;
        }
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.CancelCurrentOperation();
    }

    private void PhotoList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Passes the raw multi-selection, which may be empty; unlike SelectedPhotos, there is no
        // fallback to the current photo.
        _viewModel.UpdateSelectionSummary(PhotoList.SelectedItems.Cast<PhotoViewModel>().ToArray());
    }

    /// <summary>
    /// These buttons act only on the current photo, never on the whole selection, and do nothing
    /// when no photo is current.
    /// </summary>
    private void RotateLeft_OnClick(object sender, RoutedEventArgs e) => _viewModel.SelectedPhoto?.Rotate(clockwise: false);

    private void RotateRight_OnClick(object sender, RoutedEventArgs e) => _viewModel.SelectedPhoto?.Rotate(clockwise: true);

    private void ClearMarks_OnClick(object sender, RoutedEventArgs e) => _viewModel.SelectedPhoto?.ClearAllMarks();

    private void ClearSpots_OnClick(object sender, RoutedEventArgs e) => _viewModel.SelectedPhoto?.ClearSpots();

    private void ClearBox_OnClick(object sender, RoutedEventArgs e) => _viewModel.SelectedPhoto?.ClearBox();

    private void ResetOpinion_OnClick(object sender, RoutedEventArgs e) => _viewModel.SelectedPhoto?.ResetOpinion();

    /// <summary>
    /// The display controls show the current photo's values through one-way bindings; a value that
    /// differs from the current photo's is a user's change and goes to every selected photo.
    /// </summary>
    private void DisplaySetting_OnChanged(object sender, RoutedEventArgs e)
    {
        // With no current photo there is no value to compare against, so nothing is applied.
        if (_viewModel.SelectedPhoto is not { } current)
        {
            return;
        }
        // One handler serves every display control, and sender identifies the control. When the
        // selection changes, the bindings push the new photo's values into the controls and raise
        // this event; those values equal the current photo's, so nothing is copied to the other
        // selected photos. A box whose SelectedItem is null or of another type is skipped.
        if (sender == PaletteBox && PaletteBox.SelectedItem is string palette)
            Apply(palette, current.Palette, (photo, value) => photo.Palette = value);
        else if (sender == ScaleModeBox && ScaleModeBox.SelectedItem is string scaleMode)
            Apply(scaleMode, current.ScaleMode, (photo, value) => photo.ScaleMode = value);
        else if (sender == LiningBox)
            Apply(LiningBox.IsChecked == true, current.Lining, (photo, value) => photo.Lining = value);
        else if (sender == LiningWidthBox && LiningWidthBox.SelectedItem is string liningWidth)
            Apply(liningWidth, current.LiningWidth, (photo, value) => photo.LiningWidth = value);
        else if (sender == LiningStrengthBox && LiningStrengthBox.SelectedItem is double liningStrength)
            Apply(liningStrength, current.LiningStrength, (photo, value) => photo.LiningStrength = value);
        else if (sender == ShadowBox)
            Apply(ShadowBox.IsChecked == true, current.Shadow, (photo, value) => photo.Shadow = value);
        else if (sender == ShadowModeBox && ShadowModeBox.SelectedItem is string shadowMode)
            Apply(shadowMode, current.ShadowMode, (photo, value) => photo.ShadowMode = value);
        else if (sender == ShadowStrengthBox && ShadowStrengthBox.SelectedItem is double shadowStrength)
            Apply(shadowStrength, current.ShadowStrength, (photo, value) => photo.ShadowStrength = value);
        else if (sender == ScaleBarBox)
            Apply(ScaleBarBox.IsChecked == true, current.PreviewScaleBar, (photo, value) => photo.PreviewScaleBar = value);
        else if (sender == AlignmentSlider)
            Apply(AlignmentSlider.Value, current.OverlayAlignment, (photo, value) => photo.OverlayAlignment = value);

        void Apply<T>(T value, T currentValue, Action<PhotoViewModel, T> change)
        {
            // Equality is exact, including for doubles. Example: three photos are selected and the
            // current palette is A; the user picks B, B differs from A, and all three photos get
            // B.
            if (!EqualityComparer<T>.Default.Equals(value, currentValue))
            {
                _viewModel.ApplyToPhotos(SelectedPhotos(), photo => change(photo, value));
            }
        }
    }

    private async void FetchWeather_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.FetchWeatherAsync();
        }
        catch (OperationCanceledException)
        {
            // Cancelling only updates the status line; no dialog is shown.
            _viewModel.Status = "대기온도 조회를 중단했습니다.";
        }
        catch (Exception exception)
        {
            // Failures are mapped to a user message that appears both in the status line and in a
            // dialog.
            var message = WeatherFailureMessages.ForException(exception);
            _viewModel.Status = message;
            Show("대기온도 조회", message, AppMessageDialogKind.Warning);
        }
    }

    private async void RefreshTemplates_OnClick(object sender, RoutedEventArgs e)
    {
        // Ignored while an operation runs, so the catalog is not replaced in the middle of the
        // work.
        if (!_viewModel.IsIdle)
        {
            return;
        }
        try
        {
            _viewModel.ApplyTemplateCatalog(await _session.GetTemplateCatalogAsync());
        }
        catch (Exception exception)
        {
            AppLog.Write(exception, "양식 목록 확인 실패");
            // On failure the list is cleared and carries the failure message, instead of keeping
            // the previous entries.
            _viewModel.ClearTemplateCatalog(TemplateFailureMessages.For(exception));
        }
    }

    private async void TemplateBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a selection the view model accepted is prepared, so this PC holds the template
        // before the report is saved.
        if (TemplateBox.SelectedItem is not TemplateCatalogEntry template)
        {
            return;
        }
        if (!Equals(_viewModel.SelectedTemplate, template))
        {
            // The binding may not have handed the choice on yet; a refused choice is not prepared.
            _viewModel.SelectedTemplate = template;
            if (!Equals(_viewModel.SelectedTemplate, template))
            {
                return;
            }
        }
        try
        {
            // The status changes here only when RunBusyAsync returns true. A failure is reported
            // in the template status rather than the general one.
            if (await _viewModel.RunBusyAsync("양식 준비 중...", (_, token) => _session.PrepareTemplateAsync(template, token)))
            {
                _viewModel.Status = "양식을 준비했습니다.";
            }
        }
        catch (OperationCanceledException)
        {
            _viewModel.Status = "양식 준비를 중단했습니다.";
        }
        catch (Exception exception)
        {
            AppLog.Write(exception, "양식 준비 실패");
            _viewModel.SetTemplateStatus(TemplateFailureMessages.For(exception));
        }
    }

    private void PasteTargetNames_OnClick(object sender, RoutedEventArgs e)
    {
        var rows = _viewModel.Photos;
        // Split on '\n' with Trim also strips the '\r' of CRLF lines. Example: "A\r\nB\r\n\r\n"
        // gives A, B, "", "", and the loop below leaves A and B. Blank lines in the middle are
        // kept.
        var text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
        // One name a line, as copied from a spreadsheet column; blank lines at the end are dropped.
        var names = text.Split('\n').Select(line => line.Trim()).ToList();
        while (names.Count > 0 && names[^1].Length == 0)
        {
            names.RemoveAt(names.Count - 1);
        }
        TargetNamePastePlan<PhotoViewModel> plan;
        try
        {
            // Selected rows are passed as indices in the order SelectedItems holds them. Create
            // throws InvalidDataException when it cannot build a plan, and that message is shown
            // as a warning.
            plan = TargetNamePastePlan<PhotoViewModel>.Create(
                rows,
                PhotoList.SelectedItems.Cast<PhotoViewModel>().Select(rows.IndexOf),
                names,
                photo => photo.TargetName,
                photo => photo.FileName);
        }
        catch (InvalidDataException exception)
        {
            Show("대상명 붙여넣기", exception.Message, AppMessageDialogKind.Warning);
            return;
        }
        var preview = string.Join(Environment.NewLine, plan.Items.Take(10).Select(item =>
            $"{item.RowNumber}행 {item.FileName}: {(item.OldName.Length == 0 ? "(없음)" : item.OldName)} → {item.NewName}"));
        // Only ten items are previewed. With 25 items, ten lines are shown and then a note for the
        // other 15.
        if (plan.Items.Count > 10)
        {
            preview += $"{Environment.NewLine}… 외 {plan.Items.Count - 10:N0}개";
        }
        var message = $"선택한 {plan.ScopeCount:N0}행 중 {plan.Items.Count:N0}행에 대상명을 적용합니다. 덮어쓰기 {plan.OverwriteCount:N0}개 · 변경 없음 {plan.UnchangedCount:N0}행"
            + Environment.NewLine + Environment.NewLine + preview;
        // Nothing changes unless the user confirms.
        if (Show("대상명 붙여넣기", message, AppMessageDialogKind.Confirmation) != AppMessageDialogResult.Confirmed)
        {
            return;
        }
        // The view model can still refuse the plan after confirmation, and its reason is shown.
        if (!_viewModel.ApplyTargetNames(plan, out var reason))
        {
            Show("대상명 붙여넣기", reason, AppMessageDialogKind.Warning);
        }
    }

    private async void Export_OnClick(object sender, RoutedEventArgs e)
    {
        // The checks run in order: idle, photos present, template chosen, file picked, file
        // replaceable. Each one stops the export before any licence call.
        if (!_viewModel.IsIdle)
        {
            return;
        }
        if (_viewModel.Photos.Count == 0)
        {
            Show("보고서 저장", "보고서로 만들 사진이 없습니다.", AppMessageDialogKind.Warning);
            return;
        }
        if (_viewModel.SelectedTemplate is not { } template)
        {
            Show("보고서 저장", _viewModel.TemplateSelectionStatus, AppMessageDialogKind.Warning);
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = "보고서 저장",
            Filter = "Word 문서 (*.docx)|*.docx",
            DefaultExt = ".docx",
            FileName = "열화상 보고서.docx",
            InitialDirectory = _viewModel.LastSaveDirectory
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        var outputPath = dialog.FileName;
        // A target the plan reports as not replaceable is refused before the busy run starts.
        if (!ReportOutputPlan.IsReportReplaceable(outputPath))
        {
            Show("보고서 저장", ReportOutputPlan.LockedReportMessage, AppMessageDialogKind.Warning);
            return;
        }
        // Set inside the busy run; if the run ends without assigning it, nothing more is shown.
        ReportExportResult? result = null;
        try
        {
            await _viewModel.RunBusyAsync("보고서 저장 중...", async (progress, token) =>
            {
                // The template is authorized first, so a licence refusal ends the run before any
                // photo is processed.
                var templates = await _session.AuthorizeTemplateAsync(template, token);
                var photos = _viewModel.Photos.ToArray();
                // Each photo's report date is worked out once. The exporter's date callback and
                // the automatic temperature capture both use this same dictionary.
                var dates = photos.ToDictionary(photo => photo, _viewModel.GetReportDate);
                var options = new ReportExportOptions(
                    _viewModel.CustomerName,
                    _viewModel.InspectorName,
                    _viewModel.AmbientTemperatureValue,
                    _viewModel.IncludeCover,
                    templates,
                    outputPath,
                    photo => dates[photo],
                    AmbientTemperatureForPhoto: _viewModel.CaptureAutomaticReportTemperatures(dates));
                result = await new OpenXmlReportExporter().ExportAsync(photos, options, progress, token);
            });
        }
        catch (OperationCanceledException)
        {
            _viewModel.Status = "보고서 저장을 중단했습니다.";
            return;
        }
        catch (Exception exception)
        {
            AppLog.Write(exception, "보고서 저장 실패");
            // Licence refusals are turned into template failure texts; any other exception shows
            // its own message.
            var message = exception is LicenseApiException ? TemplateFailureMessages.For(exception) : exception.Message;
            _viewModel.Status = "보고서를 저장하지 못했습니다.";
            Show("보고서 저장", message, AppMessageDialogKind.Error);
            return;
        }
        if (result is null)
        {
            return;
        }
        // The next save dialog opens in the folder where the report was saved; a path with no
        // directory part gives "".
        _viewModel.LastSaveDirectory = Path.GetDirectoryName(result.ReportPath) ?? "";
        _viewModel.MarkEditsSaved(result.WasCancelled, result.ImageFailures.Count, result.UnprocessedImages);
        var summary = $"보고서를 저장했습니다.{Environment.NewLine}{result.ReportPath}{Environment.NewLine}"
            + $"이미지 {result.SavedImages.Count:N0}장 저장: {result.ImageFolder}";
        if (result.WasCancelled || result.UnprocessedImages > 0)
        {
            summary += $"{Environment.NewLine}중단되어 처리하지 않은 이미지 {result.UnprocessedImages:N0}장";
        }
        if (result.ImageFailures.Count > 0)
        {
            // At most eight failures are listed, after their total count.
            summary += $"{Environment.NewLine}{Environment.NewLine}저장하지 못한 이미지 {result.ImageFailures.Count:N0}장"
                + Environment.NewLine + string.Join(Environment.NewLine, result.ImageFailures.Take(8));
        }
        _viewModel.Status = $"보고서 저장 완료 · 이미지 {result.SavedImages.Count:N0}장";
        // The dialog kind is a warning when images failed or the export was cancelled, and
        // information otherwise.
        Show("보고서 저장", summary, result.ImageFailures.Count > 0 || result.WasCancelled
            ? AppMessageDialogKind.Warning
            : AppMessageDialogKind.Information);
    }

    private void License_OnClick(object sender, RoutedEventArgs e)
    {
        // Modal, and owned by this window.
        new LicenseWindow(_session) { Owner = this }.ShowDialog();
    }

    private void LocatorGuide_OnClick(object sender, RoutedEventArgs e)
    {
        new LocatorGuideDialog { Owner = this }.ShowDialog();
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_closeConfirmed)
        {
            return;
        }
        // The window closes only after the running operation has ended and the resources are
        // released; Close is called again then.
        e.Cancel = true;
        // Further close attempts during the wait are cancelled silently. If the user declines,
        // _closing stays false, so the next close attempt asks again.
        if (_closing)
        {
            return;
        }
        var reasons = new List<string>();
        if (_viewModel.IsBusy) reasons.Add("진행 중인 작업이 있습니다. 작업을 중단합니다.");
        if (_viewModel.HasUnsavedEdits) reasons.Add("보고서로 저장하지 않은 편집 내용이 있습니다.");
        // With no busy work and no unsaved edits, no question is asked. With both, the two lines
        // are joined above the question.
        if (reasons.Count > 0 && Show("종료", string.Join(Environment.NewLine, reasons) + Environment.NewLine + "종료할까요?",
                AppMessageDialogKind.Confirmation) != AppMessageDialogResult.Confirmed)
        {
            return;
        }
        _closing = true;
        _viewModel.BeginClosing();
        _viewModel.CancelCurrentOperation();
        // The finally block lets the window close even if the awaited operation ends in an
        // exception.
        try
        {
            await _viewModel.OperationCompletion;
        }
        finally
        {
            _viewModel.SettingsWarning -= ViewModel_OnSettingsWarning;
            _viewModel.ReleaseResources();
            _closeConfirmed = true;
            // Close cannot be called while this Closing call is still running.
            _ = Dispatcher.InvokeAsync(Close);
        }
    }
}
