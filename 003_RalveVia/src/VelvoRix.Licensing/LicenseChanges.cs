/*
 * Compares an earlier license key with a new one, field by field, for display. Between builds one
 * LicenseChange row per field, holding the before and after text, a changed flag and a loss flag
 * for downgrades. Summary filters those rows to the changed ones and turns them into one line,
 * using Modules for the list of added and removed modules.
 */
namespace VelvoRix.Licensing;

/// <summary>
/// Что в ключе изменилось по сравнению с прошлым.
/// </summary>
public static class LicenseChanges
{
    /// <summary>
    /// По строке на поле.
    /// </summary>
    public static IReadOnlyList<LicenseChange> Between(LicenseKey? before, LicenseKey after)
    {
        var rows = new List<LicenseChange>();

        // The license number row is added only when an earlier key exists and its number differs;
        // every other row is always added.
        if (before is not null && before.LicenseNumber != after.LicenseNumber)
        {
            Compare("Лицензия", $"№ {before.LicenseNumber}", $"№ {after.LicenseNumber}");
        }

        // Only a switch from Multi to Solo counts as a loss for the edition.
        Compare(
            "Редакция",
            before is null ? null : $"«{before.EditionName}»",
            $"«{after.EditionName}»",
            loss: before?.Edition == LicenseEdition.Multi && after.Edition == LicenseEdition.Solo);

        Compare("Привязка", before?.Binding, after.Binding);
        // A null limit means unlimited, so Shorter treats 10 → 5 and unlimited → 5 as losses,
        // while 5 → unlimited and 5 → 10 are not losses.
        Compare("Срок", before?.Term, after.Term, loss: before is not null && Shorter(before.Until, after.Until));
        Compare("Сотрудников", before?.StaffText, after.StaffText, loss: before is not null && Shorter(before.StaffLimit, after.StaffLimit));

        var was = LicenseModules.Known(before?.Modules);
        var now = LicenseModules.Known(after.Modules);
        // Any module present before but gone now marks the row as a loss.
        var cut = was.Except(now).ToList();
        rows.Add(new LicenseChange(
            "Дополнения",
            before is null ? "—" : Names(was),
            Names(now),
            before is not null && !was.SequenceEqual(now),
            cut.Count > 0));

        return rows;

        // Changed compares the display strings, so a loss is reported only on a row that really
        // changed; a missing earlier value shows as a dash.
        void Compare(string what, string? was, string? now, bool loss = false) =>
            rows.Add(new LicenseChange(what, was ?? "—", now, was != now, was != now && loss));
    }

    /// <summary>
    /// В одну строку, например: «продлена до 01.09.2010».
    /// Без изменений - так и сказать; без прежнего ключа - «выдана».
    /// </summary>
    public static string Summary(LicenseKey? before, LicenseKey after)
    {
        if (before is null)
        {
            return "выдана";
        }

        // A term change that is not a loss reads as an extension to the new date, or as becoming
        // unlimited. A shortened term falls through to the generic "before → after" form.
        var parts = Between(before, after).Where(r => r.Changed).Select(r => r.What switch
        {
            "Лицензия" => $"вместо лицензии {r.Before}",
            "Срок" when !r.IsLoss && after.Until is { } u => $"продлена до {u:dd.MM.yyyy}",
            "Срок" when !r.IsLoss => "стала бессрочной",
            "Дополнения" => Modules(before, after),
            _ => $"{r.What.ToLowerInvariant()}: {r.Before} → {r.After}"
        }).ToList();

        return parts.Count > 0 ? string.Join("; ", parts) : "без изменений";
    }

    private static string Modules(LicenseKey before, LicenseKey after)
    {
        var was = LicenseModules.Known(before.Modules);
        var now = LicenseModules.Known(after.Modules);
        // Added modules come first with a plus sign, then removed ones with a minus sign.
        return string.Join(", ",
            now.Except(was).Select(m => $"+ {LicenseModules.Find(m).Name}")
                .Concat(was.Except(now).Select(m => $"− {LicenseModules.Find(m).Name}")));
    }

    /// <summary>
    /// An empty module list is shown as "нет".
    /// </summary>
    private static string Names(IReadOnlyList<string> modules) => modules.Count == 0 ? "нет" : LicenseModules.Names(modules);

    /// <summary>Без ограничения и бессрочно - больше любого ограничения.</summary>
    private static bool Shorter<T>(T? was, T? now) where T : struct, IComparable<T> =>
        now is { } n && (was is not { } o || n.CompareTo(o) < 0);
}
