namespace AlraTia.App.Services;

/// <summary>
/// One planned rename: the one-based row number, the row, its file name, and the name before and
/// after the paste.
/// </summary>
public sealed record TargetNamePasteItem<T>(int RowNumber, T Target, string FileName, string OldName, string NewName);
