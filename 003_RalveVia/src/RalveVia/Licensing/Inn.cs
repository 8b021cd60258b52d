namespace VelvoRix.Licensing;

/// <summary>ИНН: 10 цифр у организации, 12 у ИП; последние одна или две цифры — контрольные.</summary>
public static class Inn
{
    /// <summary>Веса контрольной суммы; для каждой контрольной цифры берётся хвост нужной длины.</summary>
    private static readonly int[] Weights = [3, 7, 2, 4, 10, 3, 5, 9, 4, 6, 8];

    /// <summary>10 или 12 цифр с верной контрольной суммой.</summary>
    public static bool IsValid(string? inn) =>
        inn is { Length: 10 or 12 } && inn.All(char.IsAsciiDigit)
        && (inn.Length == 10 ? Check(inn, 9) : Check(inn, 10) && Check(inn, 11));

    /// <summary>ИНН без пробелов; неверный — <c>null</c>.</summary>
    public static string? Normalize(string? text)
    {
        string inn = new((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        return IsValid(inn) ? inn : null;
    }

    /// <summary>Цифра на месте <paramref name="at"/> — взвешенная сумма цифр перед ней по модулю 11, затем 10.</summary>
    private static bool Check(string inn, int at) =>
        inn[..at].Select((c, i) => (c - '0') * Weights[Weights.Length - at + i]).Sum() % 11 % 10 == inn[at] - '0';
}
