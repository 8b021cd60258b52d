/*
 * Connects suppliers over their order APIs and turns the orders they return into draft receipts.
 * Connection form input is merged with the saved supplier card by Merge, checked per kind by
 * Validate, and then used in one of three ways: to test the connection, to save the card with
 * protected secrets, or to fetch orders through the ISupplierOrdersClient registered for that
 * kind. Fetched order lines are matched to products, first by remembered supplier links and then
 * by normalized article and brand. CreateReceiptsAsync then saves one draft receipt per order, or
 * reuses an unconfirmed draft that has the same article and quantity signature. Each exchange goes
 * to a SupplierApiLog built with the connection's secrets. The file also reads invoice files and
 * finds the supplier named on an invoice.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;

namespace VelvoRix.Services.Suppliers;

/// <summary>Подключение поставщиков по API: сохранение ключей, проверка связи, загрузка заказов.</summary>
public sealed partial class SupplierApiService(IDbContextFactory<AppDbContext> dbFactory, ISecretProtector protector,
    IEnumerable<ISupplierOrdersClient> clients, ProductService products, AppPaths paths, UserSession session, IClock clock, SettingsService appSettings)
{
    /// <summary>
    /// Settings key for the id of the supplier whose orders were opened last. OrdersAsync writes it
    /// as an invariant-culture integer, and LastOrdersSupplierAsync reads it back, returning null
    /// when the stored text does not parse.
    /// </summary>
    private const string OrdersLastKey = "Suppliers.OrdersLast";

    /// <summary>Адрес сервера, если пользователь его не указал.</summary>
    public static string? DefaultAddress(SupplierApiKind kind) => kind switch
    {
        SupplierApiKind.Rossko => "api.rossko.ru",
        SupplierApiKind.AutoEuro => "api.autoeuro.ru",
        SupplierApiKind.Armtek => "ws.armtek.ru",
        SupplierApiKind.Autotrade => "api2.autotrade.su",
        SupplierApiKind.ForumAuto => "api.forum-auto.ru",
        SupplierApiKind.ShateM => "api.shate-m.ru",
        SupplierApiKind.Autopiter => "service.autopiter.ru",
        SupplierApiKind.Ixora => "ws.ixora-auto.ru",
        SupplierApiKind.FourTochki => "api-b2b.4tochki.ru",
        _ => AbcpSite.Of(kind)?.DefaultAddress               // сайты на ABCP
    };

    /// <summary>Совпадает ли адрес со стандартным адресом одного из поставщиков.</summary>
    public static bool IsDefaultAddress(string? address) => Enum.GetValues<SupplierApiKind>().Any(
        k => DefaultAddress(k) is { } a && string.Equals(a, address?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Нужны ли логин и пароль помимо ключей.</summary>
    public static bool UsesLogin(SupplierApiKind kind) => kind is SupplierApiKind.Armtek or SupplierApiKind.ForumAuto
        or SupplierApiKind.Autopiter or SupplierApiKind.FourTochki || AbcpSite.Of(kind) is not null;

    /// <summary>Поставщики, у которых загрузка заказов по API настроена.</summary>
    public async Task<List<Supplier>> WithApiAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Only suppliers whose kind is not None are loaded, so setting a card to None in SaveAsync
        // removes it from this list.
        var all = await db.Suppliers.AsNoTracking().Where(s => s.ApiKind != SupplierApiKind.None).ToListAsync();
        // The sort runs after ToListAsync because EF Core cannot translate a culture-aware
        // StringComparer into SQL.
        return all.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Проверка связи по введённым значениям — ДО сохранения: чтобы проверить, не трогая сохранённое.</summary>
    /// <remarks>Пустое поле ключа означает «взять сохранённый ключ», а не «стереть».</remarks>
    public async Task CheckAsync(int? supplierId, SupplierApiForm form)
        => Validate(await SettingsAsync(supplierId, form));

    /// <summary>Сохраняет ключи в карточке поставщика. Пустое поле — «оставить как есть».</summary>
    public async Task SaveAsync(int supplierId, SupplierApiForm form)
    {
        // The session check comes before any database work, so a refusal leaves both the card and
        // the database untouched.
        session.DemandReception("вводить ключи поставщика");
        await using var db = await dbFactory.CreateDbContextAsync();
        // FindAsync returns a tracked entity, so the assignments below are written by the single
        // SaveChangesAsync at the end.
        var supplier = await db.Suppliers.FindAsync(supplierId) ?? throw new ServiceException("Поставщик не найден.");
        // Merge reads the card before it is changed: a blank key field borrows the saved key only
        // if the kind is unchanged. If validation throws here, nothing has been written yet.
        Validate(Merge(supplier, form));                       // новый адрес тоже проверяется до записи
        // This must be computed before the next line overwrites ApiKind; after that the comparison
        // would always be true.
        var same = supplier.ApiKind == form.Kind;              // тот же вид загрузки: сохранённые ключи остаются в силе
        supplier.ApiKind = form.Kind;
        // Choosing None clears the address, the login and both secrets together.
        if (form.Kind == SupplierApiKind.None)
            supplier.ApiAddress = supplier.ApiLogin = supplier.ApiSecret1 = supplier.ApiSecret2 = null;
        else
        {
            // Only the server part of the address is stored; ServerOf drops any path.
            supplier.ApiAddress = ServerOf(form.Kind, form.Address);
            // The login is kept only for kinds that use one. This stops a login from an earlier
            // kind from staying on the card.
            supplier.ApiLogin = UsesLogin(form.Kind) ? Clean(form.Login) : null;
            // Свежие ключи получают защиту прямо здесь: «Проверить» читает их в памяти, а в базу — только «Сохранить».
            var new1 = Clean(form.NewSecret1);
            // A typed secret is protected before storing. A blank field keeps the stored value
            // when the kind is unchanged and clears it when the kind changed.
            if (new1 is not null) supplier.ApiSecret1 = protector.Protect(new1);
            else if (!same) supplier.ApiSecret1 = null;        // сменили вид загрузки, пароль не подтвердили
            // Only this kind uses a second secret; every other kind has ApiSecret2 set to null
            // below.
            if (form.Kind == SupplierApiKind.Rossko)           // KEY2 нужен только Росско
            {
                // Same rule as the first secret: a typed value replaces the stored one, and a
                // blank field leaves it as it is when the kind is unchanged.
                var new2 = Clean(form.NewSecret2);
                if (new2 is not null) supplier.ApiSecret2 = protector.Protect(new2);
                else if (form.Kind != SupplierApiKind.Rossko || !same) supplier.ApiSecret2 = null;
            }
            else supplier.ApiSecret2 = null;
        }
        // A single save writes the kind, address, login and secrets together.
        await db.SaveChangesAsync();
    }

    /// <summary>«Проверить» на экране: ключи берутся с формы, а не из базы. Сохранять ничего не нужно.</summary>
    public async Task<SupplierApiTest> TestAsync(int? supplierId, string supplierName, SupplierApiForm form, CancellationToken cancel = default)
    {
        // The settings come from the form plus the saved card and are never persisted here, so
        // testing a new key does not change the card.
        var settings = await SettingsAsync(supplierId, form);
        Validate(settings);
        // The log is created from the merged settings before the call, so it is built with the
        // typed secrets as well as the stored ones.
        var log = Log(supplierName, settings);
        try
        {
            // Only ServiceException becomes a failed test result; any other exception propagates
            // to the caller.
            var answer = await Client(settings.Kind).TestAsync(settings, log, cancel);
            log.Add("Итог", answer);
            // The log file is saved on success and on failure alike, and its path goes into the
            // result.
            return new SupplierApiTest(true, answer, log.Save(paths.LogsDir));
        }
        catch (ServiceException e)
        {
            log.Add("Ошибка", e.Message);
            return new SupplierApiTest(false, e.Message, log.Save(paths.LogsDir));
        }
    }

    /// <summary>У какого поставщика последний раз смотрели заказы — экран открывается сразу на нём.</summary>
    public async Task<int?> LastOrdersSupplierAsync()
        => int.TryParse(await appSettings.GetAsync(OrdersLastKey), out var id) ? id : null;

    /// <summary>Заказы у API-поставщика с даты. Строки уже сопоставлены с товаром в программе — по связке,
    /// заведённой раньше, и по артикулу+бренду; по остальным на экране предлагается создать карточку.</summary>
    public async Task<List<SupplierOrderView>> OrdersAsync(int supplierId, DateTime since, CancellationToken cancel = default)
    {
        // The supplier is remembered before fetching, so the screen reopens on it next time even
        // if the fetch throws.
        await appSettings.SetAsync(OrdersLastKey, supplierId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        await using var db = await dbFactory.CreateDbContextAsync();
        // The orders screen always keeps the exchange log; the tracking path calls
        // FetchOrdersAsync with keepLog false.
        var orders = await FetchOrdersAsync(supplierId, since, keepLog: true, cancel);
        // Matching reuses this context instead of opening a second one.
        return await ViewsAsync(db, supplierId, orders);
    }

    /// <summary>Заказы поставщика с даты прямо из API, без сопоставления с товаром.</summary>
    public async Task<List<SupplierOrder>> FetchOrdersAsync(int supplierId, DateTime since, bool keepLog, CancellationToken cancel = default)
    {
        // SettingsOfAsync throws when the supplier is missing, has no API kind, or its stored
        // settings fail validation.
        var (supplier, settings) = await SettingsOfAsync(supplierId);
        var log = Log(supplier.Name, settings);
        List<SupplierOrder> orders;
        try
        {
            // since.Date drops the time of day; for example, 15:30 on some day becomes midnight of
            // that same day.
            orders = await Client(settings.Kind).OrdersAsync(settings, since.Date, log, cancel);
        }
        catch (ServiceException e)
        {
            log.Add("Ошибка", e.Message);
            // The log is saved on error regardless of keepLog, and its path is appended to the
            // message shown to the user.
            throw new ServiceException(e.Message + "\n\nЖурнал обмена: " + log.Save(paths.LogsDir));
        }
        // Example: two orders with 3 and 5 lines produce "Заказов: 2, позиций: 8".
        log.Add("Итог", $"Заказов: {orders.Count}, позиций: {orders.Sum(o => o.Lines.Count)}");
        // On success, the log file is written only when the caller asked for it.
        if (keepLog) log.Save(paths.LogsDir);
        return orders;
    }

    /// <summary>Отслеживаемые заказы по номерам, если поставщик это умеет; иначе — все заказы с даты.</summary>
    public async Task<List<SupplierOrder>> FetchFollowedAsync(int supplierId, IReadOnlyCollection<string> numbers, DateTime since, CancellationToken cancel = default)
    {
        var (supplier, settings) = await SettingsOfAsync(supplierId);
        // The code falls back to the date-based fetch when no numbers are given or when the client
        // for this kind does not implement ISupplierOrderTracking.
        if (numbers.Count == 0 || Client(settings.Kind) is not ISupplierOrderTracking tracking)
            return await FetchOrdersAsync(supplierId, since, keepLog: false, cancel);
        var log = Log(supplier.Name, settings);
        List<SupplierOrder> orders;
        try
        {
            orders = await tracking.OrdersByNumbersAsync(settings, numbers, log, cancel);
        }
        catch (ServiceException e)
        {
            log.Add("Ошибка", e.Message);
            throw new ServiceException(e.Message + "\n\nЖурнал обмена: " + log.Save(paths.LogsDir));
        }
        // An empty answer by numbers also falls back to all orders since the date, so followed
        // orders are not reported as gone.
        if (orders.Count > 0) return orders;
        return await FetchOrdersAsync(supplierId, since, keepLog: false, cancel);
    }

    /// <summary>Карточка поставщика и проверенные настройки подключения из неё.</summary>
    internal async Task<(Supplier, SupplierApiSettings)> SettingsOfAsync(int supplierId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var supplier = await db.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == supplierId)
            ?? throw new ServiceException("Поставщик не найден.");
        if (supplier.ApiKind == SupplierApiKind.None)
            throw new ServiceException("У поставщика «" + supplier.Name + "» не настроена загрузка заказов (Справочники → Поставщики).");
        // The form is rebuilt from the card with no new secrets. Because its kind equals the
        // card's kind, Merge takes both secrets from the card and unprotects them, and throws if
        // they cannot be read.
        var settings = Merge(supplier, new SupplierApiForm(supplier.ApiKind, supplier.ApiAddress, supplier.ApiLogin, null, null));
        Validate(settings);
        return (supplier, settings);
    }

    /// <summary>
    /// Gives other services in the assembly the same log construction as this class.
    /// </summary>
    internal SupplierApiLog LogFor(string supplier, SupplierApiSettings settings) => Log(supplier, settings);

    /// <summary>Номера заказов, записанные в приходе через запятую.</summary>
    internal static IEnumerable<string> Numbers(string? externalOrderId)
        => (externalOrderId ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Читает счета поставщиков из файлов; ошибки по отдельным файлам собираются, а не прерывают чтение.</summary>
    public static SupplierInvoiceFiles ReadInvoices(IEnumerable<string> paths)
    {
        var invoices = new List<SupplierInvoice>();
        var errors = new List<string>();
        foreach (var path in paths)
        {
            try
            {
                // A file that IsUpdFile accepts may yield several invoices; any other file yields
                // exactly one.
                if (SupplierUpdReader.IsUpdFile(path)) invoices.AddRange(SupplierUpdReader.Read(path));
                else invoices.Add(SupplierInvoiceReader.Read(path));
            }
            catch (ServiceException e)
            {
                // Only ServiceException is collected; any other exception stops reading the
                // remaining files.
                errors.Add(e.Message);
            }
        }
        return new SupplierInvoiceFiles(invoices, errors);
    }

    /// <summary>Поставщик из счёта: по ИНН, затем по названию без кавычек и формы собственности.</summary>
    public async Task<Supplier?> FindSupplierAsync(string? inn, string? name)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // All suppliers are loaded because Digits and NameKey run in memory and cannot be
        // translated to SQL.
        var all = await db.Suppliers.AsNoTracking().ToListAsync();
        var digits = Digits(inn);
        // Only digits are compared, so "12 34" and "1234" match. An INN match counts only when
        // exactly one supplier has it; otherwise the search goes on by name.
        if (digits.Length > 0 && all.Where(s => Digits(s.Inn) == digits).ToList() is [var byInn])
            return byInn;
        var key = NameKey(name);
        // A normalized name shorter than four characters is too weak for either name rule, so the
        // search gives up.
        if (key.Length < 4) return null;
        // An exact normalized-name match is accepted only if it is unique.
        if (all.Where(s => NameKey(s.Name) == key).ToList() is [var byName])
            return byName;
        // As a last step, one name may contain the other, in either direction, among keys of at
        // least four characters. For example, "пример" matches a stored "пример авто", but only if
        // no other supplier also matches.
        return all.Where(s => NameKey(s.Name) is { Length: >= 4 } other && (key.Contains(other) || other.Contains(key))).ToList()
            is [var similar] ? similar : null;
    }

    /// <summary>Сопоставление строк заказов с товаром в программе — той же связкой, что и при загрузке.</summary>
    public async Task<List<SupplierOrderView>> ViewsAsync(int supplierId, IReadOnlyList<SupplierOrder> orders)
    {
        // This public overload opens its own context; OrdersAsync calls the private overload with
        // its existing context.
        await using var db = await dbFactory.CreateDbContextAsync();
        return await ViewsAsync(db, supplierId, orders);
    }

    private static async Task<List<SupplierOrderView>> ViewsAsync(AppDbContext db, int supplierId, IReadOnlyList<SupplierOrder> orders)
    {
        // Builds a map from order number to the smallest receipt Id of this supplier that lists
        // that number. An ExternalOrderId of "A1, B2" yields the entries A1 and B2.
        var loaded = (await db.Receipts.AsNoTracking().Where(r => r.SupplierId == supplierId && r.ExternalOrderId != null)
            .Select(r => new { r.ExternalOrderId, r.Id }).ToListAsync())
            .SelectMany(r => Numbers(r.ExternalOrderId).Select(n => (n, r.Id)))
            .GroupBy(r => r.n).ToDictionary(g => g.Key, g => g.Min(r => r.Id));
        // The lines of all orders are matched in one batch, so the database is queried once per
        // call rather than once per line.
        var found = await MatchAsync(db, supplierId, orders.SelectMany(o => o.Lines));
        // A line with no matching product gets a null product in its row.
        SupplierLineMatch Row(SupplierOrderLine l) => new(l, found.GetValueOrDefault(Key(l)));
        return orders.Select(o => new SupplierOrderView(
            o,
            loaded.TryGetValue(o.Number, out var id) ? id : null,
            [.. o.Lines.Select(Row)])).ToList();
    }

    /// <summary>
    /// Article and brand go through SearchNormalizer.Key. Matching, remembering links and
    /// FindOrCreateAsync all use this key, so they agree on what counts as the same item.
    /// </summary>
    private static (string Article, string Brand) Key(SupplierOrderLine line)
        => (SearchNormalizer.Key(line.Article), SearchNormalizer.Key(line.Brand));

    /// <summary>Заводит приходы по заказам поставщика: без документа, черновиком — чтобы назначить статьи и проверить цены</summary>
    public async Task<List<Receipt>> CreateReceiptsAsync(int supplierId, IReadOnlyList<SupplierOrderImport> imports)
    {
        session.DemandReception("оформлять приходы");
        await using var db = await dbFactory.CreateDbContextAsync();
        var supplier = await db.Suppliers.FindAsync(supplierId) ?? throw new ServiceException("Поставщик не найден.");
        // The units are loaded once for all imports. Below, the unit named "шт" is preferred, then
        // the first unit, and an empty table throws.
        var units = await db.Units.ToListAsync();
        var piece = units.FirstOrDefault(u => u.Name == "шт") ?? units.FirstOrDefault() ?? throw new ServiceException("Нет единиц измерения (Справочники → Единицы).");
        // Fractional quantities need a fractional unit; without one they fall back to the piece
        // unit.
        var meter = units.FirstOrDefault(u => u.IsFractional) ?? piece;
        var created = new List<Receipt>();
        // Черновик заказа, по которому ответ поставщика не пришёл, забирает этот заказ без дублей — по тому же составу.
        var unsure = await UnsureDraftsAsync(db, supplierId, clock.Now, all: true);
        // Imports without lines are skipped and produce no receipt.
        foreach (var item in imports.Where(i => i.Lines.Count > 0))
        {
            var number = item.Order.Number;
            // Contains is only a coarse SQL filter. Splitting the stored numbers in memory makes
            // "12" not count as already loaded because of "123". Receipts saved earlier in this
            // loop are found too, so duplicate orders in one batch are skipped.
            if ((await db.Receipts.Where(r => r.SupplierId == supplierId && r.ExternalOrderId != null && r.ExternalOrderId.Contains(number))
                    .Select(r => r.ExternalOrderId).ToListAsync()).Any(e => Numbers(e).Contains(number)))
                continue;
            var order = item.Order;
            // Only API orders, whose File is null, can claim an unconfirmed draft; invoices from
            // files always create new receipts.
            if (order.File is null && UnsureFor(unsure, order) is { } draft)
            {
                // Attach gives the draft the order number and resets line statuses, then Apply
                // fills in the statuses from this order.
                Attach(draft, order, clock.Now);
                SupplierTrackingService.Apply(draft, [order], clock.Now);
                await db.SaveChangesAsync();
                // The claimed draft is removed from the list so that another order in this batch
                // cannot claim it too.
                unsure.Remove(draft);
                created.Add(draft);
                continue;
            }
            var lines = new List<ReceiptLine>();
            foreach (var (line, productId) in item.Lines)
            {
                // A named unit wins. Otherwise, a quantity divisible by Qty.Scale is treated as
                // whole pieces and any other quantity as fractional.
                var unit = UnitNamed(units, line.Unit) ?? (line.Quantity % Qty.Scale == 0 ? piece : meter);
                // A product chosen on the screen is used as is; otherwise an existing product with
                // the same key is reused or a new one is created.
                var id = productId
                    ?? await FindOrCreateAsync(db, line, unit,
                        order.File is null ? "Заведён при загрузке заказа поставщика" : "Заведён при загрузке счёта поставщика из файла");
                // The link is remembered even when the product was picked by hand, so the same
                // article and brand match automatically next time.
                await RememberAsync(db, supplierId, line, id);
                lines.Add(new ReceiptLine
                {
                    ProductId = id, Quantity = line.Quantity, Price = line.Price,
                    SupplierArticle = line.Article, SupplierBrand = line.Brand,
                    SupplierStatus = line.Status,
                    IsDelivered = line.HandedOver,
                });
            }
            // Only an API order with at least one line not yet handed over is still awaiting
            // delivery.
            var awaiting = order.File is null && lines.Any(l => !l.IsDelivered);
            var date = order.Date is { } d ? $" от {d:dd.MM.yyyy}" : "";
            // Delivery state: a file invoice gets None, an API order with undelivered lines gets
            // Awaiting, and a fully handed-over API order gets Delivered with DeliveredAt set to
            // now.
            var receipt = db.Receipts.Add(new()
            {
                Date = clock.Now.Date,
                SupplierId = supplier.Id,
                Source = order.File is null ? ReceiptSource.Api : ReceiptSource.Excel,
                ExternalOrderId = number,
                SupplierDocNumber = number,
                Comment = order.File is null
                    ? $"Заказ № {number}{date} — загружен по API"
                    : $"{order.Status ?? "Счёт"} № {number}{date} — загружен из файла {order.File}" +
                        (order.Vat > 0 ? $". В ценах НДС {Money.FormatRub(order.Vat)}" : "") +
                        (order.Delivery > 0 ? $". Доставка {Money.FormatRub(order.Delivery)} — добавьте её к отданной сумме при проведении" : ""),
                Lines = lines,
                // Счёт из файла — электронный документ; заказ по API ждёт у поставщика, пока выдано не всё.
                Delivery = order.File is not null ? ReceiptDelivery.None
                    : awaiting ? ReceiptDelivery.Awaiting : ReceiptDelivery.Delivered,
                OrderedAt = order.File is null ? order.Date ?? clock.Now : null,
                DeliveredAt = order.File is { } || awaiting ? null : clock.Now,
            }).Entity;
            // Saving after each order means earlier receipts survive a later failure, and the
            // duplicate check for the next order can see them.
            await db.SaveChangesAsync();
            created.Add(receipt);
        }
        return created;
    }

    /// <summary>
    /// A blank name gives null so the caller falls back to the quantity rule. Names are compared
    /// through Flat.
    /// </summary>
    private static Unit? UnitNamed(IEnumerable<Unit> units, string? name)
        => string.IsNullOrWhiteSpace(name) ? null
            : units.FirstOrDefault(u => Flat(u.Name) == Flat(name));

    /// <summary>
    /// Example: "Шт. " becomes "шт" and "кв м" becomes "квм".
    /// </summary>
    internal static string Flat(string text) => text.Trim().TrimEnd('.').Replace(" ", "").ToLowerInvariant();

    /// <summary>Ключ заказа по сути: артикулы и количества, без цен и статусов.</summary>
    internal static string SignatureOf(IEnumerable<(string Article, long Quantity)> lines)
        => string.Join("|", lines.Select(l => $"{SearchNormalizer.Key(SupplierParsing.PlainArticle(l.Article ?? ""))}×{l.Quantity}").Order(StringComparer.Ordinal));

    /// <summary>Черновики заказов, по которым не пришёл ответ поставщика.</summary>
    /// <remarks><paramref name="all"/> — брать и свежие черновики, не выжидая десяти минут после заказа.</remarks>
    internal static async Task<List<Receipt>> UnsureDraftsAsync(AppDbContext db, int? supplierId, DateTime now, bool all = false)
    {
        // Drafts in the Sending state count only when ordered more than ten minutes ago, unless
        // all is set. Drafts in the Unsure state count at any age.
        var stale = now.AddMinutes(-10);
        // Lines are included because UnsureFor compares their signature and Attach resets their
        // statuses; posted receipts are excluded.
        return await db.Receipts.Include(r => r.Lines).Include(r => r.Supplier)
            .Where(r => !r.IsPosted && (supplierId == null || r.SupplierId == supplierId)
                && (r.Delivery == ReceiptDelivery.Unsure || r.Delivery == ReceiptDelivery.Sending && (all || r.OrderedAt < stale)))
            .ToListAsync();
    }

    /// <summary>Черновик того же заказа: те же позиции и количества, дата заказа — не раньше чем за день до черновика.
    /// По артикулу и количеству, не по цене.</summary>
    internal static Receipt? UnsureFor(IReadOnlyList<Receipt> drafts, SupplierOrder order)
    {
        // The signature ignores price and line order, so the same articles and quantities in any
        // order give the same key.
        var key = SignatureOf(order.Lines.Select(l => (l.Article, l.Quantity)));
        // A draft is rejected by date only when both dates are known. For a draft ordered on the
        // 10th, an order dated the 9th passes and one dated the 8th is rejected.
        var found = drafts.Where(d => !(order.Date is { } date && d.OrderedAt is { } planned
                && date.Date < planned.Date.AddDays(-1))
            && SignatureOf(d.Lines.Select(l => (l.SupplierArticle ?? "", l.Quantity))) == key)
            .ToList();
        // Two or more matching drafts are ambiguous, so none is chosen and the caller creates a
        // new receipt.
        return found.Count == 1 ? found[0] : null;
    }

    /// <summary>Привязывает черновик к найденному у поставщика заказу: номер, ожидание у поставщика, сброс статусов строк.</summary>
    internal static void Attach(Receipt draft, SupplierOrder order, DateTime now)
    {
        // Both the external id and the document number take the supplier's number, so the
        // duplicate check in CreateReceiptsAsync will find this draft.
        draft.ExternalOrderId = order.Number;
        draft.SupplierDocNumber = order.Number;
        draft.Delivery = ReceiptDelivery.Awaiting;
        draft.Comment = $"Заказ № {order.Number} от {draft.OrderedAt:dd.MM.yyyy} — оформлен из программы; " +
            $"ответ поставщика не пришёл, заказ найден у него {now:dd.MM HH:mm}" +
            (draft.PlannedPayment == SupplierPaymentMethod.Cashless ? ". Безнал — проведите приход" : "");
        // Statuses are cleared so that the statuses applied next come only from the found order.
        foreach (var line in draft.Lines) line.SupplierStatus = null;
    }

    /// <summary>Запоминает, к какому товару относится позиция заказа поставщика — чтобы в следующий раз совпадало само.</summary>
    internal static async Task RememberAsync(AppDbContext db, int supplierId, SupplierOrderLine line, int productId)
    {
        // The same normalized key as in matching, so the stored link is found by MatchAsync later.
        var (article, brand) = Key(line);
        // Links added earlier in this context are looked up in Local first. They are not saved
        // yet, so a database query alone would add a second link for a repeated line.
        var linked = db.SupplierProductLinks.Local.FirstOrDefault(l => l.SupplierId == supplierId && l.ArticleKey == article && l.BrandKey == brand)
            ?? await db.SupplierProductLinks.FirstOrDefaultAsync(l => l.SupplierId == supplierId && l.ArticleKey == article && l.BrandKey == brand)
            ?? db.SupplierProductLinks.Add(new() { SupplierId = supplierId, ArticleKey = article, BrandKey = brand }).Entity;
        // An existing link is redirected to the new product. The caller's SaveChangesAsync writes
        // it.
        linked.ProductId = productId;
    }

    /// <summary>Находит в базе позиции заказа: по запомненной связке, затем по артикулу и бренду.</summary>
    private static async Task<Dictionary<(string, string), Product>> MatchAsync(AppDbContext db, int supplierId, IEnumerable<SupplierOrderLine> lines)
    {
        // Repeated lines collapse to one key, and one query per table serves all of them.
        var keys = lines.Select(Key).Distinct().ToList();
        var articles = keys.Select(k => k.Article).Distinct().ToList();
        // Links are filtered by article only in SQL; the brand is checked per key in memory below.
        var links = await db.SupplierProductLinks.AsNoTracking()
            .Where(l => l.SupplierId == supplierId && articles.Contains(l.ArticleKey)).ToListAsync();
        var linkedIds = links.Select(l => l.ProductId).ToList();
        // Linked product ids are loaded too, because a linked product may have a different article
        // key from the supplier's line.
        var products = await db.Products.AsNoTracking().Include(p => p.Unit)
            .Where(p => articles.Contains(p.ArticleKey) || linkedIds.Contains(p.Id)).ToListAsync();
        var result = new Dictionary<(string, string), Product>();
        foreach (var key in keys)
        {
            // A remembered link wins over a plain article and brand match.
            var product = links.FirstOrDefault(l => l.ArticleKey == key.Article && l.BrandKey == key.Brand) is { } link
                ? products.FirstOrDefault(p => p.Id == link.ProductId) : null;
            product ??= products.FirstOrDefault(p => p.ArticleKey == key.Article && p.BrandKey == key.Brand);
            // Keys with no product are left out of the map, and callers read them as null.
            if (product is not null) result[key] = product;
        }
        return result;
    }

    private async Task<int> FindOrCreateAsync(AppDbContext db, SupplierOrderLine line, Unit unit, string note)
    {
        var (article, brand) = Key(line);
        // The normalized article and brand are checked first, so repeated imports reuse the same
        // product instead of creating a new one.
        var existing = await db.Products.Where(p => p.ArticleKey == article && p.BrandKey == brand).Select(p => (int?)p.Id).FirstOrDefaultAsync();
        // Otherwise a product is saved through ProductService from the line's article, brand and
        // name with the chosen unit and the note, and its Id is returned.
        return existing ?? (await products.SaveAsync(new(0, line.Article, line.Brand, line.Name, unit.Id, null, null, note))).Id;
    }

    /// <summary>
    /// Only ASCII digits are kept; null gives an empty string.
    /// </summary>
    private static string Digits(string? text) => new((text ?? "").Where(char.IsAsciiDigit).ToArray());

    /// <summary>Название для сравнения: без кавычек, формы собственности и лишних пробелов.</summary>
    internal static string NameKey(string? name)
    {
        // Lowercases the text, turns ё into е and replaces every quote with a space, so «ООО
        // "Пример"» becomes "ооо пример" with extra spaces.
        var text = QuotesRegex().Replace((name ?? "").ToLowerInvariant().Replace('ё', 'е'), " ");
        // Legal forms are removed only as whole words, then runs of spaces are collapsed and the
        // result is trimmed; the example above ends as "пример".
        return SpacesRegex().Replace(FormsRegex().Replace(text, " "), " ").Trim();
    }

    [GeneratedRegex("[«»\"'“”„]")]
    private static partial Regex QuotesRegex();

    /// <summary>
    /// The word boundaries keep "ао" from being cut out of the middle of a longer word.
    /// </summary>
    [GeneratedRegex(@"\b(ооо|оао|зао|пао|нао|ао|ип|тоо|llc|ltd)\b")]
    private static partial Regex FormsRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex SpacesRegex();

    /// <summary>
    /// The first registered client with this kind is used; a kind with no client throws.
    /// </summary>
    private ISupplierOrdersClient Client(SupplierApiKind kind)
        => clients.FirstOrDefault(c => c.Kind == kind) ?? throw new ServiceException("Этот вид загрузки заказов пока не поддерживается.");

    /// <summary>Из введённой формы и сохранённой карточки: пустые ключи берутся из карточки, но только при том же виде загрузки.</summary>
    private async Task<SupplierApiSettings> SettingsAsync(int? supplierId, SupplierApiForm form)
    {
        // A null or non-positive id means a new card, so only the typed values are used.
        if (supplierId is not > 0) return Merge(null, form);
        await using var db = await dbFactory.CreateDbContextAsync();
        // A missing supplier gives null, so no saved secrets are borrowed.
        var supplier = await db.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == supplierId.Value);
        return Merge(supplier, form);
    }

    private SupplierApiSettings Merge(Supplier? saved, SupplierApiForm form)
    {
        // Saved secrets apply only under the same kind; a key for one kind is never reused for
        // another.
        var same = saved is not null && saved.ApiKind == form.Kind;
        // A typed value wins. Otherwise the stored value is unprotected, and a null result from
        // Unprotect turns into an explanatory exception.
        string? Secret(string? typed, string? stored) => Clean(typed) ?? (same
            ? (stored is null ? null
                : protector.Unprotect(stored) ?? throw new ServiceException("Сохранённые ключи API не читаются: они записаны на другом компьютере " +
                    "или под другим пользователем Windows (например, база восстановлена из копии). Введите ключи заново в карточке поставщика."))
            : null);
        // A blank address falls back to the kind's default, which may itself be null.
        return new SupplierApiSettings(form.Kind, Clean(form.Address) ?? DefaultAddress(form.Kind), Clean(form.Login), Secret(form.NewSecret1, saved?.ApiSecret1), Secret(form.NewSecret2, saved?.ApiSecret2));
    }

    private static void Validate(SupplierApiSettings settings)
    {
        // Each case throws when a field required by that kind is missing; kinds without a case
        // fall through to the checks below.
        switch (settings.Kind)
        {
            case SupplierApiKind.Rossko when settings.Secret1 is null || settings.Secret2 is null:
                throw new ServiceException("Росско: введите оба ключа API — KEY1 и KEY2 (личный кабинет Росско или персональный менеджер).");
            case SupplierApiKind.AutoEuro when settings.Secret1 is null:
                throw new ServiceException("АвтоЕвро: введите API-ключ (личный кабинет shop.autoeuro.ru → API, ключ приходит письмом).");
            case SupplierApiKind.Armtek when settings.Login is null || settings.Secret1 is null:
                throw new ServiceException("Армтек: укажите логин и пароль от ЭТП Армтек (etp.armtek.ru).");
            case SupplierApiKind.Autotrade when settings.Secret1 is null:
                throw new ServiceException("Автотрейд: введите API-ключ — его даёт менеджер Автотрейда.");
            case SupplierApiKind.Autopiter when settings.Login is null || settings.Secret1 is null:
                throw new ServiceException("Автопитер: укажите номер клиента (логин) и пароль от сайта Автопитера.");
            case SupplierApiKind.FourTochki when settings.Login is null || settings.Secret1 is null:
                throw new ServiceException("4tochki: укажите логин и пароль от кабинета b2b.4tochki.ru.");
            case SupplierApiKind.Ixora when settings.Secret1 is null:
                throw new ServiceException("Иксора: введите ключ безопасности (AuthCode) — его выдаёт менеджер после заявки на веб-сервис.");
            case SupplierApiKind.ShateM when settings.Secret1 is null:
                throw new ServiceException("Шате-М: введите ключ API — его выдаёт менеджер Шате-М.");
            case SupplierApiKind.ForumAuto when settings.Login is null || settings.Secret1 is null:
                throw new ServiceException("Форум-Авто: укажите логин и пароль от веб-сервиса Форум-Авто (их дают при подключении к сервису).");
        }
        // Every kind for which AbcpSite.Of returns a site needs both a login and a password.
        if (AbcpSite.Of(settings.Kind) is { } site && (settings.Login is null || settings.Secret1 is null))
            throw new ServiceException($"{site.Name}: укажите логин и пароль от сайта поставщика.");
        // A site without a default address also needs an address typed by the user.
        if (AbcpSite.Of(settings.Kind) is { } own && own.DefaultAddress is null && string.IsNullOrWhiteSpace(settings.Address))
            throw new ServiceException($"{own.Name}: укажите адрес API (вида …public.api.abcp.ru) — его даёт менеджер поставщика.");
    }

    /// <summary>
    /// The log is given both secrets and, when the first one exists, also AbcpClient.PasswordHash
    /// of it.
    /// </summary>
    private static SupplierApiLog Log(string supplier, SupplierApiSettings settings)
        => new(supplier, [settings.Secret1, settings.Secret2, settings.Secret1 is null ? null : AbcpClient.PasswordHash(settings.Secret1)]);

    /// <summary>В карточке хранится только сервер: путь отбрасывается, а схема остаётся лишь http://, если её указали явно.</summary>
    private static string ServerOf(SupplierApiKind kind, string? address)
    {
        // The kind with two secrets uses RosskoClient.ServerFor; every other kind is parsed
        // against its default address with https as the assumed scheme.
        var server = kind == SupplierApiKind.Rossko ? RosskoClient.ServerFor(address)
            : SupplierParsing.Server(address, DefaultAddress(kind) ?? "", "https");
        return address?.Trim().StartsWith("http://", StringComparison.OrdinalIgnoreCase) == true ? "http://" + server.Authority : server.Authority;
    }

    /// <summary>
    /// Whitespace-only input counts as not entered and gives null; anything else is trimmed.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
