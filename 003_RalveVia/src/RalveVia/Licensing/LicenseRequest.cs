using System.Text;
using System.Text.RegularExpressions;

namespace VelvoRix.Licensing;

/// <summary>
/// Что нужно клиенту — выбирается в программе, и в заявке письмом эта же пометка:
/// по ней можно сразу понять, чего людям надо.
/// </summary>
public enum LicenseAction
{
    /// <summary>Новая лицензия.</summary>
    New,
    /// <summary>Продление лицензии.</summary>
    Renew,
    /// <summary>Докупка пакета дополнений на действующую лицензию.</summary>
    AddModules,
    /// <summary>Перевод на «Мульти».</summary>
    Multi,
    /// <summary>Перенос на другой компьютер.</summary>
    Move,
    /// <summary>Переоформление на ИНН.</summary>
    ToInn
}

/// <summary>
/// Заявка пользователя на ключ лицензии — то, что он отсылает нам письмом (<see cref="ToText"/>).
/// Разбор обратный: <see cref="Parse"/> превращает текст письма обратно в заявку.
/// Метки («Код компьютера: XXXX-XXXX-XXXX-XXXX») — единый формат: <see cref="ToText"/> и <see cref="Parse"/>
/// пишут и читают одни и те же.
///
/// Пишется только то, для чего значение есть: <see cref="License"/> — номер лицензии,
/// <see cref="Action"/> — что нужно, <see cref="Term"/> — какой срок лицензии.
/// </summary>
public sealed partial record LicenseRequest(
    string Email,
    string? Phone,
    string? Organization,
    string? Inn,
    LicenseEdition Edition,
    string PcCode,
    string? Version,
    int? CurrentKey = null,
    IReadOnlyList<string>? Modules = null,
    LicenseAction? Action = null,
    int? License = null,
    KeyTerm? Term = null)
{
    const string EmailLabel = "Почта";
    const string PhoneLabel = "Телефон";
    const string OrganizationLabel = "Организация";
    const string InnLabel = "ИНН";
    const string EditionLabel = "Редакция";
    const string PcLabel = "Код компьютера";
    const string VersionLabel = "Версия программы";
    const string KeyLabel = "Действующий ключ";
    const string ModulesLabel = "Дополнения";
    const string PackagesLabel = "Пакеты дополнений";
    const string ActionLabel = "Что нужно";
    const string TermLabel = "Срок";

    /// <summary>
    /// Название услуги — в письме и на экране заявки.
    /// Одно и то же — в письме клиенту (<see cref="ToText"/>) и в программе, чтобы не расходилось.
    /// </summary>
    public static string NameOf(LicenseAction action) => action switch
    {
        LicenseAction.Renew => "продление",
        LicenseAction.AddModules => "докупить пакет дополнений",
        LicenseAction.Multi => "переход на «Мульти»",
        LicenseAction.Move => "перенос на новый компьютер",
        LicenseAction.ToInn => "переоформление на ИНН (стал ИП или организацией)",
        _ => "новая лицензия",
    };

    /// <summary>Письмо с заявкой. Пустые поля не пишем; разбирает обратный <see cref="Parse"/>.</summary>
    public string ToText(string brand)
    {
        var lines = new StringBuilder();
        lines.AppendLine(License is { } number
            ? $"Заявка по лицензии № {number} программы «{brand}»"
            : $"Заявка на лицензию программы «{brand}»");
        if (Action is { } action)
        {
            lines.AppendLine($"{ActionLabel}: {NameOf(action)}");
        }

        if (Term is { } term)
        {
            lines.AppendLine($"{TermLabel}: {KeyTerms.NameOf(term)}");
        }

        lines.AppendLine($"{EditionLabel}: {LicenseKey.NameOf(Edition)}");
        string? packages = LicensePackages.Names(LicensePackages.Touched(Modules));
        if (packages is { Length: > 0 })
        {
            lines.AppendLine($"{PackagesLabel}: {packages}");
        }

        string? parts = LicenseModules.Names(Modules);
        if (parts is { Length: > 0 })
        {
            lines.AppendLine($"{ModulesLabel}: {parts}");
        }

        lines.AppendLine($"{EmailLabel}: {Email}");
        if (!string.IsNullOrWhiteSpace(Phone))
        {
            lines.AppendLine($"{PhoneLabel}: {Phone}");
        }

        if (!string.IsNullOrWhiteSpace(Organization))
        {
            lines.AppendLine($"{OrganizationLabel}: {Organization}");
        }

        if (!string.IsNullOrWhiteSpace(Inn))
        {
            lines.AppendLine($"{InnLabel}: {Inn}");
        }

        lines.AppendLine($"{PcLabel}: {PcCode}");
        if (CurrentKey is { } key)
        {
            lines.AppendLine($"{KeyLabel}: № {key}");
        }

        if (!string.IsNullOrWhiteSpace(Version))
        {
            lines.AppendLine($"{VersionLabel}: {Version}");
        }

        return lines.ToString().TrimEnd();
    }

    /// <summary>
    /// Разбор письма с заявкой — обратный <see cref="ToText"/>. Письмо могло прийти мимо нашего шаблона
    /// (другое начало, цитата в ответе), так что метки ищем на любой строке. Нет почты или кода
    /// компьютера — не заявка, результата нет (<c>null</c>).
    /// </summary>
    public static LicenseRequest? Parse(string text)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string raw in (text ?? "").Split('\n'))
        {
            string line = raw.Trim().TrimStart('>').Trim();   // сообщение в письме могло прийти процитированным
            int colon = line.IndexOf(':');
            if (colon > 0)
            {
                string label = line[..colon].Trim();
                string value = line[(colon + 1)..].Trim();
                if (value.Length > 0)
                {
                    fields.TryAdd(label, value);
                }
            }
        }

        string? email = fields.GetValueOrDefault(EmailLabel) is { } e ? NormalizeEmail(e) : null;
        string? pcCode = VelvoRix.Licensing.PcCode.Normalize(fields.GetValueOrDefault(PcLabel));
        if (email is null || pcCode is null)
        {
            return null;
        }

        var edition = fields.GetValueOrDefault(EditionLabel)?.Contains("мульти", StringComparison.OrdinalIgnoreCase) == true
            ? LicenseEdition.Multi : LicenseEdition.Solo;
        string? key = fields.GetValueOrDefault(KeyLabel);
        int? currentKey = key is null || !int.TryParse(new string(key.Where(char.IsAsciiDigit).ToArray()), out int co)
            ? null : co;
        var numberMatch = LicenseNumber().Match(text);
        int? license = numberMatch is { Success: true }
            ? int.Parse(numberMatch.Groups[1].Value) : null;
        var modules = LicenseModules.ByNames(fields.GetValueOrDefault(ModulesLabel));
        if (modules.Count == 0)
        {
            modules = LicenseModules.Known(LicensePackages.ByNames(fields.GetValueOrDefault(PackagesLabel))
                .SelectMany(p => p.Modules));
        }

        return new LicenseRequest(
            Email: email,
            Phone: fields.GetValueOrDefault(PhoneLabel),
            Organization: fields.GetValueOrDefault(OrganizationLabel),
            Inn: VelvoRix.Licensing.Inn.Normalize(fields.GetValueOrDefault(InnLabel)),
            Edition: edition,
            PcCode: pcCode,
            Version: fields.GetValueOrDefault(VersionLabel),
            CurrentKey: currentKey,
            Modules: modules.Count > 0 ? modules : null,
            Action: ActionOf(fields.GetValueOrDefault(ActionLabel)),
            License: license,
            Term: KeyTerms.Parse(fields.GetValueOrDefault(TermLabel)));
    }

    private static LicenseAction? ActionOf(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        bool Has(string word) => text.Contains(word, StringComparison.OrdinalIgnoreCase);

        return Has("переоформ") ? LicenseAction.ToInn
            : Has("продлен") ? LicenseAction.Renew
            : Has("докуп") ? LicenseAction.AddModules
            : Has("мульти") ? LicenseAction.Multi
            : Has("перенос") ? LicenseAction.Move
            : LicenseAction.New;
    }

    /// <summary>Почта в каноническом виде (без скобок и пробелов по краям, нижний регистр) или <c>null</c>, если это не почта.</summary>
    public static string? NormalizeEmail(string? text)
    {
        string value = (text ?? "").Trim().Trim('<', '>').ToLowerInvariant();
        return EmailPattern().IsMatch(value) ? value : null;
    }

    [GeneratedRegex(@"^[^@\s<>]+@[^@\s<>]+\.[^@\s<>]+$")]
    private static partial Regex EmailPattern();

    [GeneratedRegex(@"по\s+лицензии\s*№\s*(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex LicenseNumber();
}
