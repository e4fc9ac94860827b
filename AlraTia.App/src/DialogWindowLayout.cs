using System.Windows;

namespace AlraTia.App;

public static class DialogWindowLayout
{
    /// <summary>
    /// Keeps a dialog within its owner, or within the work area when it has none or the owner is
    /// minimised or maximised, and centres it there. Runs once the dialog's size is known (Loaded).
    /// </summary>
    public static void FitToOwner(Window window)
    {
        Window? owner = window.Owner;
        Rect area = owner is { WindowState: WindowState.Normal, ActualWidth: > 0, ActualHeight: > 0 }
            ? new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight)
            : SystemParameters.WorkArea;
        window.MaxWidth = area.Width;
        window.MaxHeight = area.Height;
        double width = Math.Min(window.ActualWidth, area.Width);
        double height = Math.Min(window.ActualHeight, area.Height);
        window.Left = area.Left + (area.Width - width) / 2;
        window.Top = area.Top + (area.Height - height) / 2;
    }
}
