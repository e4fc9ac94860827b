/*
 * Defines enums for a message dialog's kind and its outcome.
 */
namespace AlraTia.App;

public enum AppMessageDialogKind
{
    Information,
    Warning,
    Error,
    Confirmation
}

public enum AppMessageDialogResult
{
    /// <summary>
    /// None is first, so it is the enum's default value.
    /// </summary>
    None,
    Confirmed,
    Cancelled
}
