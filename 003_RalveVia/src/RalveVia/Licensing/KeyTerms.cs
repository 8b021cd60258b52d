namespace VelvoRix.Licensing;

/// <summary>Сроки лицензии: названия, какие продаются и до какого числа действует срок.</summary>
public static class KeyTerms
{
    /// <summary>Название срока — в заявке и в списке выбора.</summary>
    public static string NameOf(KeyTerm term) => term switch
    {
        KeyTerm.Month => "Месяц",
        KeyTerm.ThreeMonths => "Три месяца",
        KeyTerm.HalfYear => "Полгода",
        KeyTerm.Year => "Год",
        KeyTerm.FiveYears => "Пять лет",
        _ => "Бессрочно",
    };

    /// <summary>Срок по названию (<see cref="NameOf"/>); не узнали — <c>null</c>.</summary>
    public static KeyTerm? Parse(string? text)
    {
        foreach (KeyTerm term in Enum.GetValues<KeyTerm>())
        {
            if (string.Equals(NameOf(term), text?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return term;
            }
        }

        return null;
    }

    /// <summary>Сроки к выбору в редакции — те, у которых есть цена (<see cref="LicensePrices.Of"/>).</summary>
    public static IReadOnlyList<KeyTerm> Offered(LicenseEdition edition) =>
        Enum.GetValues<KeyTerm>().Where(t => LicensePrices.Of(edition, t, false) is not null).ToList();

    /// <summary>Последний день срока, начатого <paramref name="start"/>, включительно; бессрочная — <c>null</c>.</summary>
    public static DateOnly? Until(KeyTerm term, DateOnly start) => term switch
    {
        KeyTerm.Month => start.AddMonths(1).AddDays(-1),
        KeyTerm.ThreeMonths => start.AddMonths(3).AddDays(-1),
        KeyTerm.HalfYear => start.AddMonths(6).AddDays(-1),
        KeyTerm.Year => start.AddYears(1).AddDays(-1),
        KeyTerm.FiveYears => start.AddYears(5).AddDays(-1),
        _ => null,
    };

    /// <summary>С какого дня считается новый срок: со дня после конца нынешнего, а если тот уже прошёл — с сегодняшнего.</summary>
    public static DateOnly NextStart(DateOnly? until, DateOnly today) => until is { } u && u >= today ? u.AddDays(1) : today;

    /// <summary>Срок ключа по его датам — ближайший из сроков; без даты конца — бессрочный.</summary>
    public static KeyTerm Guess(DateOnly issuedOn, DateOnly? until) => until is { } u
        ? Enum.GetValues<KeyTerm>().MinBy(t => Until(t, issuedOn) is { } end ? Math.Abs(end.DayNumber - u.DayNumber) : int.MaxValue)
        : KeyTerm.Forever;
}
