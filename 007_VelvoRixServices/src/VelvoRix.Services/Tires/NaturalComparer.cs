namespace VelvoRix.Services.Tires;

/// <summary>Порядок названий «как у людей»: числа в них сравниваются как числа — «Nordman 5» раньше «Nordman 10».</summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        // Null sorts before any string; two nulls are equal.
        if (x is null || y is null)
            return x is null ? (y is null ? 0 : -1) : 1;

        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            bool digits = char.IsDigit(x[i]);
            // A digit run meets a non-digit at the same position: the rest of both strings
            // decides, by culture, ignoring case.
            if (digits != char.IsDigit(y[j]))
                return string.Compare(x[i..], y[j..], StringComparison.CurrentCultureIgnoreCase);

            int a = i, b = j;
            while (i < x.Length && char.IsDigit(x[i]) == digits) i++;
            while (j < y.Length && char.IsDigit(y[j]) == digits) j++;
            // Leading zeros are dropped, so a shorter digit run is the smaller number. «5» against
            // «10» gives 1 − 2, which is negative. «007» and «7» tie here.
            string left = x[a..i].TrimStart('0'), right = y[b..j].TrimStart('0');
            int result = !digits ? string.Compare(x[a..i], y[b..j], StringComparison.CurrentCultureIgnoreCase)
                : left.Length != right.Length ? left.Length - right.Length
                : string.CompareOrdinal(left, right);
            if (result != 0)
                return result;
        }

        // When every compared run is equal, the string with more left over sorts later.
        return (x.Length - i).CompareTo(y.Length - j);
    }
}
