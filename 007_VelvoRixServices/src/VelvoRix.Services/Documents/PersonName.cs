using System;
using System.Linq;

namespace VelvoRix.Services.Documents;

/// <summary>
/// ФИО человека — для подписей под документом.
/// </summary>
public sealed record PersonName(string Last, string First, string Middle)
{
    /// <summary>
    /// «ИП Иванов Иван Иванович» → фамилия, имя, отчество.
    /// Приставку срезаем — в подписи она не нужна. Меньше двух слов — null.
    /// </summary>
    public static PersonName? Parse(string? text)
    {
        var value = (text ?? "").Trim();
        foreach (var prefix in Prefixes)
        {
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                (value.Length == prefix.Length || !char.IsLetter(value[prefix.Length])))
            {
                value = value[prefix.Length..].Trim();
                break;
            }
        }

        var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length switch
        {
            >= 3 => new PersonName(parts[0], parts[1], string.Join(" ", parts[2..])),
            2 => new PersonName(parts[0], parts[1], null!),
            _ => null,
        };
    }

    private static readonly string[] Prefixes = ["индивидуальный предприниматель", "и.п.", "ип"];

    /// <summary>Полная форма, «Иванов Иван Иванович».</summary>
    public bool IsFull => !First.Contains('.') && Middle?.Contains('.') != true && First.Length > 1;

    public override string ToString() => string.Join(" ", new[] { Last, First, Middle }.Where(s => !string.IsNullOrWhiteSpace(s)));
}
