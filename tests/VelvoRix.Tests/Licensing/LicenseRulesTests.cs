/*
 * Tests the licensing rules as plain calls. It compares two keys with LicenseChanges and checks
 * prices by edition, term and renewal, and which terms are offered. It checks renewal dates and
 * guessing a term from key dates. It also covers the request letter round trip, the INN checksum,
 * and module packages that count only when whole.
 */
using VelvoRix.Licensing;

namespace VelvoRix.Tests.Licensing;

public sealed class LicenseRulesTests
{
    /// <summary>
    /// All keys share the code, contacts and issue date 2025-01-01; only edition, end date, staff
    /// limit, modules and number vary, and a null end means no end date.
    /// </summary>
    private static LicenseKey Key(LicenseEdition edition, DateOnly? until, int? staff = null, string[]? modules = null, int number = 7) =>
        new(number, edition, "ABCD-EFGH-JKMN-PQRS", "a@b.ru", "+7", "Сервис", new DateOnly(2025, 1, 1), until, staff, Modules: modules, License: 5);

    [Fact]
    public void Change_to_a_smaller_key_marks_each_loss()
    {
        var before = Key(LicenseEdition.Multi, null, modules: ["tires", "kkt"]);
        var after = Key(LicenseEdition.Solo, new DateOnly(2026, 1, 1), staff: 2, modules: ["tires"], number: 8);

        var losses = LicenseChanges.Between(before, after).Where(c => c.IsLoss).Select(c => c.What);

        // Each loss from these keys: Multi to Solo, no end to a dated end, no staff limit to 2,
        // and kkt dropped; the names follow the order Between returns them in.
        Assert.Equal(["Редакция", "Срок", "Сотрудников", "Дополнения"], losses);
    }

    [Fact]
    public void Summary_tells_renewal_added_modules_and_first_key()
    {
        var before = Key(LicenseEdition.Multi, new DateOnly(2025, 12, 31));
        var after = Key(LicenseEdition.Multi, new DateOnly(2026, 12, 31), modules: ["fleet"], number: 8);

        Assert.False(LicenseChanges.Between(before, after).Any(c => c.IsLoss));
        // A later end date and an added module are gains; Summary shows the new date as dd.MM.yyyy
        // and the module by its display name, the same key gives "без изменений", and no earlier
        // key gives "выдана".
        Assert.Equal("продлена до 31.12.2026; + Автопарки и договоры", LicenseChanges.Summary(before, after));
        Assert.Equal("без изменений", LicenseChanges.Summary(after, after));
        Assert.Equal("выдана", LicenseChanges.Summary(null, after));
    }

    [Theory]
    [InlineData(LicenseEdition.Multi, KeyTerm.Year, false, 20000)]
    [InlineData(LicenseEdition.Multi, KeyTerm.Year, true, 7500)]
    [InlineData(LicenseEdition.Multi, KeyTerm.FiveYears, false, 42500)]
    [InlineData(LicenseEdition.Multi, KeyTerm.FiveYears, true, 30000)]
    [InlineData(LicenseEdition.Solo, KeyTerm.Year, true, 5000)]
    [InlineData(LicenseEdition.Multi, KeyTerm.Forever, false, null)]
    [InlineData(LicenseEdition.Solo, KeyTerm.FiveYears, false, null)]
    public void Price_follows_edition_term_and_renewal(LicenseEdition edition, KeyTerm term, bool renewal, int? price) =>
        Assert.Equal(price, LicensePrices.Of(edition, term, renewal));

    [Fact]
    public void Only_priced_terms_are_offered_with_their_price()
    {
        // Terms without a price for the edition are left out of the offer.
        Assert.Equal([KeyTerm.Year], KeyTerms.Offered(Editions.For(isPrivate: true)));
        Assert.Equal([KeyTerm.Year, KeyTerm.FiveYears], KeyTerms.Offered(Editions.For(isPrivate: false)));
        // Non-breaking spaces group the thousands and keep the ruble sign attached to the number.
        Assert.Equal("Пять лет «4+1» — 42\u00A0500\u00A0₽", LicensePrices.TermText(LicenseEdition.Multi, KeyTerm.FiveYears, false));
        Assert.Equal(5000, LicensePrices.Package(withLicense: true));
        Assert.Equal(7000, LicensePrices.Package(withLicense: false));
    }

    [Theory]
    [InlineData("2025-06-30", "2025-06-01", "2025-07-01", "2026-06-30")]   // ещё действует: новый срок со дня после конца
    [InlineData("2025-06-30", "2025-07-05", "2025-07-05", "2026-07-04")]   // уже кончилась: с сегодняшнего
    public void Renewal_starts_after_the_current_term(string until, string today, string start, string end)
    {
        var next = KeyTerms.NextStart(DateOnly.Parse(until), DateOnly.Parse(today));

        Assert.Equal(DateOnly.Parse(start), next);
        Assert.Equal(DateOnly.Parse(end), KeyTerms.Until(KeyTerm.Year, next));
        // A key is not over on its own end date, so that last day still counts.
        Assert.False(Key(LicenseEdition.Solo, DateOnly.Parse(until)).IsOverOn(DateOnly.Parse(until)));
    }

    [Fact]
    public void Term_is_guessed_from_the_key_dates()
    {
        // A year from Jan 1 to Dec 31, five years to Dec 31 of 2029, and no end date gives
        // Forever.
        Assert.Equal(KeyTerm.Year, KeyTerms.Guess(new DateOnly(2025, 1, 1), new DateOnly(2025, 12, 31)));
        Assert.Equal(KeyTerm.FiveYears, KeyTerms.Guess(new DateOnly(2025, 1, 1), new DateOnly(2029, 12, 31)));
        Assert.Equal(KeyTerm.Forever, KeyTerms.Guess(new DateOnly(2025, 1, 1), null));
    }

    [Fact]
    public void Request_letter_reads_back_with_packages_term_and_inn()
    {
        var request = new LicenseRequest("a@b.ru", "+7 900", "ООО Ромашка", "7707083893", LicenseEdition.Multi,
            "ABCD-EFGH-JKMN-PQRS", "1.2", Modules: ["tires", "photos", "messages"], Action: LicenseAction.Renew,
            License: 5, Term: KeyTerm.FiveYears);

        var text = request.ToText("АвтоПост");
        var back = LicenseRequest.Parse(text)!;

        // The three modules appear in the letter as their package name but parse back as module
        // ids.
        Assert.Contains("Пакеты дополнений: Модуль Плюс", text);
        Assert.Equal(["tires", "photos", "messages"], back.Modules);
        // Modules are nulled on both sides because record equality compares arrays by reference;
        // the module ids are checked separately above.
        Assert.Equal(request with { Modules = null }, back with { Modules = null });
    }

    [Theory]
    [InlineData("7707083893", true)]
    [InlineData("500100732259", true)]
    [InlineData("7707083894", false)]
    [InlineData("500100732258", false)]
    [InlineData("77070838", false)]
    public void Inn_checksum(string inn, bool valid) => Assert.Equal(valid, Inn.IsValid(inn));

    [Fact]
    public void Package_is_in_a_key_only_whole()
    {
        // Touched gives packages that share any module with the list, In gives only packages whose
        // modules are all present (extra ones like kkt are ignored), and IsIn is false for a
        // partial set.
        var plus = LicensePackages.Find("plus")!;

        Assert.False(plus.IsIn(["tires"]));
        Assert.Equal([plus], LicensePackages.Touched(["tires"]));
        Assert.Equal([plus], LicensePackages.In(["tires", "photos", "messages", "kkt"]));
        Assert.True(LicensePackages.Find("accounting")!.ForCompaniesOnly);
    }
}
