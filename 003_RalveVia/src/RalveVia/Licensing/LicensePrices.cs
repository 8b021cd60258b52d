using System.Globalization;

namespace VelvoRix.Licensing;

/// <summary>
/// Цены: «Мульти» на год — новая лицензия 20 000 ₽, продление 7 500 ₽; «4+1» — новая 42 500 ₽, продление 30 000 ₽;
/// пакет дополнений 7 000 ₽, а с лицензией — 5 000 ₽.
/// </summary>
public static class LicensePrices
{
    public const int PackageAlone = 7000;
    public const int PackageWithLicense = 5000;
    public const string FiveYearsMark = "«4+1»";

    /// <summary>Цена пакета дополнений.</summary>
    public static int Package(bool withLicense) => withLicense ? PackageWithLicense : PackageAlone;

    /// <summary>«отдельно — 7 000 ₽, вместе с лицензией — 5 000 ₽».</summary>
    public static string PackagesText => $"отдельно — {Rubles(PackageAlone)}, вместе с лицензией — {Rubles(PackageWithLicense)}";

    /// <summary>
    /// Стоимость лицензии: редакция × срок × новая лицензия или продление.
    /// <c>null</c> — не посчитать (например, вечная «Мульти»).
    /// </summary>
    public static int? Of(LicenseEdition edition, KeyTerm term, bool renewal) => (edition, term, renewal) switch
    {
        (LicenseEdition.Solo, KeyTerm.Year, _) => PackageWithLicense,
        (LicenseEdition.Multi, KeyTerm.Year, false) => 20000,
        (LicenseEdition.Multi, KeyTerm.Year, true) => 7500,
        (LicenseEdition.Multi, KeyTerm.FiveYears, false) => 42500,
        (LicenseEdition.Multi, KeyTerm.FiveYears, true) => 30000,
        _ => null,
    };

    /// <summary>Одна строка срока с ценой для списка выбора: «Год — 20 000 ₽»; без цены — только название срока.</summary>
    public static string TermText(LicenseEdition edition, KeyTerm term, bool renewal)
    {
        int? c = Of(edition, term, renewal);
        return c is not { } v
            ? KeyTerms.NameOf(term)
            : $"{KeyTerms.NameOf(term)}{(term == KeyTerm.FiveYears ? " «4+1»" : "")} — {Rubles(v)}";
    }

    /// <summary>«20 000 ₽» с неразрывным пробелом вместо обычного, чтобы число не разрывалось переносом строки.</summary>
    public static string Rubles(int rubles) =>
        rubles.ToString("#,0", new NumberFormatInfo { NumberGroupSeparator = "\u00A0" }) + "\u00A0₽";
}
