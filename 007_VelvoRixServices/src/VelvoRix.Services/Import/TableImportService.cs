/*
 * Loads clients from a parsed table into the database and writes a plain-text report of the run.
 * Column headers are matched against alias lists to suggest a column-to-field map, and `Missing`
 * checks whichever map is used. `ClientsAsync` first takes a backup when one is possible. It then
 * reads the existing clients into lookup maps, turns each row into a `Client` and skips rows that
 * match an existing client or one added earlier from the same file. Changes are saved in chunks
 * inside one transaction. `Result` then writes the report and builds the `TableImportResult`.
 */
using System.Text;
using System.Text.RegularExpressions;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Import;

/// <summary>Загрузка клиентов и товаров из таблиц: раскладка колонок по шапкам, проверка раскладки,<br />
/// запись в базу и отчёт о загрузке.</summary>
public sealed partial class TableImportService(Microsoft.EntityFrameworkCore.IDbContextFactory<AppDbContext> dbFactory, BackupService backups, AppPaths paths, VelvoRix.Data.IClock clock, UserSession session)
{
    /// <summary>
    /// Every 500 rows, progress is reported and pending additions are flushed with
    /// SaveChangesAsync; the flushes stay inside the one transaction that is committed after the
    /// loop.
    /// </summary>
    private const int Chunk = 500;
    /// <summary>
    /// Names longer than this are cut to 300 characters, and the trailing spaces the cut leaves are
    /// trimmed.
    /// </summary>
    private const int MaxName = 300;

    private readonly Microsoft.EntityFrameworkCore.IDbContextFactory<AppDbContext> dbFactory = dbFactory;
    private readonly BackupService backups = backups;
    private readonly AppPaths paths = paths;
    private readonly VelvoRix.Data.IClock clock = clock;
    /// <summary>
    /// The session serves both the permission check in ClientsAsync and the employee name printed
    /// in the report.
    /// </summary>
    private readonly UserSession session = session;

    /// <summary>Словарь шапок: ключ — <see cref="TableFile.Key" /> названия колонки, при повторе ключа берётся первое поле.</summary>
    private static Dictionary<string, T> Headers<T>(Dictionary<T, string[]> names) where T : struct, Enum => names
        .SelectMany(n => n.Value.Select(h => (Key: TableFile.Key(h), Field: n.Key)))
        .DistinctBy(n => n.Key).ToDictionary(n => n.Key, n => n.Field);

    /// <summary>
    /// Each alias is stored under its TableFile.Key, so lookups match the normalised header rather
    /// than its exact spelling; Headers keeps a single field for a key that two aliases share, so
    /// ToDictionary never sees a duplicate.
    /// </summary>
    private static readonly Dictionary<string, ClientField> ClientHeaders = Headers<ClientField>(new()
    {
        [ClientField.Name] = ["Наименование", "Контрагент", "Клиент", "Покупатель", "Заказчик", "Партнер", "ФИО", "Имя", "Название", "Краткое наименование", "Наименование краткое",
            "Наименование в программе", "Клиент ФИО"],
        [ClientField.FullName] = ["Полное наименование", "Наименование полное", "Наименование для документов", "Официальное наименование", "Рабочее наименование"],
        [ClientField.Kind] = ["Юр. / физ. лицо", "Юр/физ лицо", "Юридическое / физическое лицо", "Юридическое физическое лицо", "Вид контрагента", "Тип контрагента", "Тип клиента", "Вид клиента", "Юр. лицо / физ. лицо"],
        [ClientField.Inn] = ["ИНН", "ИНН контрагента", "ИНН клиента"],
        [ClientField.Kpp] = ["КПП", "КПП контрагента"],
        [ClientField.Phone] = ["Телефон", "Тел", "Телефоны", "Мобильный телефон", "Контактный телефон", "Сотовый", "Сотовый телефон", "Мобильный", "Рабочий телефон", "Домашний телефон",
            "Телефон контрагента", "Телефон клиента", "Номер телефона"],
        [ClientField.Email] = ["Email", "E-mail", "Эл. почта", "Электронная почта", "Почта", "Адрес электронной почты", "Емейл"],
        [ClientField.Address] = ["Адрес", "Юридический адрес", "Фактический адрес", "Почтовый адрес", "Адрес доставки", "Юр. адрес", "Факт. адрес"],
        [ClientField.Comment] = ["Комментарий", "Примечание", "Дополнительная информация", "Заметки", "Описание"],
    });

    private static readonly Dictionary<string, ProductField> ProductHeaders = Headers<ProductField>(new()
    {
        [ProductField.Article] = ["Артикул", "Арт", "Каталожный номер", "Номер детали", "Партномер", "Артикул производителя", "Код производителя", "Оригинальный номер",
            "Part number", "Article"],
        [ProductField.Code] = ["Код", "Код товара", "Код номенклатуры"],
        [ProductField.Brand] = ["Бренд", "Производитель", "Марка", "Изготовитель", "Фирма", "Торговая марка", "Brand"],
        [ProductField.Name] = ["Наименование", "Номенклатура", "Товар", "Название", "Наименование товара", "Наименование номенклатуры", "Запчасть"],
        [ProductField.Unit] = ["Ед. изм.", "Ед.", "Единица", "Единица измерения", "Ед. измерения", "Базовая единица измерения", "Единица хранения", "Единица хранения остатков"],
        [ProductField.Group] = ["Группа", "Родитель", "Группа номенклатуры", "Группа товаров", "Категория", "Папка"],
        [ProductField.Price] = ["Цена", "Цена продажи", "Розничная цена", "Цена розничная", "Розница", "Розничная", "Продажная цена"],
        [ProductField.Quantity] = ["Остаток", "Количество", "Кол-во", "Кол.", "Конечный остаток", "В наличии", "На складе", "Остаток на складе", "Свободный остаток"],
        [ProductField.Cost] = ["Себестоимость", "Закупочная цена", "Цена закупки", "Закупка", "Цена поступления", "Учетная цена", "Входная цена"],
        [ProductField.Sum] = ["Сумма", "Стоимость", "Сумма остатка", "Стоимость остатка", "Сумма по закупке"],
        [ProductField.Comment] = ["Комментарий", "Примечание", "Описание"],
    });

    /// <summary>Что в колонке с этой шапкой — для таблицы клиентов.</summary>
    public static ClientField ClientFieldOf(string header) => ClientHeaders.GetValueOrDefault(TableFile.Key(header));
    /// <summary>Что в колонке с этой шапкой — для таблицы товаров.</summary>
    public static ProductField ProductFieldOf(string header) => ProductHeaders.GetValueOrDefault(TableFile.Key(header));

    /// <summary>Читает таблицу клиентов; понятные шапки — те, что знает <see cref="ClientFieldOf" />.</summary>
    public static TableFile ReadClients(string path)
    {
        // ClientFieldOf returns the enum default for an unknown header, so the predicate is true
        // only for headers found in ClientHeaders.
        return TableFile.Read(path, h => ClientFieldOf(h) != default);
    }

    /// <inheritdoc cref="ReadClients" />
    public static TableFile ReadProducts(string path) => TableFile.Read(path, h => ProductFieldOf(h) != default);

    /// <summary>Раскладка колонок, которую предлагает загрузчик: по шапкам колонок <paramref name="file" />.</summary>
    public static Dictionary<int, TField> Guess<TField>(TableFile file, Func<string, TField> fieldOf) where TField : struct, Enum =>
        file.Columns.Select(c => (c.Index, Field: fieldOf(c.Header))).Where(c => !c.Field.Equals(default(TField))).ToDictionary(c => c.Index, c => c.Field);

    /// <summary>Что не так с раскладкой. <c>null</c> — годится. Товар без артикула (или кода) и без наименования не записывается.</summary>
    public static string? Missing(IReadOnlyCollection<ClientField> fields) =>
        fields.Contains(ClientField.Name) || fields.Contains(ClientField.FullName) ? null : "Укажите, в какой колонке наименование или ФИО клиента.";

    /// <inheritdoc cref="Missing(System.Collections.Generic.IReadOnlyCollection{VelvoRix.Services.Import.ClientField})" />
    public static string? Missing(IReadOnlyCollection<ProductField> fields) => fields.Contains(ProductField.Article) || fields.Contains(ProductField.Code)
        ? fields.Contains(ProductField.Name) ? null : "Укажите, в какой колонке наименование товара."
        : "Укажите, в какой колонке артикул (или код) товара.";

    /// <summary>Загружает таблицу клиентов. <paramref name="map" /> — номер колонки → что в ней, из <see cref="Guess{TField}" /> или от мастера.</summary>
    public async Task<TableImportResult> ClientsAsync(TableFile file, IReadOnlyDictionary<int, ClientField> map, IProgress<string>? progress = null)
    {
        // The permission check comes before the map check, the backup and any database access.
        session.Demand("загружать клиентов из файла");
        // Only the mapped fields count here, not whether cells hold data, so a map that has
        // FullName but no Name passes.
        if (Missing(map.Values.ToList()) is { } missing) throw new ServiceException(missing);

        // The backup is taken before the context and the transaction are opened; it is null when
        // copies cannot be made, and the report then omits the backup line.
        var backup = await BackupAsync(progress);
        await using var ctx = await dbFactory.CreateDbContextAsync();
        // IgnoreQueryFilters brings in clients that the query filters would hide, with IsDeleted
        // carried along, so rows matching a deleted client can be reported instead of loaded
        // again.
        var seen = await ctx.Clients.IgnoreQueryFilters().AsNoTracking()
            .Select(c => new { c.Id, c.Name, c.Phone, c.Phone2, c.Inn, c.Kpp, c.IsDeleted }).ToListAsync();
        // The INN list keeps deleted clients, so an INN match is the only lookup that can find a
        // client in the bin.
        var seenInn = seen.Where(c => c.Inn != null)
            .Select(c => (Inn: c.Inn!, c.Kpp, Seen: new Seen(c.Id, c.Name, c.IsDeleted))).ToList();
        // Each live client gives one key per phone it has, pairing its normalised name with the
        // phone's query key; when several clients share a key, the first is kept. A client with
        // both Phone and Phone2 set therefore gets two entries.
        var seenPhone = seen.Where(c => !c.IsDeleted).SelectMany(c => new[] { c.Phone, c.Phone2 }
            .OfType<string>().Select(p => (Key: (SearchNormalizer.Key(c.Name), SearchNormalizer.QueryKey(p)), c.Id, c.Name)))
            .GroupBy(c => c.Key).ToDictionary(c => c.Key, c => new Seen(c.First().Id, c.First().Name, false));
        // Name-only matching covers just live clients that have no INN and no phones, so a row is
        // never merged by name with a client that has requisites.
        var byName = seen.Where(c => !c.IsDeleted && c.Inn == null && c.Phone == null && c.Phone2 == null)
            .GroupBy(c => SearchNormalizer.Key(c.Name)).ToDictionary(c => c.Key, c => new Seen(c.First().Id, c.First().Name, false));
        var problems = new List<string>();
        // These counters feed only the summary lines at the end.
        int added = 0, addedCompanies = 0, alreadyThere = 0, namesOnly = 0, skipped = 0;

        // Every chunked save below runs inside this transaction, which is committed once after the
        // last row.
        await using var transaction = await ctx.BeginWorkAsync();
        for (var i = 0; i < file.Rows.Count; i++)
        {
            var row = file.Rows[i];
            var values = new Values<ClientField>(file, row, map);
            // A row with no text in any mapped column is skipped silently and appears in no
            // counter.
            if (values.Empty) continue;
            // Name is preferred, and FullName is the fallback, so a row holding only a full name
            // still loads.
            var name = Clean(values.Text(ClientField.Name)) ?? Clean(values.Text(ClientField.FullName));
            if (name != null && name.Length > MaxName) name = name[..MaxName].TrimEnd();
            // A row whose name is still null after Clean is listed as a problem and counted as
            // skipped.
            if (name == null) { problems.Add($"Строка {row.Number}: нет наименования — не загружена"); skipped++; continue; }
            var where = $"Строка {row.Number}, «{name}»";

            // Неверный ИНН не теряем — пишем его в комментарий; КПП бывает только у организации.
            var fields = new List<string>();
            var notes = new List<string>();
            // The raw cell value is kept so that Requisite can see whether the spreadsheet stored
            // the INN as a number.
            var rawInn = values.Raw(ClientField.Inn);
            var inn = Requisite(rawInn, 10, 12);
            // An INN that fails validation is kept in the comment as typed and noted in problems;
            // clearing it means it no longer affects the client type or the duplicate search.
            if (inn != null && !RequisitesValidator.IsValidInn(inn)) { fields.Add($"ИНН в прежней программе: {TableFile.Text(rawInn)}"); notes.Add($"ИНН {TableFile.Text(rawInn)} неверный — записан в комментарий"); inn = null; }
            var kpp = Requisite(values.Raw(ClientField.Kpp), 9);
            var type = TypeOf(values.Text(ClientField.Kind), inn, kpp, name, notes);
            // A KPP survives only on a company and only with exactly 9 digits; in any other case
            // it moves into the comment.
            if (kpp != null && (type != ClientType.Company || kpp.Length != 9)) { fields.Add($"КПП в прежней программе: {kpp}"); kpp = null; }

            var phones = new List<string>();
            // Each phone cell is split with PhoneSplit. A part counts as a phone only if it has at
            // least 5 ASCII digits and its query key is new, so the same number written twice
            // yields one phone.
            foreach (var (_, raw) in values.All(ClientField.Phone))
                foreach (var part in PhoneSplit().Split(TableFile.Text(raw)).Select(p => p.Trim()))
                    if (part.Count(char.IsAsciiDigit) >= 5 && phones.All(p => SearchNormalizer.QueryKey(p) != SearchNormalizer.QueryKey(part))) phones.Add(part);
            // The first two phones fill Phone and Phone2; any further phones go into the comment.
            fields.AddRange(phones.Skip(2).Select(p => $"Телефон: {p}"));

            // У одного контрагента бывает несколько ящиков: первый — основной, остальные — в комментарий.
            var emails = values.All(ClientField.Email).SelectMany(v => EmailSplit().Split(TableFile.Text(v.Value))).Select(e => e.Trim())
                .Where(e => e.Contains('@')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The first distinct address containing @ becomes Email, and the rest go into the
            // comment; the comparison ignores case.
            fields.AddRange(emails.Skip(1).Select(e => $"Email: {e}"));

            // Первый адрес — основной, остальные (если отличаются) — в комментарий с названием колонки. Что без единой буквы — не адрес.
            var addresses = values.All(ClientField.Address)
                .Select(v => (v.Header, Clean: Clean(TableFile.Text(v.Value)))).Where(a => a.Clean != null && a.Clean.Any(char.IsLetter)).ToList();
            // Additional addresses are labelled with their column header, and any that equal the
            // first address are dropped.
            fields.AddRange(addresses.Skip(1).Where(a => a.Clean != addresses[0].Clean).Select(a => $"{a.Header}: {a.Clean}"));

            var full = Clean(values.Text(ClientField.FullName));
            // The full name is kept only for companies, and only when its normalised key differs
            // from the name's.
            if (type == ClientType.Company && full != null && SearchNormalizer.Key(full) != SearchNormalizer.Key(name)) fields.Insert(0, $"Полное наименование: {full}");
            // Inserting at position 0 after the full name puts the comment cells first, then the
            // full name, then the requisite, phone, email and address notes; Note columns are
            // appended last.
            fields.InsertRange(0, values.All(ClientField.Comment).Select(v => TableFile.Text(v.Value)));
            fields.AddRange(values.All(ClientField.Note).Select(v => $"{v.Header}: {TableFile.Text(v.Value)}"));
            // Remarks from the INN check and TypeOf are prefixed with the row number and name.
            problems.AddRange(notes.Select(n => $"{where}: {n}"));

            // Строка, где есть только наименование, — обычно папка (группа) из 1С, а не клиент.
            if (inn == null && kpp == null && phones.Count == 0 && emails.Count == 0 && addresses.Count == 0 && fields.Count == 0 && values.Text(ClientField.Kind) == null)
            { problems.Add($"{where}: только наименование (обычно это папка 1С) — не загружена"); namesOnly++; continue; }

            var nameKey = SearchNormalizer.Key(name);
            // The duplicate search is tried in order: INN first, with the KPPs compared only when
            // both are present; otherwise any phone paired with the same normalised name;
            // otherwise the name alone. For example, an existing client with the same INN and no
            // KPP matches a row that has a KPP, but two different KPPs do not match.
            var twin = inn != null ? seenInn.Where(c => c.Inn == inn && (c.Kpp == null || kpp == null || c.Kpp == kpp)).Select(c => c.Seen).FirstOrDefault()
                : phones.Count > 0 ? phones.Select(p => seenPhone.GetValueOrDefault((nameKey, SearchNormalizer.QueryKey(p)))).FirstOrDefault(s => s != null)
                : byName.GetValueOrDefault(nameKey);
            // Matches, deleted ones included, are counted as already there; a deleted match also
            // gets a problem line saying it was not loaded again.
            if (twin != null)
            {
                if (twin.Deleted) problems.Add($"{where}: удалён в программе (в корзине) — не загружен снова");
                alreadyThere++;
                continue;
            }

            // When the row has no address, FirstOrDefault gives a default tuple, so Address
            // becomes null.
            var clean = new Client
            {
                Type = type, Name = name, Inn = inn, Kpp = kpp,
                Phone = PhoneFormatter.Format(phones.ElementAtOrDefault(0)), Phone2 = PhoneFormatter.Format(phones.ElementAtOrDefault(1)),
                Email = emails.FirstOrDefault(), Address = addresses.FirstOrDefault().Clean,
                Comment = fields.Count == 0 ? null : string.Join('\n', fields),
            };
            // SearchText is built last, once every field it may read has been set.
            clean.SearchText = ClientService.SearchTextOf(clean);
            ctx.Clients.Add(clean);
            added++;
            if (type == ClientType.Company) addedCompanies++;
            // Each new client is registered under its Id of 0 in the lookup that was used to
            // search for it. Later rows in the same file then count as already there. TryAdd
            // leaves any earlier entry for the same key in place.
            var cleanSeen = new Seen(0, name, false);
            if (inn != null) seenInn.Add((inn, kpp, cleanSeen));
            else if (phones.Count > 0) foreach (var p in phones) seenPhone.TryAdd((nameKey, SearchNormalizer.QueryKey(p)), cleanSeen);
            else byName.TryAdd(nameKey, cleanSeen);

            // The chunk count uses the row index, skipped rows included, so the flush after index
            // 499 reports 500 rows and saves them.
            if ((i + 1) % Chunk == 0) { progress?.Report($"Клиенты: {i + 1} из {file.Rows.Count}…"); await ctx.SaveChangesAsync(); }
        }
        progress?.Report("Сохраняю…");
        // This final save writes the rows left after the last full chunk; the commit then makes
        // all the saves permanent together.
        await ctx.SaveChangesAsync();
        await transaction.CommitAsync();

        // The company count is appended only when it is nonzero, and the other lines only when
        // their counters are nonzero.
        List<string> summary = [$"Загружено клиентов: {added}" + (addedCompanies > 0 ? $" (из них организаций {addedCompanies})" : "") + "."];
        if (alreadyThere > 0) summary.Add($"Уже были в программе — не добавлены ещё раз: {alreadyThere}.");
        if (namesOnly > 0) summary.Add($"Строк только с наименованием (обычно папки 1С) — не загружены: {namesOnly}.");
        if (skipped > 0) summary.Add($"Строк без наименования — пропущено: {skipped}.");
        return Result("клиентов", "klienty", file, string.Join('\n', summary), problems, backup);
    }

    /// <summary>ИНН или КПП как текст: только цифры; пусто или одни нули — <c>null</c>.<br />
    /// Excel хранит реквизит числом и теряет ведущий ноль — его возвращаем, если с ним длина сходится.</summary>
    private static string? Requisite(object? raw, params int[] lengths)
    {
        // Only ASCII digits of the cell text are kept, so separators such as spaces or dashes
        // disappear.
        var digits = new string((TableFile.Text(raw) ?? "").Where(char.IsAsciiDigit).ToArray());
        // An empty value or one made only of zeros counts as no requisite at all.
        if (digits.Length == 0 || digits.All(c => c == '0')) return null;
        // A single leading zero is restored only when the cell came in as a double and one more
        // digit gives an allowed length. For example, a numeric INN read as 9 digits with lengths
        // 10 and 12 becomes "0" plus those 9 digits; text cells are never padded.
        return raw is double && lengths.Contains(digits.Length + 1) ? "0" + digits : digits;
    }

    private static ClientType TypeOf(string? kind, string? inn, string? kpp, string name, List<string> notes)
    {
        // Kind is trimmed and lower-cased so that the keyword checks below can work on substrings.
        var k = kind?.Trim().ToLowerInvariant() ?? "";
        // A 12-digit INN together with «ип» as a separate word in the name marks an entrepreneur.
        var entrepreneur = inn?.Length == 12 && Entrepreneur().IsMatch(name.ToLowerInvariant());
        // The company keywords are checked first, so a value containing both «юр» and «физ»
        // resolves to a company, as does «ип».
        if (k is "юл" or "ип" || k.Contains("юр") || k.Contains("организ") || k.Contains("предприн") || k.Contains("подраздел") || k.Contains("гос") || k.Contains("компан")) return ClientType.Company;
        // An individual's kind still yields a company when the entrepreneur test above holds.
        if (k is "фл" || k.Contains("физ") || k.Contains("частн")) return entrepreneur ? ClientType.Company : ClientType.Person;
        // Вид не указан или не понят — решаем по реквизитам и по форме собственности в названии.
        bool company = inn?.Length == 10 || kpp != null || entrepreneur || OrganizationForm().IsMatch(name);
        // A note is added only when a kind was written but not recognised; an empty kind decides
        // silently.
        if (k.Length > 0) notes.Add($"«{kind}» не понятно — загружен как {(company ? "организация" : "частное лицо")}");
        return company ? ClientType.Company : ClientType.Person;
    }

    /// <summary>Единица измерения таблицы пишется как угодно: «ШТ», «шт.», «ШТУКА», «кт», «КОМПЛ», «ЛИТР», «литра».<br />
    /// Сводим к одному ключу, чтобы «шт» и «ШТУКА» не порождали две одинаковые единицы, а «кг» не слилось с «компл».</summary>
    private static string UnitKey(string unit) => TableFile.Key(unit) switch
    {
        "шт" or "штука" or "штуки" or "штук" or "штк" => "шт",
        "литра" or "литр" or "лтр" or "литров" or "л" => "л",
        "кт" or "компл" or "комп" or "кт1" or "компл1" or "комплект" => "компл",
        "кг" or "килограмм" => "кг",
        "пм" or "метр" or "погм" or "м" => "м",
        var other => other,
    };

    /// <summary>Рубли из таблицы — в копейки, с округлением до копейки (половина — от нуля).</summary>
    private static long Kopecks(decimal rubles) => (long)Math.Round(rubles * 100, MidpointRounding.AwayFromZero);

    /// <summary>Копия базы перед загрузкой, если копии делать можно; иначе <c>null</c>.</summary>
    private async Task<BackupResult?> BackupAsync(IProgress<string>? progress)
    {
        // When copies are not possible, no backup is made and no progress message is sent.
        if (!backups.CanCopy) return null;
        progress?.Report("Копия базы перед загрузкой…");
        return await backups.CreateAsync(BackupKind.BeforeImport);
    }

    private TableImportResult Result(string what, string fileTag, TableFile file, string summary, List<string> problems, BackupResult? backup)
    {
        var logDir = Path.Combine(paths.LogsDir, "import");
        Directory.CreateDirectory(logDir);
        // The file name carries the time down to the second together with the file tag, for
        // example a name ending in "_klienty-iz-tablicy.txt".
        var path = Path.Combine(logDir, $"{clock.Now:yyyy-MM-dd_HH-mm-ss}_{fileTag}-iz-tablicy.txt");
        var report = new StringBuilder()
            .AppendLine($"АвтоПост — загрузка {what} из таблицы")
            .AppendLine($"Файл: {file.Path}")
            .AppendLine($"Когда: {clock.Now:dd.MM.yyyy HH:mm}, мастер: {session.EmployeeName}")
            .Append(backup == null ? "" : $"Копия базы перед загрузкой: {backup.LocalPath}{Environment.NewLine}")
            .AppendLine()
            .AppendLine(summary).AppendLine();
        // The problems section is left out completely when there are no remarks.
        if (problems.Count > 0)
        {
            report.AppendLine($"Замечания ({problems.Count}):");
            foreach (var problem in problems) report.AppendLine(problem);
        }
        File.WriteAllText(path, report.ToString(), Encoding.UTF8);
        // Inventory keeps its default of null in this result.
        return new TableImportResult(summary, problems, path, backup?.LocalPath);
    }

    /// <summary>Текст ячейки без лишних пробелов; без букв и цифр или «0» — <c>null</c>.</summary>
    private static string? Clean(string? text) => text != null && text.Any(char.IsLetterOrDigit) && text.Trim() != "0" ? Spaces().Replace(text.Trim(), " ") : null;

    /// <summary>
    /// Id is 0 for clients added during this import; Deleted can be true only for entries from the
    /// INN list.
    /// </summary>
    private sealed record Seen(int Id, string Name, bool Deleted);

    /// <summary>Товар из таблицы, ждущий записи: количество по строкам складывается,<br />
    /// себестоимость единицы — средняя взвешенная по строкам с ценой.</summary>
    private sealed class Pending(int row, int? existing, string? article, string? brand, string name, string unit, string? group, long? price, string? comment, long? quantity, long? cost)
    {
        /// <summary>
        /// _value accumulates the cost of quantities that came with a cost, and _valued those
        /// quantities; a row missing either the quantity or the cost adds nothing to the average.
        /// </summary>
        private long _value = quantity == null || cost == null ? 0 : StockLedger.CostOf(quantity.Value, cost.Value), _valued = cost == null ? 0 : quantity ?? 0;
        public int Row => row;
        public int? Existing => existing;
        public string? Article => article;
        public string? Brand => brand;
        public string Name => name;
        public string Unit => unit;
        public string? Group => group;
        public long? Price => price;
        public string? Comment => comment;
        public long? Quantity { get; private set; } = quantity;
        /// <summary>
        /// The average is null when no quantity had a cost, which also prevents division by zero.
        /// </summary>
        public long? CostPerUnit => _valued > 0 ? (long)Math.Round(_value * 1000m / _valued, MidpointRounding.AwayFromZero) : null;
        public void Add(long? quantity, long? cost)
        {
            // Without a quantity, the call changes nothing, even when a cost is given.
            if (quantity is not { } add) return;
            Quantity = (Quantity ?? 0) + add;
            // The total quantity always grows, but the weighted cost grows only when this row also
            // has a cost.
            if (cost is { } pushed) { _value += StockLedger.CostOf(add, pushed); _valued += add; }
        }
    }

    /// <summary>Значения одной строки таблицы по раскладке колонок: текст, исходное значение или число.</summary>
    private sealed class Values<TField>(TableFile file, TableRow row, IReadOnlyDictionary<int, TField> map) where TField : struct, Enum
    {
        /// <summary>
        /// Returns the cells of every column mapped to the field, in column order and paired with
        /// their file headers; empty cells are dropped.
        /// </summary>
        public IEnumerable<(string Header, object Value)> All(TField field) => map.Where(m => m.Value.Equals(field)).OrderBy(m => m.Key)
            .Select(m => (file.Columns.First(c => c.Index == m.Key).Header, row[m.Key]))
            .Where(v => TableFile.Text(v.Item2) != null);
        /// <summary>
        /// Text and Raw take the first non-empty cell among the field's columns.
        /// </summary>
        public string? Text(TField field) => All(field).Select(v => TableFile.Text(v.Value)).FirstOrDefault();
        public object? Raw(TField field) => All(field).Select(v => v.Value).FirstOrDefault();
        /// <summary>
        /// Number skips cells that do not parse and returns the first that does.
        /// </summary>
        public decimal? Number(TField field) => All(field).Select(v => TableFile.Number(v.Value)).FirstOrDefault(n => n.HasValue);
        /// <summary>
        /// Looks at every mapped column whatever its field, so one filled Note column makes the row
        /// non-empty.
        /// </summary>
        public bool Empty => map.Keys.All(c => TableFile.Text(row[c]) == null);
    }

    /// <summary>«ИП» отдельным словом в названии (при ИНН из 12 цифр) — предприниматель: это организация, даже если вид — «физ. лицо».</summary>
    [GeneratedRegex(@"(^|[^а-яё])ип([^а-яё]|$)")] private static partial Regex Entrepreneur();
    /// <summary>
    /// Matches a legal form as a whole word at the start of the name, or one of the common forms at
    /// the end, ignoring case; for example, "Ромашка ООО" and "ИП Петров" both match.
    /// </summary>
    [GeneratedRegex("^\\s*(ООО|ОАО|ЗАО|ПАО|АО|ИП|НКО|ГУП|МУП|ФГУП|ТОО)\\b|\\b(ООО|ОАО|ЗАО|ПАО|АО)\\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex OrganizationForm();
    /// <summary>
    /// Collapses any run of whitespace to a single space, as used by Clean.
    /// </summary>
    [GeneratedRegex(@"\s+")] private static partial Regex Spaces();
    /// <summary>Номера в одной ячейке делятся запятой, точкой с запятой, переводом строки или двумя и более пробелами; одиночный пробел — часть номера.</summary>
    [GeneratedRegex(@"[,;\n]|\s{2,}")] private static partial Regex PhoneSplit();
    /// <summary>
    /// Splits email cells on commas, semicolons and any whitespace, so addresses separated only by
    /// spaces come apart.
    /// </summary>
    [GeneratedRegex(@"[,;\s]+")] private static partial Regex EmailSplit();
}
