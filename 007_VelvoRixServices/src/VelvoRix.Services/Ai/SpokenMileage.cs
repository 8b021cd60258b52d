using System.Text.RegularExpressions;

namespace VelvoRix.Services.Ai;

/// <summary>Пробег из сказанного: «пробег 90 тысяч», «пробег 123456», «150 000 км».</summary>
/// <remarks>Число берётся, только если рядом «пробег» или «км»: «90 тысяч» без них — скорее деньги.</remarks>
public static partial class SpokenMileage
{
    /// <summary>
    /// Digits may be grouped by spaces ("150 000"), and "тысяч", "тыс" or "к" multiplies by 1000.
    /// </summary>
    [GeneratedRegex(@"(?<said>пробег\w*[\s:-]*)?(?<number>\d+(?:[ \u00A0]\d{3})*)\s*(?<thousands>тысяч\w*|тыс\b\.?|к\b)?\s*(?<km>км\b)?")]
    private static partial Regex Pattern();

    /// <returns>Километры, или null, если пробег не назван.</returns>
    public static int? Find(string text)
    {
        foreach (Match m in Pattern().Matches(text.ToLowerInvariant().Replace('ё', 'е')))
        {
            // Only a number next to "пробег" or "км" counts.
            if (!m.Groups["said"].Success && !m.Groups["km"].Success) continue;
            if (!long.TryParse(m.Groups["number"].Value.Replace(" ", "").Replace("\u00A0", ""), out var number)) continue;
            var km = m.Groups["thousands"].Success ? number * 1000 : number;
            // For example, "пробег 90 тысяч" gives 90000; zero and values of 3 000 000 or more are
            // skipped.
            if (km is > 0 and < 3_000_000) return (int)km;
        }
        return null;
    }
}
