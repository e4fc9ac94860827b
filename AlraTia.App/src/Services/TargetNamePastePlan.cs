/*
 * Plans pasting a list of names onto chosen rows and later writes them only if nothing has changed
 * since the plan was built. Create sorts the selected row indices and pairs the names with them in
 * order. It records each target's current name and file name and keeps a copy of the row list.
 * TryApply checks that copy and the recorded names against the live state before setting any name.
 */
using System.IO;

namespace AlraTia.App.Services;

public sealed class TargetNamePastePlan<T> where T : class
{
    private readonly T[] _snapshot;

    public IReadOnlyList<TargetNamePasteItem<T>> Items { get; }
    public int ScopeCount { get; }
    /// <summary>
    /// Counts scope rows left without a pasted name: indices {9,2,5} with two names give items for
    /// rows 2 and 5, so ScopeCount is 3 and UnchangedCount is 1.
    /// </summary>
    public int UnchangedCount => ScopeCount - Items.Count;
    /// <summary>
    /// Counts only items that replace a non-empty name with a different one.
    /// </summary>
    public int OverwriteCount => Items.Count(item => item.OldName.Length > 0 && item.OldName != item.NewName);

    private TargetNamePastePlan(T[] snapshot, IReadOnlyList<TargetNamePasteItem<T>> items, int scopeCount)
    {
        _snapshot = snapshot;
        Items = items;
        ScopeCount = scopeCount;
    }

    public static TargetNamePastePlan<T> Create(
        IReadOnlyList<T> rows,
        IEnumerable<int> rowIndices,
        IReadOnlyList<string> names,
        Func<T, string> name,
        Func<T, string> fileName)
    {
        // Sorting first means names fill rows from top to bottom whatever order the indices arrive
        // in; empty, duplicate or out-of-range indices are rejected.
        var indices = rowIndices.Order().ToArray();
        if (indices.Length == 0 || indices.Distinct().Count() != indices.Length || indices.Any(index => index < 0 || index >= rows.Count))
        {
            throw new InvalidDataException("적용할 행 범위를 확인해주세요.");
        }

        if (names.Count == 0)
        {
            throw new InvalidDataException("내용이 있는 대상명을 입력해주세요.");
        }

        if (names.Count > indices.Length)
        {
            throw new InvalidDataException(
                $"대상명 {names.Count:N0}개가 적용 범위 {indices.Length:N0}행보다 많습니다. 범위를 늘리거나 입력을 줄여주세요.");
        }

        var plannedItems = names
            .Select((value, index) =>
            {
                var rowIndex = indices[index];
                var target = rows[rowIndex];
                return new TargetNamePasteItem<T>(
                    rowIndex + 1,
                    target,
                    fileName(target),
                    name(target),
                    value);
            })
            .ToArray();
        return new TargetNamePastePlan<T>(rows.ToArray(), Array.AsReadOnly(plannedItems), indices.Length);
    }

    public bool TryApply(IReadOnlyList<T> currentRows, Func<T, string> getName, Action<T, string> setName, out string reason)
    {
        // Rows are compared by reference, so any reorder, insert or removal after the preview
        // fails even when the names still match.
        if (currentRows.Count != _snapshot.Length ||
            _snapshot.Where((row, index) => !ReferenceEquals(row, currentRows[index])).Any() ||
            Items.Any(item => getName(item.Target) != item.OldName))
        {
            reason = "미리보기 이후 목록 순서나 대상명이 바뀌었습니다. 다시 미리보기한 뒤 적용해주세요.";
            return false;
        }

        // Every check runs before the first setName, so a failed check leaves all names untouched.
        foreach (var item in Items)
        {
            setName(item.Target, item.NewName);
        }

        reason = "";
        return true;
    }
}
