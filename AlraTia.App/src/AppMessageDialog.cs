using System.Windows;

namespace AlraTia.App;

/// <summary>
/// The program's message box, shown over its owner: one Show for every AppMessageDialogKind.
/// </summary>
public static class AppMessageDialog
{
    public static void ShowInformation(Window owner, string title, string message) =>
        Show(owner, title, message, AppMessageDialogKind.Information);

    /// <summary>
    /// A confirmation asks OK or Cancel; the other kinds show OK alone. None means the box closed
    /// without an answer.
    /// </summary>
    public static AppMessageDialogResult Show(
        Window owner, string title, string message, AppMessageDialogKind kind)
    {
        var (buttons, image) = kind switch
        {
            AppMessageDialogKind.Warning => (MessageBoxButton.OK, MessageBoxImage.Warning),
            AppMessageDialogKind.Error => (MessageBoxButton.OK, MessageBoxImage.Error),
            AppMessageDialogKind.Confirmation => (MessageBoxButton.OKCancel, MessageBoxImage.Question),
            _ => (MessageBoxButton.OK, MessageBoxImage.Information)
        };
        return MessageBox.Show(owner, message, title, buttons, image) switch
        {
            MessageBoxResult.OK => AppMessageDialogResult.Confirmed,
            MessageBoxResult.Cancel => AppMessageDialogResult.Cancelled,
            _ => AppMessageDialogResult.None
        };
    }
}
