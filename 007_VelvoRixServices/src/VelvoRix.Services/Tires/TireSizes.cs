/*
 * Turns tyre sizes typed in free form into one canonical string and works with that string
 * afterwards. Normalize cleans a copy of the input and tries three patterns on it in turn: metric
 * width/profile/rim, width and rim without a profile, and inch height by width. The first pattern
 * that matches and whose numbers pass the range checks builds the result. Parts reads numbers back
 * out of Normalize's output, Ordered sorts such strings by rim and then by width, and Common
 * builds a list of usual sizes in the same canonical shape from a fixed table.
 */
using System.Text.RegularExpressions;

namespace VelvoRix.Services.Tires;

/// <summary>
/// Reads a tyre size out of whatever a buyer typed: <c>265/65R17</c>, <c>265/65 R17</c>, <c>265/65-17</c>,
/// <c>P265/65R17</c>, <c>265/65 R 17 104 H</c>, and with a comma — <c>31х10,5 R15</c>.
/// Identical strings mean the same size regardless of where they came from.
/// </summary>
public static partial class TireSizes
{
    /// <summary>
    /// The canonical size — <c>265/65 R17 104 H</c> — or null when nothing size-like is left.
    /// </summary>
    public static string? Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Upper-casing comes first so that only the Cyrillic capitals need swapping for their
        // Latin look-alikes. The comma becomes a dot so that a decimal such as 10,5 reads as 10.5
        // in every pattern below.
        var clean = text.Trim().ToUpperInvariant()
            .Replace('Р', 'R')        // Cyrillic Р is what the R reads as
            .Replace('С', 'C')
            .Replace('Х', 'X')
            .Replace(',', '.');

        var metric = Metric().Match(clean);
        if (metric.Success)
        {
            var width = Int(metric.Groups["w"]);
            var profile = Int(metric.Groups["p"]);
            var rim = metric.Groups["d"].Value;

            // A metric match that fails a range check returns null at once and the later patterns
            // are not tried; for example, 105/65R14 is rejected because width 105 is below 125.
            if (!(width is >= 125 and <= 355) || !(profile is >= 25 and <= 95) || !Fits(rim))
                return null;

            // Only ZR is kept as written, and a plain R, a D or no letter at all all come out as
            // R. Example: p265/65r17 104h becomes 265/65 R17 104H.
            var r = metric.Groups["r"].Value == "ZR" ? "ZR" : "R";
            var core = $"{width}/{profile} {r}{rim}{metric.Groups["c"].Value}";
            return Join(core, metric.Groups["rest"].Value);
        }

        var noProfile = NoProfile().Match(clean);
        if (noProfile.Success)
        {
            var width = Int(noProfile.Groups["w"]);
            if (!(width is >= 125 and <= 355) || !Fits(noProfile.Groups["d"].Value))
                return null;
            var core = $"{width} R{noProfile.Groups["d"].Value}{noProfile.Groups["c"].Value}";
            return Join(core, noProfile.Groups["rest"].Value);
        }

        var inches = Inches().Match(clean);
        // Only the rim is range-checked here. Cleaning turns 31х10,5 R15 into 31X10.5 R15, which
        // is returned as 31x10.5 R15.
        if (inches.Success && Fits(inches.Groups["d"].Value))
            return Join($"{inches.Groups["h"].Value}x{inches.Groups["b"].Value} R{inches.Groups["d"].Value}",
                inches.Groups["rest"].Value);

        return null;
    }

    private static int Int(System.Text.RegularExpressions.Group group)
        => int.Parse(group.Value, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the whole-number part is checked, so 17.5 passes as 17. Every pattern's rim group holds
    /// digits, so the parse gets a number.
    /// </summary>
    private static bool Fits(string diameter)
    {
        var whole = int.Parse(diameter.Split('.')[0], System.Globalization.CultureInfo.InvariantCulture);
        return whole is >= 10 and <= 30;
    }

    /// <summary>
    /// Spaces inside the load and speed part are dropped, so 104 H and 104H both end up as 104H.
    /// </summary>
    private static string Join(string size, string rest)
        => rest.Length == 0 ? size : size + " " + rest.Replace(" ", "");

    [GeneratedRegex(@"^(?:(?:LT|P)\s*)?(?<w>\d{3})\s*[/\\|\-._\s]?\s*(?<p>\d{2})\s*[/\\|\-._\s]*(?<r>ZR|R|D)?\s*(?<d>\d{2}(?:\.5)?)(?<c>C)?(?:\s*(?<rest>\d{2,3}(?:/\d{2,3})?\s*[A-Z]))?\s*$")]
    private static partial Regex Metric();

    /// <summary>Spec-sheet form 265R17 — a speed rating kept even without the profile.</summary>
    [GeneratedRegex(@"^(?<w>\d{3})\s*[/\\\s]?\s*R\s*(?<d>\d{2})(?<c>C)?(?:\s*(?<rest>\d{2,3}(?:/\d{2,3})?\s*[A-Z]))?\s*$")]
    private static partial Regex NoProfile();

    [GeneratedRegex(@"^(?<h>\d{2})\s*[X*×]\s*(?<b>\d{1,2}(?:\.\d{1,2})?)\s*[/\\\-\s]*R?\s*(?<d>\d{2})(?:\s*(?<rest>\d{2,3}(?:/\d{2,3})?\s*[A-Z]))?\s*$")]
    private static partial Regex Inches();

    /// <summary>Width, profile and rim of a metric size in parts, or null.</summary>
    public static (int Width, int? Profile, decimal Rim)? Parts(string? text)
    {
        var size = Normalize(text);
        // Matches the canonical metric and profile-less forms, while an inch size such as 31x10.5
        // R15 has no three-digit start and yields null. Example: 205/55-16 normalizes to 205/55
        // R16 and gives (205, 55, 16).
        var m = size is null ? null : PartsRegex().Match(size);
        return m is null || !m.Success ? null
            : (Int(m.Groups["w"]), m.Groups["p"].Success ? Int(m.Groups["p"]) : null,
               decimal.Parse(m.Groups["d"].Value, System.Globalization.CultureInfo.InvariantCulture));
    }

    [GeneratedRegex(@"^(?<w>\d{3})(?:/(?<p>\d{2}))? Z?R(?<d>\d{2}(?:\.5)?)")]
    private static partial Regex PartsRegex();

    /// <summary>A tidy order for showing sizes: 155/65 R14 … 265/65 R17.</summary>
    public static List<string> Ordered(IEnumerable<string> sizes)
        => sizes.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s =>
            {
                // The rim is the first two digits after the first R, so 17.5 sorts as 17. Strings
                // with no match go last with rim 99 and width 999, and ties fall back to
                // case-insensitive text order.
                var m = SortKey().Match(s);
                return m.Success ? int.Parse(m.Groups["d"].Value, System.Globalization.CultureInfo.InvariantCulture) : 99;
            })
            .ThenBy(s =>
            {
                var m = SortKey().Match(s);
                return m.Success ? int.Parse(m.Groups["w"].Value, System.Globalization.CultureInfo.InvariantCulture) : 999;
            })
            .ThenBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToList();

    [GeneratedRegex(@"^(?<w>\d{2,3})\D.*?R(?<d>\d{2})")]
    private static partial Regex SortKey();

    /// <summary>
    /// Common sizes by rim; a trailing C marks a light-truck size.
    /// </summary>
    private static readonly (int Rim, string Widths)[] Usual =
    [
        (12, "135/80 145/70 155/70 155/80"),
        (13, "155/65 155/70 155/80 165/65 165/70 165/80 175/60 175/70 185/70"),
        (14, "155/65 165/60 165/65 165/70 175/65 175/70 175/80 185/60 185/65 185/70 195/70C"),
        (15, "175/65 185/55 185/60 185/65 195/50 195/55 195/60 195/65 195/70C 205/60 205/65 205/70 205/70C 215/65 215/70 215/70C 225/70C 235/75"),
        (16, "175/80 185/75 185/75C 195/45 195/50 195/55 195/60 195/65C 195/75C 205/45 205/50 205/55 205/60 205/65 205/65C 205/70 205/75C 215/45 215/55 215/60 215/65 215/65C 215/70 215/75C 225/50 225/55 225/60 225/65C 225/70 225/75 225/75C 235/60 235/65C 235/70 245/70 245/75 265/70"),
        (17, "205/40 205/45 205/50 205/55 215/40 215/45 215/50 215/55 215/60 215/65 225/45 225/50 225/55 225/60 225/65 235/45 235/55 235/60 235/65 245/40 245/45 245/65 245/70 255/65 265/65 265/70"),
        (18, "215/55 225/40 225/45 225/50 225/55 225/60 235/40 235/45 235/50 235/55 235/60 235/65 245/40 245/45 245/50 245/60 255/35 255/45 255/55 255/60 265/60 265/65 285/60"),
        (19, "225/40 225/45 225/55 235/35 235/40 235/45 235/50 235/55 245/35 245/40 245/45 245/50 245/55 255/35 255/40 255/45 255/50 255/55 265/50 275/40 275/45"),
        (20, "245/35 245/40 245/45 255/35 255/40 255/45 255/50 265/45 265/50 275/35 275/40 275/45 275/50 275/55 285/50 295/40"),
        (21, "255/40 265/40 265/45 275/40 275/45 295/35"),
        (22, "265/35 275/40 285/35 285/40 285/45 295/40"),
    ];

    /// <summary>
    /// Each table entry expands to one size per listed width, and a trailing C moves after the rim
    /// so the result matches Normalize output: 195/70C under rim 14 becomes 195/70 R14C.
    /// </summary>
    public static IReadOnlyList<string> Common { get; } = Usual
        .SelectMany(u => u.Widths.Split(' ').Select(s => s.EndsWith('C') ? $"{s[..^1]} R{u.Rim}C" : $"{s} R{u.Rim}"))
        .ToList();
}
