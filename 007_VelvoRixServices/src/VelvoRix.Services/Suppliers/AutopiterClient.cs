/*
 * Talks to a supplier's SOAP price service to check the account, read orders, search offers for an
 * article and place orders. Every public operation goes through CallAsync. CallAsync logs in once
 * per server, login and password key and remembers this in _authorized. If a fault mentions
 * authorization, it logs in again and retries the call once. SendAsync wraps each call in an
 * envelope, posts it, logs both sides and separates SOAP faults from other replies. Search packs
 * each offer's DetailUid and sale price into its stock id, and checkout splits that id back out to
 * build MakeOrderByItems items.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using VelvoRix.Data.Entities;
using Qty = VelvoRix.Services.Stock.Qty;
using SoapNs = VelvoRix.Services.Suppliers.SupplierSoap;

namespace VelvoRix.Services.Suppliers;

/// <summary>
/// Автопитер: клиент SOAP-сервиса цен. Вход — номер клиента (логин) и пароль от сайта,
/// отдельной операцией Authorization; после входа запросы идут в той же сессии.
/// </summary>
public sealed class AutopiterClient : ISupplierOrdersClient, ISupplierOrderingClient, ISupplierOrderTracking
{
    /// <summary>
    /// Passed to SupplierParsing.Server as the fallback host next to settings.Address.
    /// </summary>
    public const string DefaultAddress = "service.autopiter.ru";
    private const string Name = "Автопитер";
    /// <summary>
    /// Value of the single pickup choice that ListsAsync returns.
    /// </summary>
    private const string AsSet = "-";
    /// <summary>
    /// Used for the envelope and as the SOAPAction prefix, so the header reads as the namespace
    /// name directly followed by the operation.
    /// </summary>
    private static readonly XNamespace Ns = "http://www.autopiter.ru/";

    /// <summary>
    /// Коды отказа по позициям корзины. Коды 0 и 12 отказом не считаются.
    /// </summary>
    private static readonly Dictionary<string, string> Codes = new()
    {
        ["1"] = "позиции нет",
        ["2"] = "в наличии меньше, чем заказано",
        ["3"] = "количество должно быть кратно минимальному",
        ["4"] = "изменилась цена — спросите цены заново",
        ["5"] = "слишком длинный комментарий",
        ["7"] = "неверное количество",
        ["8"] = "позиция не добавлена",
        ["9"] = "есть номер-заменитель — закажите его",
        ["11"] = "позиция удалена",
    };

    /// <summary>Сколько каталогов обходить при одном подборе: поиск не знает бренд, а артикулы совпадают.</summary>
    private const int MaxCatalogs = 5;

    /// <summary>Сколько последних заказов загружать за одну синхронизацию.</summary>
    private const int MaxOrders = 50;

    /// <summary>
    /// Sender for every request; SendAsync hands it Name together with the request.
    /// </summary>
    private SupplierHttp http;
    /// <summary>
    /// Keys of the form host|login|password hash that have logged in on this instance. A key is
    /// removed before each login attempt and added back only on success, so a failed login makes
    /// the next call try again.
    /// </summary>
    private readonly HashSet<string> _authorized = new();

    public AutopiterClient(SupplierHttp http)
    {
        this.http = http;
        Needs = new SupplierOrderingNeeds(false, false, false, false, null, null);
    }

    public SupplierApiKind Kind => SupplierApiKind.Autopiter;

    public SupplierOrderingNeeds Needs { get; }

    /// <summary>
    /// Calls GetBalanceDetails and builds one status sentence. Balance and credit are added only
    /// when present, and a block warning is added when either IsBlock or IsManualBlock is the text
    /// "true".
    /// </summary>
    public async Task<string> TestAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
    {
        XDocument response = await CallAsync(settings, "GetBalanceDetails", Array.Empty<object>(), log, cancel);
        // When GetBalanceDetailsResult is absent, the fields are looked up from the document root
        // instead.
        XElement? details = SoapNs.Find(response, "GetBalanceDetailsResult") ?? response.Root;
        string? balance = SoapNs.Text(details, "BalanceTotal");
        string? credit = SoapNs.Text(details, "OrderCredit");
        bool blocked = SoapNs.Text(details, "IsBlock") == "true" || SoapNs.Text(details, "IsManualBlock") == "true";

        return "Подключение к Автопитеру есть"
            + (balance != null ? ". Баланс: " + Money(balance) : "")
            + (credit != null ? ", можно заказать на " + Money(credit) : "")
            + (blocked ? ". Внимание: отгрузка заблокирована — свяжитесь с менеджером Автопитера" : "")
            + ".";
    }

    /// <summary>
    /// Lists invoices from the start of since's day up to the start of tomorrow by local clock, so
    /// orders from today are included, then loads each one in full.
    /// </summary>
    public async Task<List<SupplierOrder>> OrdersAsync(
        SupplierApiSettings settings, DateTime since, SupplierApiLog log, CancellationToken cancel)
    {
        XDocument list = await CallAsync(settings, "GetInvoiceOrderByDateTime", new object[]
        {
            SoapNs.Field("DateStart", Iso(since.Date)),
            SoapNs.Field("DateFinish", Iso(DateTime.Now.Date.AddDays(1))),
        }, log, cancel);

        // Rows without a number are dropped. Undated rows sort as DateTime.MaxValue and so come
        // before dated ones. Only the first MaxOrders are kept, and each needs its own
        // GetFullInvoiceOrder call, made one after another.
        List<(string Number, DateTime? Date)> numbers = SoapNs.All(list, "InvoiceModel")
            .Select(i => (Number: SoapNs.Text(i, "OrderNumber"), Date: SupplierParsing.Date(SoapNs.Text(i, "DateInvoice"))))
            .Where(i => i.Number is { Length: > 0 })
            .OrderByDescending(i => i.Date ?? DateTime.MaxValue)
            .Take(MaxOrders)
            .ToList();

        List<SupplierOrder> orders = new();
        foreach ((string number, DateTime? date) in numbers)
            orders.Add(await OrderAsync(settings, number, date, log, cancel));
        return orders;
    }

    /// <summary>
    /// Заказы по номерам: берутся только числовые номера, заказы без позиций пропускаются.
    /// </summary>
    public async Task<List<SupplierOrder>> OrdersByNumbersAsync(
        SupplierApiSettings settings, IReadOnlyCollection<string> numbers, SupplierApiLog log, CancellationToken cancel)
    {
        List<SupplierOrder> orders = new();
        // Numbers are trimmed, kept only if they parse as int and then de-duplicated, so " 123 "
        // becomes "123" while "A12" or a number beyond int range is skipped.
        foreach (string number in numbers.Select(n => n.Trim()).Where(n => int.TryParse(n, out _)).Distinct())
        {
            SupplierOrder order = await OrderAsync(settings, number, null, log, cancel);
            // An order with no parsed lines is left out, so a number the service knows nothing
            // about simply yields no result.
            if (order is { Lines: { Count: > 0 } })
                orders.Add(order);
        }
        return orders;
    }

    /// <summary>
    /// One GetFullInvoiceOrder call; a null date is filled by ParseOrder from the rows.
    /// </summary>
    private async Task<SupplierOrder> OrderAsync(SupplierApiSettings settings, string number, DateTime? date, SupplierApiLog log, CancellationToken cancel)
    {
        XDocument full = await CallAsync(settings, "GetFullInvoiceOrder",
            new object[] { SoapNs.Field("OrderNumber", number) }, log, cancel);

        return ParseOrder(number, date, full);
    }

    /// <summary>
    /// Makes no request: one pickup choice, and the other three lists are empty.
    /// </summary>
    public Task<SupplierCheckoutLists> ListsAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel) =>
        Task.FromResult(new SupplierCheckoutLists(
            new[] { new SupplierChoice(AsSet, "Как настроено у Автопитера (пункт выдачи из кабинета)") },
            Array.Empty<SupplierChoice>(), Array.Empty<SupplierChoice>(), Array.Empty<SupplierChoice>()));

    /// <summary>
    /// Finds catalogs for the trimmed article, then asks prices for each chosen catalog. Catalogs
    /// that yield no usable offer are skipped.
    /// </summary>
    public async Task<List<SupplierPart>> SearchAsync(SupplierApiSettings settings, SupplierOrderOptions options, string article, string brand, SupplierApiLog log, CancellationToken cancel)
    {
        XDocument found = await CallAsync(settings, "FindCatalog",
            new object[] { SoapNs.Field("Number", article.Trim()) }, log, cancel);

        // A catalog is kept when its normalized Number equals the normalized article, it has an
        // ArticleId and, if a brand is given, its normalized CatalogName equals it. Only the first
        // MaxCatalogs are priced.
        List<XElement> catalogs = SoapNs.All(found, "SearchCatalogModel")
            .Where(c => SearchNormalizer.Key(SoapNs.Text(c, "Number")) == SearchNormalizer.Key(article))
            .Where(c => SoapNs.Text(c, "ArticleId") != null)
            .Where(c => string.IsNullOrWhiteSpace(brand) || SearchNormalizer.Key(SoapNs.Text(c, "CatalogName")) == SearchNormalizer.Key(brand))
            .Take(MaxCatalogs)
            .ToList();

        List<SupplierPart> parts = new();
        foreach (XElement catalog in catalogs)
        {
            // SearchCross 0 is sent with every price request.
            XDocument response = await CallAsync(settings, "GetPriceId", new object[]
            {
                SoapNs.Field("ArticleId", SoapNs.Text(catalog, "ArticleId")),
                SoapNs.Field("SearchCross", 0),
            }, log, cancel);

            SupplierPart? part = ParsePart(catalog, response, article);
            if (part != null)
                parts.Add(part);
        }
        return parts;
    }

    public async Task<SupplierCheckoutResult> CheckoutAsync(
        SupplierApiSettings settings, SupplierOrderOptions options,
        SupplierPaymentMethod payment, IReadOnlyList<SupplierCheckoutLine> lines,
        SupplierApiLog log, CancellationToken cancel)
    {
        // Quantities are in Qty units. Any line that is not a whole multiple of Qty.Scale rejects
        // the whole checkout before anything is sent.
        SupplierCheckoutLine? fraction = lines.FirstOrDefault(l => l.Quantity % Qty.Scale != 0);
        if (fraction != null)
            throw new ServiceException($"Автопитер принимает только целое количество: {fraction.Article} — {Qty.Format(fraction.Quantity)}.");

        // Each line's StockId is split back into DetailUid and the price text it was found with.
        // The quantity is divided by Qty.Scale and written with invariant culture.
        XElement items = new("Items", lines.Select(l =>
        {
            (string uid, string price) = Offer(l.StockId);
            return new XElement("ItemAddCartModel",
                SoapNs.Field("DetailUid", uid),
                SoapNs.Field("SalePrice", price),
                SoapNs.Field("Quantity", (l.Quantity / Qty.Scale).ToString(CultureInfo.InvariantCulture)));
        }));

        // All lines go in one MakeOrderByItems call.
        XDocument response = await CallAsync(settings, "MakeOrderByItems",
            new object[] { items }, log, cancel);

        return ParseCheckout(response, lines);
    }

    /// <summary>
    /// Вызов операции после входа по логину и паролю. Если сервер жалуется на авторизацию,
    /// входим заново и повторяем вызов один раз.
    /// </summary>
    private async Task<XDocument> CallAsync(SupplierApiSettings settings, string operation, IReadOnlyList<object> content, SupplierApiLog log, CancellationToken cancel)
    {
        // Checked on every call, including the one that leads to a login.
        if (string.IsNullOrWhiteSpace(settings.Login) || string.IsNullOrWhiteSpace(settings.Secret1))
            throw new ServiceException("Автопитер: укажите номер клиента (логин) и пароль от сайта Автопитера.");

        Uri server = SupplierParsing.Server(settings.Address, DefaultAddress, "https");
        // Changing the host, the trimmed login or the password gives a new key and therefore a
        // fresh login.
        string who = server.Host + "|" + settings.Login.Trim() + "|" + settings.Secret1.GetHashCode();

        if (!_authorized.Contains(who))
            await AuthorizeAsync(settings, server, who, log, cancel);

        (XDocument response, string? fault) = await SendAsync(server, operation, content, log, cancel);

        // Сессия могла протухнуть — попробуем войти заново за операцию.
        if (fault != null && fault.Contains("авториз", StringComparison.CurrentCultureIgnoreCase))
        {
            // Retry happens only when the fault text contains "авториз", ignoring case. A second
            // fault of any kind is then thrown.
            await AuthorizeAsync(settings, server, who, log, cancel);
            (response, fault) = await SendAsync(server, operation, content, log, cancel);
        }

        // Trailing dots are trimmed before exactly one is added.
        if (fault != null)
            throw new ServiceException($"Автопитер: {fault.TrimEnd('.')}.");

        return response;
    }

    /// <summary>
    /// Logs in, sending Save as "true". The key is dropped first, so a failure leaves it absent.
    /// </summary>
    private async Task AuthorizeAsync(SupplierApiSettings settings, Uri server, string who, SupplierApiLog log, CancellationToken cancel)
    {
        _authorized.Remove(who);

        (XDocument response, string? fault) = await SendAsync(server, "Authorization", new object[]
        {
            SoapNs.Field("UserID", settings.Login.Trim()),
            SoapNs.Field("Password", settings.Secret1),
            SoapNs.Field("Save", "true"),
        }, log, cancel);

        XElement? result = SoapNs.Find(response, "AuthorizationResult");

        // Success needs no fault and an AuthorizationResult whose trimmed text is exactly "true".
        // Otherwise the error names the fault when there is one.
        if (fault != null || result?.Value.Trim() != "true")
            throw new ServiceException(
                "Автопитер: номер клиента или пароль не подходят — проверьте их на сайте autopiter.ru"
                + (fault == null ? "." : " (" + fault.TrimEnd('.') + ")."));

        _authorized.Add(who);
    }

    private async Task<(XDocument response, string? fault)> SendAsync(Uri server, string operation, IReadOnlyList<object> content, SupplierApiLog log, CancellationToken cancel)
    {
        // The relative "v2/price" resolves against the server Uri by standard Uri rules, so a base
        // path without a trailing slash loses its last segment.
        string body = SoapNs.Envelope(Ns, operation, content.ToArray());
        Uri uri = new(server, "v2/price");
        // For Authorization, a fixed note is logged instead of the body, since the body carries
        // the login and password.
        log.Add($"Запрос {operation} → {uri}", operation == "Authorization" ? "(вход: логин и пароль не записываются)" : body);

        using HttpRequestMessage request = new(HttpMethod.Post, uri)
        {
            Content = new StringContent(body, Encoding.UTF8, "text/xml"),
        };
        // For example, FindCatalog gets a quoted header made of Ns.NamespaceName followed by
        // "FindCatalog".
        request.Headers.TryAddWithoutValidation("SOAPAction", "\"" + Ns.NamespaceName + operation + "\"");

        string text = await http.SendAsync(request, Name, cancel);
        log.Add("Ответ", text);

        (XDocument? xml, string? fault) = SoapNs.Read(text);
        // A fault is returned instead of thrown so CallAsync can decide whether to log in again.
        // Only a reply that SoapNs.Read cannot read as SOAP is an error here.
        if (xml == null)
            throw new ServiceException("Автопитер: сервер " + server.Host + " ответил не так, как ждали (это не SOAP). Проверьте адрес. Подробности — в журнале обмена.");

        return (xml, fault);
    }

    /// <summary>
    /// Seconds precision with no time zone or offset, so the value is read as the local date-time
    /// given.
    /// </summary>
    private static string Iso(DateTime date) => date.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Shows the value as rubles when it parses to kopecks; otherwise the raw text is shown
    /// unchanged.
    /// </summary>
    private static string Money(string value)
    {
        long? kopecks = SupplierParsing.Kopecks(value);
        return kopecks.HasValue ? VelvoRix.Services.Money.FormatRub(kopecks.Value) : value;
    }

    /// <summary>
    /// Ключ предложения: DetailUid и цена продажи через «|» — обе нужны MakeOrderByItems.
    /// </summary>
    internal static string StockId(string uid, string price) => uid + "|" + price;

    /// <summary>
    /// Splits at the last '|', so "A|B|12.50" gives ("A|B", "12.50"). Without a separator, the
    /// whole string is the uid and the price is "0".
    /// </summary>
    private static (string uid, string price) Offer(string stockId)
    {
        int cut = stockId.LastIndexOf('|');
        return cut < 0 ? (stockId, "0") : (stockId[..cut], stockId[(cut + 1)..]);
    }

    /// <summary>
    /// По одному каталогу: его позиции с возможностью заказа — без номеров-заменителей,
    /// негабарита и складов типов 2 и 3.
    /// </summary>
    internal static SupplierPart? ParsePart(XElement catalog, XDocument prices, string article)
    {
        // Keeps rows whose number, read through SoapNs.Text with Number and ShotNumber, matches
        // the article after normalization. Rows with a NumberChange, IsDimension "true" or
        // StoreType 2 or 3 are dropped, as are rows ParseOffer rejects.
        List<SupplierOffer> offers = SoapNs.All(prices, "PriceSearchModel")
            .Where(p => SearchNormalizer.Key(SoapNs.Text(p, "Number", "ShotNumber")) == SearchNormalizer.Key(article))
            .Where(p => SoapNs.Text(p, "NumberChange") == null
                && SoapNs.Text(p, "IsDimension") != "true"
                && SoapNs.Text(p, "StoreType") is not ("2" or "3"))
            .Select(ParseOffer)
            .OfType<SupplierOffer>()
            .ToList();

        // Null lets SearchAsync skip a catalog with no orderable rows. Number, brand and name come
        // from the catalog, not from the price rows.
        if (offers.Count == 0)
            return null;

        return new SupplierPart(
            SoapNs.Text(catalog, "Number"),
            SoapNs.Text(catalog, "CatalogName"),
            SoapNs.Text(catalog, "Name"),
            offers);
    }

    private static SupplierOffer? ParseOffer(XElement row)
    {
        string? price = SoapNs.Text(row, "SalePrice");
        string? uid = SoapNs.Text(row, "DetailUid");
        // A row needs a DetailUid and a price above zero kopecks; "0" or unparsable text drops it.
        if (uid == null || SupplierParsing.Kopecks(price) is not { } kopecks || kopecks <= 0)
            return null;

        // Stock is null when it is missing, unparsable or not above zero.
        long? stock = SupplierParsing.Number(SoapNs.Text(row, "NumberOfAvailable")) is { } available && available > 0
            ? Qty.FromUnits(available)
            : null;
        // A minimum of one or less, or a missing one, falls back to the literal 1000.
        long minimum = SupplierParsing.Number(SoapNs.Text(row, "MinNumberOfSales")) is { } min && min > 1
            ? Qty.FromUnits(min)
            : 1000;
        // Unparsable or negative supply days become null.
        int? days = int.TryParse(SoapNs.Text(row, "NumberOfDaysSupply"), out int supply) && supply >= 0
            ? supply
            : null;

        string? region = SoapNs.Text(row, "Region");
        List<string> notes = new();
        if (region != null)
            notes.Add(region);

        string? status = SoapNs.Text(row, "NameStatus");
        if (status != null)
            notes.Add(status.ToLower(CultureInfo.GetCultureInfo("ru-RU")));

        if (SoapNs.Text(row, "TypeRefusal") is "3" or "4")
            notes.Add("без возврата");

        // The RealTimeInProc value is shown as a refusal percentage only when it is above zero.
        // The notes from region, lowercased status and refusal type are then joined with " · ".
        if (int.TryParse(SoapNs.Text(row, "RealTimeInProc"), out int refusals) && refusals > 0)
            notes.Add($"отказов {refusals} %");

        // The stock id keeps the trimmed price text as received, so checkout sends back the same
        // SalePrice string. The last flag is true when the region contains "уценк".
        return new SupplierOffer(
            StockId(uid, price!.Trim()),
            kopecks,
            stock,
            days,
            SupplierParsing.Date(SoapNs.Text(row, "DeliveryDate"))?.Date,
            minimum,
            notes.Count > 0 ? string.Join(" · ", notes) : null,
            region?.Contains("уценк", StringComparison.CurrentCultureIgnoreCase) ?? false);
    }

    internal static SupplierCheckoutResult ParseCheckout(XDocument answer, IReadOnlyList<SupplierCheckoutLine> sent)
    {
        // The order number is taken from the first OrderNumber element, unless it is marked
        // xsi:nil="true", is empty or is "0".
        XElement? numberElement = SoapNs.Find(answer, "OrderNumber");
        string? number = null;
        if (numberElement != null
            && (string?)numberElement.Attribute(XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance")) != "true")
        {
            string value = numberElement.Value.Trim();
            if (value.Length > 0 && value != "0")
                number = value;
        }

        List<SupplierCheckoutItem> ordered = new();
        List<SupplierCheckoutItem> refused = new();
        foreach (XElement result in SoapNs.All(answer, "ResponseCodeItemCart"))
        {
            // Empty response codes are dropped before they are classified.
            List<string> codes = SoapNs.All(result, "ResponseCode")
                .Select(c => c.Value.Trim())
                .Where(c => c.Length > 0)
                .ToList();
            XElement? item = result.Elements().FirstOrDefault(e => e.Name.LocalName == "Item");
            string? uid = item == null ? null : SoapNs.Text(item, "DetailUid");
            // The sent line is matched by uid; if several lines share a uid, the first one is
            // used.
            SupplierCheckoutLine? line = sent.FirstOrDefault(l => uid != null && Offer(l.StockId).uid == uid);

            // Article and brand from the answer win over the sent line; the article ends up as ""
            // when both are missing.
            string article = (item == null ? null : SoapNs.Text(item, "Number")) ?? line?.Article ?? "";
            string? brand = (item == null ? null : SoapNs.Text(item, "CatalogName")) ?? line?.Brand;

            // Codes 0 and 12 are ignored, so an item with only those codes, or with none, counts
            // as ordered.
            List<string> errors = codes.Where(c => c is not ("0" or "12")).ToList();
            if (errors.Count == 0)
            {
                // An ordered item takes its quantity and price from the answer's item.
                ordered.Add(new SupplierCheckoutItem(article, brand, line?.StockId,
                    SupplierParsing.Quantity(item == null ? null : SoapNs.Text(item, "Quantity")),
                    SupplierParsing.Kopecks(item == null ? null : SoapNs.Text(item, "SalePrice")),
                    null));
            }
            else
            {
                // A refused item keeps the sent quantity. Each code is described from Codes, or as
                // "код N" when unknown.
                refused.Add(new SupplierCheckoutItem(article, brand, line?.StockId, line?.Quantity, null,
                    string.Join(", ", errors.Select(c => Codes.GetValueOrDefault(c) ?? "код " + c))));
            }
        }

        string? message = refused.Count == 0
            ? null
            : "Не заказано: " + string.Join("; ", refused.Select(r => (r.Article + " " + r.Brand).Trim() + " — " + r.Message));

        // With no order number the call fails even if some items look ordered, and the refusal
        // summary goes into the error.
        if (number == null)
            throw new ServiceException("Автопитер не принял заказ" + (message == null ? "" : " (" + message + ")") + ". Подробности — в журнале обмена.");

        return new SupplierCheckoutResult(new[] { number }, message, ordered, refused, 0);
    }

    internal static SupplierOrder ParseOrder(string number, DateTime? date, XDocument answer)
    {
        // Rows without an article or with a quantity not above zero are dropped; a missing price
        // becomes 0.
        List<XElement> rows = SoapNs.All(answer, "OrderInformationItemModel").ToList();

        List<SupplierOrderLine> lines = rows.Select(r =>
        {
            string? article = SoapNs.Text(r, "Number");
            long quantity = SupplierParsing.Quantity(SoapNs.Text(r, "OrderCount")) ?? 0;
            if (article == null || quantity <= 0)
                return null;

            XElement? status = r.Elements().FirstOrDefault(e => e.Name.LocalName == "Status");
            string? statusId = status == null ? null : SoapNs.Text(status, "Id");
            XElement? info = r.Elements().FirstOrDefault(e => e.Name.LocalName == "Info");
            // Status name and info text are joined with ", ", and an empty result becomes null.
            string note = string.Join(", ", new[]
            {
                status == null ? null : SoapNs.Text(status, "Name"),
                info == null ? null : SoapNs.Text(info, "Text"),
            }.OfType<string>());

            return new SupplierOrderLine(
                article,
                SoapNs.Text(r, "CatalogName"),
                SoapNs.Text(r, "Name") ?? article,
                quantity,
                SupplierParsing.Kopecks(SoapNs.Text(r, "Price")) ?? 0,
                note.Length > 0 ? note : null,
                statusId is "9" or "128" or "1859" ? true : (bool?)null,
                statusId is "11" or "1858",
                null);
        }).OfType<SupplierOrderLine>().ToList();

        // When no date was passed in, the first row with a parsable OrderDate supplies it.
        date ??= rows
            .Select(r => SupplierParsing.Date(SoapNs.Text(r, "OrderDate")))
            .FirstOrDefault(d => d.HasValue);

        return new SupplierOrder(number, date, null, lines, null, 0, 0);
    }
}
