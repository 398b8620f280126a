/*
 * Compares strings piece by piece. Runs of ASCII digits compare by numeric value, and other
 * characters compare one at a time, case-insensitively, in the current culture. Ties fall back to
 * the remaining length, then to an ordinal comparison.
 */
namespace EVRARO;

/// <summary>이름의 숫자 부분을 수로 비기는 순서 — "2" 가 "10" 보다 앞선다.</summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static NaturalComparer Instance { get; } = new();

    public int Compare(string? a, string? b)
    {
        if (a is null || b is null) return a is null ? b is null ? 0 : -1 : 1;
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                int si = i, sj = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                var x = a[si..i].TrimStart('0');
                var y = b[sj..j].TrimStart('0');
                // With leading zeros trimmed, a longer digit run is the larger number, so no
                // parsing or overflow is involved. "007" and "7" tie here, and the loop moves on.
                var diff = x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
                if (diff != 0) return diff;
                continue;
            }
            var c = string.Compare(a, i, b, j, 1, StringComparison.CurrentCultureIgnoreCase);
            if (c != 0) return c;
            i++; j++;
        }
        var rest = (a.Length - i).CompareTo(b.Length - j);
        return rest != 0 ? rest : string.Compare(a, b, StringComparison.Ordinal);
    }
}
