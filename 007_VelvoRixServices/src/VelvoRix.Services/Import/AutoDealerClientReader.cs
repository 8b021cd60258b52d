/*
 * Reads a legacy client export spreadsheet into an AdClientsFile. Read tries each sheet from
 * ExcelSheets.Read and returns the first one that Parse recognizes. Parse finds the header row,
 * maps the columns with Columns.Of into plain columns and numbered person, contact and car groups,
 * then builds one client per non-empty row through ClientOf. ClientOf fills the fixed fields (two
 * phones, one e-mail, INN, KPP, address, cars) and collects everything else into a newline-joined
 * comment, while problems to report go into a separate notes list.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Suppliers;

namespace VelvoRix.Services.Import;

/// <summary>
/// Выгрузка клиентов из прежней программы — «Клиенты от …»: один клиент на строке, контактные лица и
/// контакты — отдельными группами колонок («Контактная персона[N].Фамилия», «Контактная персона[N].Контакты[M].Значение»).
/// Автомобили — в группах «Автомобиль[N].*». Прочие колонки — ИНН, КПП, ОГРН, три адреса, папка, свидетельство ИП,
/// категория цены, скидки, нормочас.
///
/// Телефонов берётся не больше двух, электронная почта — одна; лишние контакты и всё, чему нет своего поля,
/// сохраняется в комментарий.
/// </summary>
public static partial class AutoDealerClientReader
{
    /// <summary>Марка, когда у автомобиля её нет.</summary>
    public const string NoMake = "Не указана";

    /// <summary>
    /// <paramref name="thisYear"/> — чтобы год вне разумного диапазона не записался в автомобиль,
    /// а ушёл в его примечание. Год выпуска — целое, но бывают «1980.0» и даты.
    /// </summary>
    public static AdClientsFile Read(string path, int thisYear)
    {
        // Sheets are tried in order and the first recognised sheet wins, so any later sheet in the
        // same workbook is ignored.
        foreach (var cells in ExcelSheets.Read(path))
        {
            var file = Parse(cells, thisYear);
            if (file != null) return file;
        }

        // Reached when no sheet has a matching header in its first 20 rows, which includes a
        // workbook with no sheets at all.
        throw new ServiceException($"«{Path.GetFileName(path)}» — не выгрузка клиентов: нет строки с колонками " +
            "«Тип клиента» и «Наименование в программе». Нужен файл «Клиенты от …», выгруженный из прежней программы.");
    }

    public static bool IsItsHeader(IEnumerable<object?> headers)
    {
        var values = headers.ToList();
        // A header needs «Тип клиента» plus either the program-name column or «Папка». Cells are
        // compared trimmed and case-insensitively through Is and Text.
        return values.Any(v => Is(v, "Тип клиента")) && values.Any(v => Is(v, "Наименование в программе") || Is(v, "Папка"));
    }

    internal static AdClientsFile? Parse(IReadOnlyList<object?[]> rows, int thisYear)
    {
        var header = -1;
        // Only the first 20 rows are scanned, and the loop stops at the first match because header
        // becomes non-negative.
        for (var i = 0; i < Math.Min(rows.Count, 20) && header < 0; i++)
            if (IsItsHeader(rows[i])) header = i;
        if (header < 0) return null;

        var columns = Columns.Of(rows[header]);
        var data = rows.Skip(header + 1).Select((cells, i) => (line: header + 2 + i, cells))
            .Where(d => d.cells.Any(v => Text(v) != null)).ToList();

        // «Обычные» значения папки и категории — чтобы записывать в комментарий только необычные.
        var usualFolder = Usual(data.Select(d => Text(Cell(d.cells, columns.Plain("Папка")))));
        // Both usual values are computed over all data rows first, so a folder shared by nearly
        // every client is not repeated in each comment.
        var usualCategory = Usual(data.Select(d => Text(Cell(d.cells, columns.Plain("Категория цены на товары")))));

        var clients = new List<AdClient>();
        var skipped = 0;
        foreach (var (line, cells) in data)
        {
            var client = ClientOf(line, cells, columns, usualFolder, usualCategory, thisYear);
            // skipped counts only rows that had some content but were rejected by ClientOf; blank
            // rows were already dropped and are not counted.
            if (client != null) clients.Add(client); else skipped++;
        }
        return new AdClientsFile(clients, skipped);
    }

    /// <summary>
    /// Клиент из одной строки выгрузки или <c>null</c>, если в строке нет ни имени, ни телефона, ни почты,
    /// ни ИНН, ни автомобилей.
    /// </summary>
    private static AdClient? ClientOf(int row, object?[] cells, Columns columns, string? usualFolder, string? usualCategory, int thisYear)
    {
        // A missing column makes Plain return null, then Cell returns null and Text returns null,
        // so absent columns behave like empty cells.
        string? Value(string field) => Text(Cell(cells, columns.Plain(field)));

        // notes is handed to AdClient as its own list, while comment lines are joined into the
        // client's comment; CarOf and TypeOf also append to notes.
        var notes = new List<string>();
        var comment = new List<string>();
        var remark = Value("Примечание");
        if (remark != null) comment.Add(remark);

        var phones = new List<string>();
        var emails = new List<string>();

        // Телефонов — два, почта — одна; повторы пропускаются, лишнее — в комментарий.
        void AddContact(List<string> list, string value, string caption)
        {
            // A value whose SearchNormalizer.QueryKey matches one already kept is dropped
            // entirely, not even written to the comment.
            if (list.Any(v => SearchNormalizer.QueryKey(v) == SearchNormalizer.QueryKey(value))) return;
            // The limit is 2 for «Телефон» and 1 for anything else. For example, a third distinct
            // phone becomes a comment line «Телефон: …».
            if (list.Count < (caption == "Телефон" ? 2 : 1)) list.Add(value);
            else comment.Add($"{caption}: {value}");
        }

        // Contacts is sorted by (person, contact) number, so this order decides which phones take
        // the two slots.
        foreach (var group in columns.Contacts.Values)
        {
            var value = Field(cells, group, "Значение");
            if (value == null) continue;
            var label = Field(cells, group, "Тип") ?? "";
            var kind = label.ToLowerInvariant();
            var digits = value.Count(char.IsAsciiDigit);
            // Any value with '@' counts as e-mail whatever its label says. A value labelled mail
            // or почта without '@' goes nowhere.
            if (value.Contains('@')) AddContact(emails, value, "E-mail");
            else if (!kind.Contains("mail") && !kind.Contains("почт"))
            {
                // A value is a phone when its label looks phone-like and not fax, or when the
                // label is empty and the value has at least five digits. For example, an
                // unlabelled «12-34» has 4 digits, so it goes to the comment as «Контакт: 12-34».
                var phone = !kind.Contains("факс") && (kind.Contains("тел") || kind.Contains("моб") || kind.Contains("сот") ||
                    kind.Contains("phone") || kind.Length == 0 && digits >= 5);
                if (phone)
                {
                    // Phone-labelled values with fewer than five digits are discarded without a
                    // comment.
                    if (digits >= 5) AddContact(phones, value, "Телефон");
                }
                else if (digits > 0 || value.Any(char.IsLetter))
                    comment.Add($"{(label.Length > 0 ? label : "Контакт")}: {value}");
            }

            // The contact's note is kept whether or not the value itself was used.
            var note = Field(cells, group, "Примечание");
            if (note != null) comment.Add($"{value} — {note}");
        }

        var innRaw = Cell(cells, columns.Plain("ИНН"));
        // Requisite keeps only digits; the allowed lengths matter only for restoring a leading
        // zero lost in a numeric cell.
        var inn = Requisite(innRaw, 10, 12);
        // An INN that fails validation goes to the comment and the notes and is cleared, so it
        // neither becomes a field nor counts toward keeping the row.
        if (inn != null && !RequisitesValidator.IsValidInn(inn))
        {
            comment.Add($"ИНН в прежней программе: {Text(innRaw)}");
            notes.Add($"ИНН {Text(innRaw)} неверный — записан в комментарий");
            inn = null;
        }
        var kpp = Requisite(Cell(cells, columns.Plain("КПП")), 9);
        var documentName = Name(Value("Наименование для документов"));
        var programName = Name(Value("Наименование в программе"));
        // The type is decided after INN validation, so an invalid 10-digit INN cannot make the
        // client a company. The document name is preferred for spotting a legal form.
        var type = TypeOf(Value("Тип клиента"), inn, kpp, documentName ?? programName, notes);
        // A KPP is kept only for a company and only at exactly 9 digits; otherwise it goes to the
        // comment. TypeOf already saw it before this check.
        if (kpp != null && (type != ClientType.Company || kpp.Length != 9))
        {
            comment.Add($"КПП в прежней программе: {kpp}");
            kpp = null;
        }
        // OGRN has no field of its own, so any non-zero value is written to the comment.
        var ogrn = Requisite(Cell(cells, columns.Plain("ОГРН")), 13, 15);
        if (ogrn != null) comment.Add($"ОГРН: {ogrn}");
        var certificate = Value("Номер свидетельства ИП");
        var issued = Value("Дата выдачи ИП");
        if (certificate != null || issued != null)
            comment.Add("Свидетельство ИП" + (certificate == null ? "" : " № " + certificate) + (issued == null ? "" : " от " + issued));

        // Persons come in ascending group number, so the first one is the lowest-numbered contact
        // person.
        var persons = columns.Persons.Values.Select(p => PersonOf(cells, p)).ToList();
        var first = persons.FirstOrDefault();
        string name;
        bool stub;
        if (type == ClientType.Person)
        {
            var fromProgram = PersonName(programName, out var programStub);
            // For a private person the name is chosen in this order: the first person's real name,
            // the program name stripped of stubs, the document name stripped of stubs, then the
            // placeholder.
            name = first?.Name ?? fromProgram ?? PersonName(documentName, out _) ?? "Без имени";
            // stub is set when the first person had a placeholder part, or when there is no person
            // name and the program name contained stub words.
            stub = first is { Stub: true } || first?.Name == null && programStub;
            // The old program name goes to the comment only when it has words of three or more
            // letters missing from the chosen name.
            if (fromProgram != null && HasOtherWords(fromProgram, name)) comment.Add($"Название в прежней программе: {programName}");
            if (first?.Birthday != null) comment.Add($"Дата рождения: {first.Birthday}");
            foreach (var person in persons.Skip(1).Where(p => p.Name != null))
                comment.Add($"Контактное лицо: {person.Name}" + (person.Birthday != null ? $", дата рождения {person.Birthday}" : ""));
        }
        else
        {
            // For a company the name is chosen from the document name, then the program name, then
            // the first person; every named person goes to the comment.
            name = documentName ?? programName ?? first?.Name ?? "Без названия";
            stub = false;
            // Both names must exist: without a document name the chosen name is the program name
            // itself, and the comparison would always be false.
            if (programName != null && documentName != null && HasOtherWords(programName, name))
                comment.Add($"Название в прежней программе: {programName}");
            foreach (var person in persons.Where(p => p.Name != null))
                comment.Add($"Контактное лицо: {person.Name}");
        }

        var actual = Address(Value("Фактический адрес"));
        var legal = Address(Value("Юридический адрес"));
        var postal = Address(Value("Почтовый адрес"));
        // The actual address is preferred. Legal and postal addresses are written to the comment
        // only when their normalized key differs from the chosen one, so the chosen address itself
        // is never repeated.
        var address = actual ?? legal ?? postal;
        foreach (var (caption, other) in new[] { ("Юридический адрес", legal), ("Почтовый адрес", postal) })
            if (other != null && SearchNormalizer.Key(other) != SearchNormalizer.Key(address))
                comment.Add($"{caption}: {other}");

        var folder = Value("Папка");
        // Folder and category are compared with exact string equality against the usual value from
        // Parse.
        if (folder != null && folder != usualFolder) comment.Add($"Папка в прежней программе: {folder}");
        var category = Value("Категория цены на товары");
        if (category != null && category != usualCategory) comment.Add($"Категория цены в прежней программе: {category}");
        foreach (var caption in new[] { "Скидка на товары", "Скидка на работы" })
        {
            var discount = Value(caption);
            // Trailing '%' and spaces are trimmed before parsing; zero and unparsable discounts
            // are left out. For example, «5» becomes «Скидка на товары в прежней программе: 5 %».
            if (discount != null && SupplierParsing.Number(discount.TrimEnd('%', ' ')) is { } percent && percent != 0)
                comment.Add($"{caption} в прежней программе: {discount}" + (discount.Contains('%') ? "" : " %"));
        }
        // Only a positive parsed rate is written, formatted by Money.FormatRub.
        if (SupplierParsing.Kopecks(Value("Стоимость нормочаса")) is { } rate && rate > 0)
            comment.Add($"Нормочас в прежней программе: {Money.FormatRub(rate)}");

        var cars = new List<AdCar>();
        foreach (var group in columns.Cars.Values)
            if (CarOf(cells, group, thisYear, notes) is { } car) cars.Add(car);

        // The row is rejected only when the name starts with «Без », as the two placeholders do,
        // and there are no phones, e-mail, valid INN or cars.
        if (name.StartsWith("Без ", StringComparison.Ordinal) && phones.Count == 0 && emails.Count == 0 && inn == null && cars.Count == 0)
            return null;

        // The name is cut to 300 characters, and the comment becomes null when nothing was
        // collected.
        return new AdClient(row, Value("Идентификатор"), type, name.Length > 300 ? name[..300] : name,
            phones.ElementAtOrDefault(0), phones.ElementAtOrDefault(1), emails.FirstOrDefault(), inn, kpp, address,
            comment.Count == 0 ? null : string.Join("\n", comment), cars, stub, notes);
    }

    /// <summary>
    /// Автомобиль из группы колонок «Автомобиль[N].*» или <c>null</c>, если нет ни марки, ни модели, ни VIN, ни госномера.
    /// Год вне 1900…<paramref name="thisYear"/>+1 не записывается, а уходит в примечание автомобиля.
    /// </summary>
    private static AdCar? CarOf(object?[] cells, IReadOnlyDictionary<string, int> group, int thisYear, List<string> notes)
    {
        var make = Name(Field(cells, group, "Марка"));
        var model = Name(Field(cells, group, "Модель"));
        // VIN and plate are normalized first, then need a key of at least 6 or 4 characters that
        // is not one repeated character, so «000000» is rejected.
        var vin = Identifier(SearchNormalizer.Vin(Field(cells, group, "VIN")), 6);
        var plate = Identifier(SearchNormalizer.Plate(Field(cells, group, "Госномер")), 4);
        // A group holding only a colour, a year or a remark yields no car.
        if (make == null && model == null && vin == null && plate == null) return null;

        var remarks = new List<string>();
        var remark = Field(cells, group, "Примечание");
        if (remark != null) remarks.Add(remark);

        int? year = null;
        // The year is read only when the column exists and the cell is neither null nor DBNull.
        if (group.TryGetValue("Год выпуска", out var column) && Cell(cells, column) is { } raw and not DBNull)
        {
            // A DateTime gives its year and a double is truncated (1980.0 gives 1980). Text takes
            // the first 19xx or 20xx run, so «01.01.1977» gives 1977.
            year = raw is DateTime date ? date.Year
                : raw is double number ? (int)number
                : YearText().Match(Text(raw) ?? "") is { Success: true } match
                    ? int.Parse(match.Value, CultureInfo.InvariantCulture) : default(int?);
            // Years outside 1900 to thisYear + 1 are cleared. For example, 1890.0 parses as 1890
            // and is rejected.
            if (year is not { } y || y < 1900 || y > thisYear + 1)
            {
                // Rejected text is kept in the remarks only if it has a digit 1 to 9, so «0»
                // simply disappears.
                if (Text(raw) is { } text && text.Any(c => c is >= '1' and <= '9'))
                    remarks.Add($"Год выпуска в прежней программе: {text}");
                year = null;
            }
        }

        var car = new AdCar(Name(Field(cells, group, "Идентификатор")), make ?? NoMake, model, year, plate, vin,
            Name(Field(cells, group, "Цвет")), remarks.Count == 0 ? null : string.Join("\n", remarks));
        // A car without a make gets NoMake and a note naming it by car.Title.
        if (make == null) notes.Add($"автомобиль {car.Title} без марки — марка «{NoMake}»");
        return car;
    }

    /// <summary>Колонки, найденные по шапке: обычные — по имени, повторяющиеся группы — по номеру строки внутри группы.</summary>
    private sealed partial class Columns
    {
        /// <summary>
        /// The contact pattern is tried first because contact column names also match the broader
        /// person pattern.
        /// </summary>
        [GeneratedRegex("^Контактная персона\\[(\\d+)\\]\\.Контакты\\[(\\d+)\\]\\.(.+)$", RegexOptions.IgnoreCase)]
        private static partial Regex ContactColumn();
        [GeneratedRegex("^Контактная персона\\[(\\d+)\\]\\.(.+)$", RegexOptions.IgnoreCase)]
        private static partial Regex PersonColumn();
        [GeneratedRegex("^Автомобиль\\[(\\d+)\\]\\.(.+)$", RegexOptions.IgnoreCase)]
        private static partial Regex CarColumn();

        /// <summary>
        /// Plain column names are case-insensitive, and the first column with a given name wins
        /// through TryAdd.
        /// </summary>
        private readonly Dictionary<string, int> _plain = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Контактные лица по номеру строки: фамилия, имя, отчество, день рождения.</summary>
        public SortedDictionary<int, Dictionary<string, int>> Persons { get; } = new();
        /// <summary>Контакты по паре «лицо · контакт»: тип и значение.</summary>
        public SortedDictionary<(int, int), Dictionary<string, int>> Contacts { get; } = new();
        /// <summary>Автомобили по номеру строки.</summary>
        public SortedDictionary<int, Dictionary<string, int>> Cars { get; } = new();

        public int? Plain(string name) => _plain.TryGetValue(name, out var c) ? c : null;

        /// <summary>
        /// Each header cell goes into exactly one of the four maps by its position; empty header
        /// cells are skipped.
        /// </summary>
        public static Columns Of(object?[] header)
        {
            var columns = new Columns();
            for (var index = 0; index < header.Length; index++)
            {
                var name = Text(header[index]);
                if (name == null) continue;
                var contact = ContactColumn().Match(name);
                if (contact.Success)
                    Put(columns.Contacts, (Number(contact, 1), Number(contact, 2)), contact.Groups[3].Value, index);
                else if (PersonColumn().Match(name) is { Success: true } person)
                    Put(columns.Persons, Number(person, 1), person.Groups[2].Value, index);
                else if (CarColumn().Match(name) is { Success: true } car)
                    Put(columns.Cars, Number(car, 1), car.Groups[2].Value, index);
                else columns._plain.TryAdd(name, index);
            }
            return columns;
        }

        private static int Number(Match match, int group) => int.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);

        private static void Put<TKey>(SortedDictionary<TKey, Dictionary<string, int>> groups, TKey key, string field, int column)
        {
            // Field names inside a group are trimmed and case-insensitive, and a repeated field
            // keeps its first column.
            if (!groups.TryGetValue(key, out var fields)) groups[key] = fields = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            fields.TryAdd(field.Trim(), column);
        }
    }

    /// <summary>Одно контактное лицо из выгрузки: его имя, признак «это заглушка» и день рождения.</summary>
    private sealed record PersonData(string? Name, bool Stub, string? Birthday);

    private static PersonData PersonOf(object?[] cells, IReadOnlyDictionary<string, int> group)
    {
        // The parts are read in surname, first name, patronymic order, and Real drops stubs and
        // letterless parts.
        var parsed = new[] { "Фамилия", "Имя", "Отчество" }.Select(f => Field(cells, group, f)).ToList();
        var real = parsed.Select(Real).OfType<string>().ToList();
        // A DateTime birthday is written as dd.MM.yyyy; any other cell is taken as its text.
        string? birthday = group.TryGetValue("Дата рождения", out var bc)
            ? Cell(cells, bc) is DateTime date ? date.ToString("dd.MM.yyyy", Ru) : Text(Cell(cells, bc))
            : null;
        // Stub is true when some part was present but rejected. For example, «Нет» and «Иван» give
        // Name «Иван» with Stub true.
        return new PersonData(real.Count == 0 ? null : string.Join(" ", real), parsed.Any(p => p != null && Real(p) == null), birthday);
    }

    /// <summary>Заглушки вместо фамилии, имени или отчества: сами по себе ничего не означают.</summary>
    private static readonly HashSet<string> Stubs = new(StringComparer.OrdinalIgnoreCase)
    {
        "нет", "нету", "не указано", "не указана", "не указан", "неизвестно", "неизв", "нет данных", "без фамилии", "фамилия", "клиент", "x", "х",
    };

    /// <summary>Часть имени со схлопнутыми пробелами, если в ней есть буквы и она не заглушка: «нет», «не указано».</summary>
    internal static string? Real(string? part)
    {
        if (part == null) return null;
        // Inner whitespace collapses to single spaces. The stub lookup ignores surrounding dots,
        // commas and hyphens, so «Не указано.» is treated as a stub.
        var text = Spaces().Replace(part.Trim(), " ");
        return text.Any(char.IsLetter) && !Stubs.Contains(text.Trim('.', ',', '-', ' ')) ? text : null;
    }

    /// <summary>ФИО клиента из строки «Имя»/«Наименование в программе»: убирает заглушки; возвращает, есть ли они среди слов.</summary>
    private static string? PersonName(string? text, out bool stub)
    {
        stub = false;
        if (text == null) return null;
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var real = words.Where(w => Real(w) != null).ToList();
        // stub is true when at least one word was removed. For example, «Иванов нет» returns
        // «Иванов» with stub true.
        stub = real.Count < words.Length;
        return real.Count == 0 ? null : string.Join(" ", real);
    }

    /// <summary>
    /// Есть ли в <paramref name="text"/> слова из трёх и более букв, которых нет в <paramref name="name"/>:
    /// тогда прежнее название сохраняется в комментарий для ручной проверки.
    /// </summary>
    private static bool HasOtherWords(string text, string name)
    {
        // Both sides are compared by SearchNormalizer.Key, so differences that the key removes do
        // not count; words under three letters are ignored.
        var known = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(SearchNormalizer.Key).ToHashSet();
        return text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(SearchNormalizer.Key)
            .Any(w => w.Count(char.IsLetter) >= 3 && !known.Contains(w));
    }

    /// <summary>Категория клиента; то, что не разобралось, — по составу реквизитов; спорное — в комментарий.</summary>
    private static ClientType TypeOf(string? type, string? inn, string? kpp, string? name, List<string> notes)
    {
        var known = type?.Trim().ToLowerInvariant() ?? "";
        // Exact codes are checked first; «ип» counts as a company here.
        if (known == "фл") return ClientType.Person;
        if (known == "юл" || known == "ип") return ClientType.Company;
        // After the exact codes, substrings are tested; Ip matches «ип» only as a standalone word,
        // not inside a longer word.
        if (known.Contains("юр") || known.Contains("организ") || known.Contains("предприн") || known.Contains("компан") || Ip().IsMatch(known))
            return ClientType.Company;
        if (known.Contains("физ") || known.Contains("частн") || known.Contains("личн")) return ClientType.Person;

        // Fallback: a 10-digit INN, any KPP, or a legal-form prefix in the name makes a company. A
        // 12-digit INN alone leaves a person.
        var kind = inn?.Length == 10 || kpp != null || name != null && OrganizationForm().IsMatch(name)
            ? ClientType.Company : ClientType.Person;
        // A note is added only when a type was given but not recognized; an empty type is resolved
        // silently.
        if (known.Length > 0) notes.Add($"тип клиента «{type}» не знаком — загружен как " +
            (kind == ClientType.Company ? "организация" : "частное лицо"));
        return kind;
    }

    /// <summary>Реквизиты — текст: «0110188» не должно стать числом и потерять ведущий ноль.</summary>
    private static string? Requisite(object? raw, params int[] lengths)
    {
        var digits = new string((Text(raw) ?? "").Where(char.IsAsciiDigit).ToArray());
        // Empty and all-zero values count as absent.
        if (digits.Length == 0 || digits.All(c => c == '0')) return null;
        // Only a numeric cell gets a zero prefix, and only when one more digit reaches an allowed
        // length. For example, an 8-digit number read for a KPP becomes «0» plus those 8 digits,
        // giving 9.
        return raw is double && lengths.Contains(digits.Length + 1) ? "0" + digits : digits;
    }

    /// <summary>VIN/госномер, действительно прочитанные из данных: не сводящиеся к одному повторяющемуся символу.</summary>
    private static string? Identifier(string value, int minLength)
    {
        var key = SearchNormalizer.Key(value);
        // A key shorter than the minimum, or made of one repeated character, is treated as absent.
        return key.Length >= minLength && key.Distinct().Count() != 1 ? value : null;
    }

    /// <summary>Имя как есть, пробелы схлопнуты; пустое и «0» — <c>null</c>.</summary>
    private static string? Name(string? text) =>
        text != null && text.Any(char.IsLetterOrDigit) && text.Trim() != "0" ? Spaces().Replace(text.Trim(), " ") : null;

    /// <summary>Адрес как есть (включая почтовый индекс в начале), пробелы — схлопнуты.</summary>
    private static string? Address(string? text) => text != null && text.Any(char.IsLetter) ? Spaces().Replace(text.Trim(), " ") : null;

    /// <summary>Значение, которое стоит не меньше чем в девяти строках из десяти, или <c>null</c>, если такого нет.</summary>
    private static string? Usual(IEnumerable<string?> values)
    {
        var list = values.ToList();
        var top = list.OfType<string>().GroupBy(v => v).OrderByDescending(g => g.Count()).FirstOrDefault();
        // Empty cells still count in the total. For example, with 100 rows a value seen in 90 of
        // them passes (900 ≥ 900), but one seen in 89 does not.
        return top == null || top.Count() * 10 < list.Count * 9 ? null : top.Key;
    }

    private static bool Is(object? value, string text) => string.Equals(Text(value), text, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null, negative or out-of-range column gives null, so short rows are read like empty ones.
    /// </summary>
    private static object? Cell(object?[] cells, int? column) => column is { } c && c >= 0 && c < cells.Length ? cells[c] : null;

    private static string? Field(object?[] cells, IReadOnlyDictionary<string, int> group, string name) =>
        !group.TryGetValue(name, out var column) ? null : Text(Cell(cells, column));

    /// <summary>
    /// Whole doubles below 1e15 print without decimals (1980.0 gives «1980»); other doubles use
    /// ru-RU, so 0.5 gives «0,5». Dates at midnight omit the time.
    /// </summary>
    internal static string? Text(object? value) => value switch
    {
        null or DBNull => null,
        string s => s.Trim() is { Length: > 0 } t ? t : null,
        double d => d == Math.Floor(d) && Math.Abs(d) < 1e15 ? ((long)d).ToString(CultureInfo.InvariantCulture) : d.ToString(Ru),
        DateTime date => date.TimeOfDay == TimeSpan.Zero ? date.ToString("dd.MM.yyyy", Ru) : date.ToString("dd.MM.yyyy HH:mm", Ru),
        true => "да", false => "нет",
        _ => value.ToString()?.Trim() is { Length: > 0 } s ? s : null,
    };

    [GeneratedRegex(@"\s+")] private static partial Regex Spaces();
    /// <summary>Год из записи вида «1977.0» или из даты 01.01.1977: первое четырёхзначное число, начинающееся с 19 или 20.</summary>
    [GeneratedRegex(@"(19|20)\d\d")] private static partial Regex YearText();
    /// <summary>Сокращение «ип» как самостоятельное слово: граница не буква кириллицы.</summary>
    [GeneratedRegex(@"(^|[^а-яё])ип([^а-яё]|$)")] private static partial Regex Ip();
    /// <summary>Наименование начинается с признака организационно-правовой формы.</summary>
    [GeneratedRegex(@"^\s*(ООО|ОАО|ЗАО|ПАО|АО|ИП|НКО|ГУП|МУП|ФГУП|ТОО)\b", RegexOptions.IgnoreCase)]
    private static partial Regex OrganizationForm();

    /// <summary>Русские правила записи дат и дробных чисел.</summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
}
