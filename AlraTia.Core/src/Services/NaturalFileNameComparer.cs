/*
 * Orders paths by their file names in natural order, so "img2" sorts before "img10": runs of ASCII
 * digits compare by numeric value and other characters compare by their invariant upper case. If
 * the names tie, the full paths decide, first ignoring case and then ordinally, so two strings
 * compare equal only when they are ordinally equal.
 */
namespace AlraTia.Core.Services;

public sealed class NaturalFileNameComparer : IComparer<string?>
{
    public static NaturalFileNameComparer Instance { get; } = new();
    public int Compare(string? left, string? right)
    {
        if (ReferenceEquals(left, right)) return 0;
        // A null sorts before any string.
        if (left is null) return -1;
        if (right is null) return 1;
        string x = Path.GetFileName(left), y = Path.GetFileName(right);
        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (Digit(x[i]) && Digit(y[j]))
            {
                int end1 = i, end2 = j;
                while (end1 < x.Length && Digit(x[end1])) end1++;
                while (end2 < y.Length && Digit(y[end2])) end2++;
                int start1 = i, start2 = j;
                while (start1 < end1 && x[start1] == '0') start1++;
                while (start2 < end2 && y[start2] == '0') start2++;
                // With leading zeros skipped, the run with more digits is the larger number, so no
                // parsing is needed and no run is too long to compare: "007" against "12" compares
                // lengths 1 and 2 and gives -1.
                int lengthResult = (end1 - start1).CompareTo(end2 - start2);
                if (lengthResult != 0) return lengthResult;
                int digitResult = x.AsSpan(start1, end1 - start1).SequenceCompareTo(y.AsSpan(start2, end2 - start2));
                if (digitResult != 0) return digitResult;
                i = end1;
                j = end2;
            }
            else
            {
                int cmp = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                if (cmp != 0) return cmp;
                i++; j++;
            }
        }
        // The name with characters left sorts after the other: "a1" against "a1b" gives -1.
        int result = (x.Length - i).CompareTo(y.Length - j);
        if (result != 0) return result;
        int caseResult = StringComparer.OrdinalIgnoreCase.Compare(left, right);
        return caseResult == 0 ? StringComparer.Ordinal.Compare(left, right) : caseResult;
    }
    private static bool Digit(char value) => value is >= '0' and <= '9';
}
