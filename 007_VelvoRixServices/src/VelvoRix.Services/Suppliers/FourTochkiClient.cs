/*
 * Wraps a supplier's SOAP service for connection tests, tyre, disk and part searches, ordering,
 * and order tracking. Every request goes through CallAsync, which checks the credentials, puts
 * login, password and the operation arguments in an envelope, posts it, logs both sides, and turns
 * replies that are not SOAP, and SOAP faults, into ServiceException. Searches check the result's
 * error element and then load the warehouse list. Each per-warehouse price row becomes an offer
 * keyed by "code|warehouse", which CheckoutAsync later splits back into code and warehouse.
 * Reading orders takes a filtered order list, one info call per order and one goods-info call for
 * all codes, merged by ParseOrder.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using VelvoRix.Services.Stock;

namespace VelvoRix.Services.Suppliers;

/// <summary>
/// 4tochki.ru через SOAP веб-сервис (WCF/ClientService.svc): поиск шин, дисков и позиций по коду, заказ
/// (CreateOrder, номер — <c>orderNumber</c>) и история заказов со статусами.
/// </summary>
public sealed class FourTochkiClient(SupplierHttp http) : ISupplierOrdersClient, ISupplierOrderingClient, ISupplierOrderTracking
{
    /// <summary>
    /// Fallback host handed to SupplierParsing.Server together with settings.Address.
    /// </summary>
    public const string DefaultAddress = "api-b2b.4tochki.ru";
    private const string Name = "4tochki";
    private const string AsSet = "-";
    /// <summary>
    /// Caps how many orders one read returns, newest first, and so how many GetOrderInfo calls it
    /// makes.
    /// </summary>
    private const int MaxOrders = 30;
    /// <summary>
    /// Operation elements and their direct arguments use this namespace. Fields nested inside a
    /// filter or order use Dc plus an operation suffix instead.
    /// </summary>
    private static readonly XNamespace Tns = "Wcf.ClientService.Client.WebAPI.TS3";

    // ArrayOfstring — из Microsoft, поэтому и пространство имён не от 4tochki.
    private static readonly XNamespace Arr = "http://schemas.microsoft.com/2003/10/Serialization/Arrays";
    /// <summary>
    /// Base data-contract namespace. Each operation appends its own suffix, such as ".GetOrderList"
    /// or ".CreateOrder", to form the namespace of its nested fields.
    /// </summary>
    private const string Dc = "http://schemas.datacontract.org/2004/07/TS3.Domain.Models.Client.ClientSoapService";

    /// <summary>
    /// If an order's status id is in this set, ParseOrder marks every line of that order as handed
    /// over, because the status belongs to the whole order.
    /// </summary>
    private static readonly int[] HandedOverStatuses = [10, 18, 19, 20, 61];
    /// <summary>
    /// A status id in this set gives every line cancelled = true. Any other status leaves it null
    /// rather than false.
    /// </summary>
    private static readonly int[] CancelledStatuses = [11, 12, 14, 36, 37, 42, 58];

    /// <summary>Коды отказа 4tochki по позиции заказа и их понятное объяснение.</summary>
    private static readonly Dictionary<string, string> Refusals = new()
    {
        ["61"] = "нет нужного количества на складе",
    };

    public VelvoRix.Data.Entities.SupplierApiKind Kind => VelvoRix.Data.Entities.SupplierApiKind.FourTochki;

    /// <summary>
    /// All flags are false, so checkout asks the user for no address, payment, requisites or
    /// contact.
    /// </summary>
    public SupplierOrderingNeeds Needs { get; } = new(Address: false, Payment: false,
        Requisite: false, Contact: false, RequisiteCaption: null, RequisitesWord: null);

    /// <summary>Тестовый заказ (<c>is_test</c>): <c>false</c> — настоящий.</summary>
    internal bool TestOrders { get; set; }

    /// <summary>
    /// A Ping reply must read exactly "true" after trimming; a missing element or any other text is
    /// reported as bad credentials. The warehouse call that follows also proves a real operation
    /// works.
    /// </summary>
    public async Task<string> TestAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
    {
        var ping = SupplierSoap.Find(await CallAsync(settings, "Ping", [], log, cancel), "PingResult")?.Value.Trim();
        if (ping != "true")
        {
            throw new ServiceException("4tochki: логин или пароль не подходят — проверьте их в кабинете "
                + "b2b.4tochki.ru (доступ к веб-сервису включает менеджер).");
        }

        var warehouses = await WarehousesAsync(settings, log, cancel);
        // With five warehouses this gives the first three names joined by commas and an ellipsis;
        // with none it gives only the count.
        return $"Подключение к 4tochki есть. Складов: {warehouses.Count}"
               + (warehouses.Count > 0 ? " (" + string.Join(", ", warehouses.Values.Take(3).Select(s => s.Name)) + (warehouses.Count > 3 ? "…" : "") + ")" : "") + ".";
    }

    /// <summary>
    /// since.Date drops the time of day, and passing null numbers means no number filter.
    /// </summary>
    public async Task<List<SupplierOrder>> OrdersAsync(SupplierApiSettings settings, DateTime since, SupplierApiLog log, CancellationToken cancel)
        => await OrdersAsync(settings, since.Date, null, log, cancel);

    public async Task<List<SupplierOrder>> OrdersByNumbersAsync(SupplierApiSettings settings, IReadOnlyCollection<string> numbers,
        SupplierApiLog log, CancellationToken cancel)
    {
        // Numbers are trimmed, blanks dropped and duplicates removed, so [" 12 ", "12", ""]
        // becomes ["12"]. An empty result returns without any request.
        List<string> wanted = [.. numbers.Select(n => n.Trim()).Where(n => n.Length > 0).Distinct()];
        if (wanted.Count == 0)
        {
            return [];
        }
        // Searches by number only within the last 180 days, so older orders are not found.
        return await OrdersAsync(settings, DateTime.Today.AddDays(-180), wanted, log, cancel);
    }

    // GetOrderList отдаёт номер, дату и статус — подробности у GetOrderInfo, по запросу на каждый заказ.
    private async Task<List<SupplierOrder>> OrdersAsync(SupplierApiSettings settings, DateTime since,
        IReadOnlyList<string>? numbers, SupplierApiLog log, CancellationToken cancel)
    {
        string ns = $"{Dc}.GetOrderList";
        // dEnd is tomorrow at midnight so orders created today fall inside the range. When numbers
        // is null, the orderNumbers element is omitted because XElement ignores null content.
        var filter = new XElement(Tns + "filter",
            new XElement(XName.Get("dStart", ns), Iso(since)),
            new XElement(XName.Get("dEnd", ns), Iso(DateTime.Today.AddDays(1))),
            numbers is null ? null : new XElement(XName.Get("orderNumbers", ns), numbers.Select(n => new XElement(Arr + "string", n))),
            new XElement(XName.Get("viewArchive", ns), "true"));
        // Rows without a number are dropped and the number filter is applied again locally. Rows
        // without a date sort as DateTime.MaxValue, so they come first, and only MaxOrders rows
        // are kept.
        var list = (await CallAsync(settings, "GetOrderList", [filter], log, cancel)).All("GetOrderListResultItem")
            .Select(i => (Number: i.Text("orderNumber"), Date: SupplierParsing.Date(i.Text("createdDate")),
                Status: int.TryParse(i.Text("statusID"), out int s) ? s : (int?)null))
            .Where(i => i.Number is not null && (numbers is null || numbers.Contains(i.Number)))
            .OrderByDescending(i => i.Date ?? DateTime.MaxValue)
            .Take(MaxOrders)
            .ToList();
        if (list.Count == 0)
        {
            return [];
        }

        // The status names are fetched once and only when there is at least one order, for
        // ParseOrder to use when the order info has no statusName.
        var statuses = await StatusesAsync(settings, log, cancel);
        List<(string Number, DateTime? Date, int? Status, XElement Info)> infos = [];
        foreach (var (number, date, status) in list)
        {
            // When the list has no date, today is sent. An order whose reply lacks
            // GetOrderInfoResult is skipped and does not appear in the result.
            XElement? info = SupplierSoap.Find(await CallAsync(settings, "GetOrderInfo",
                [new XElement(Tns + "orderNumber", number), new XElement(Tns + "date", Iso(date ?? DateTime.Today))], log, cancel),
                "GetOrderInfoResult");
            if (info is not null)
            {
                infos.Add((number!, date, status, info));
            }
        }

        // One GetGoodsInfo call covers the distinct item codes of all orders; codes it does not
        // describe get no brand, and the code stands in for the name.
        var goods = await GoodsAsync(settings,
            [.. infos.SelectMany(i => i.Info.All("Goods")).Select(g => g.Text("code")).OfType<string>().Distinct()], log, cancel);
        return [.. infos.Select(i => ParseOrder(i.Number, i.Date, i.Status, i.Info, statuses, goods))];
    }

    /// <summary>
    /// Min and max are set to the same value, so each given size is an exact match. The height pair
    /// is sent only when a height is given, and thorn only when studded is non-null. Only the first
    /// page of 50 rows is requested.
    /// </summary>
    public async Task<List<TyreOffer>> FindTyresAsync(SupplierApiSettings settings, TyreQuery query, SupplierApiLog log, CancellationToken cancel)
    {
        string ns = $"{Dc}.SearchTires";
        XName Field(string name) => XName.Get(name, ns);
        XName filter = Tns + "filter";
        var parameters = new XElement(filter,
            new XElement(Field("diameter_max"), TyreNumber(query.Diameter)),
            new XElement(Field("diameter_min"), TyreNumber(query.Diameter)),
            query.Height is { } height ? new[] { new XElement(Field("height_max"), TyreNumber(height)), new XElement(Field("height_min"), TyreNumber(height)) } : null,
            query.Studded is { } studded ? new XElement(Field("thorn"), studded ? "true" : "false") : null,
            new XElement(Field("width_max"), TyreNumber(query.Width)),
            new XElement(Field("width_min"), TyreNumber(query.Width)));
        var answer = await CallAsync(settings, "GetFindTyre", [parameters, new XElement(Tns + "page", "0"), new XElement(Tns + "pageSize", "50")], log, cancel);
        Checked(answer, "GetFindTyreResult");
        var stocks = await WarehousesAsync(settings, log, cancel);
        // Terms from this reply's logistics block take priority over each warehouse's own
        // logisticDays in ParseOffers.
        var days = Logistics(answer);
        // Rows without a code are dropped, and so are rows left with no valid offer. A thorn of
        // "true" gives true, any other text gives false, and a missing one gives null.
        return [.. answer.All("TyrePriceRest").Select(t => (Code: t.Text("code"), Row: t))
            .Where(t => t.Code is not null)
            .Select(t =>
            {
                XElement row = t.Row;
                return new TyreOffer(t.Code!, row.Text("marka"), row.Text("model"), row.Text("name"), row.Text("season"), row.Text("thorn") is { } s ? s == "true" : null,
                    ParseOffers(t.Code!, row, stocks, days));
            })
            .Where(t => t.Offers.Count > 0)];
    }

    /// <summary>
    /// Rim diameter is always sent. Bolts, bolt circle, centre bore, offset and width are sent as
    /// exact min/max pairs only when given. Season and studded stay null for disks.
    /// </summary>
    public async Task<List<TyreOffer>> FindDisksAsync(SupplierApiSettings settings, DiskQuery query, SupplierApiLog log, CancellationToken cancel)
    {
        string ns = $"{Dc}.SearchDiscs";
        XName Field(string name) => XName.Get(name, ns);
        XName filter = Tns + "filter";
        var parameters = new XElement(filter,
            query.Bolts is { } bolts ? new[] { new XElement(Field("bolts_count_max"), bolts), new XElement(Field("bolts_count_min"), bolts) } : null,
            query.BoltCircle is { } boltCircle ? new[] { new XElement(Field("bolts_spacing_max"), DiskNumber(boltCircle)), new XElement(Field("bolts_spacing_min"), DiskNumber(boltCircle)) } : null,
            query.Dia is { } dia ? new[] { new XElement(Field("dia_max"), DiskNumber(dia)), new XElement(Field("dia_min"), DiskNumber(dia)) } : null,
            new XElement(Field("diameter_max"), DiskNumber(query.Diameter)),
            new XElement(Field("diameter_min"), DiskNumber(query.Diameter)),
            query.Et is { } et ? new[] { new XElement(Field("et_max"), DiskNumber(et)), new XElement(Field("et_min"), DiskNumber(et)) } : null,
            query.Width is { } width ? new[] { new XElement(Field("width_max"), DiskNumber(width)), new XElement(Field("width_min"), DiskNumber(width)) } : null);
        var answer = await CallAsync(settings, "GetFindDisk", [parameters, new XElement(Tns + "page", "0"), new XElement(Tns + "pageSize", "50")], log, cancel);
        Checked(answer, "GetFindDiskResult");
        var stocks = await WarehousesAsync(settings, log, cancel);
        var days = Logistics(answer);
        return [.. answer.All("DiskPriceRest").Select(t => (Code: t.Text("code"), Row: t))
            .Where(t => t.Code is not null)
            .Select(t => new TyreOffer(t.Code!, t.Row.Text("marka"), t.Row.Text("model"), t.Row.Text("name"), null, null,
                ParseOffers(t.Code!, t.Row, stocks, days)))
            .Where(t => t.Offers.Count > 0)];
    }

    private async Task<XDocument> CallAsync(SupplierApiSettings settings, string operation,
        IReadOnlyList<object> content, SupplierApiLog log, CancellationToken cancel)
    {
        // Checked before any network call. Only the login is trimmed; the password is sent as
        // entered.
        if (string.IsNullOrWhiteSpace(settings.Login) || string.IsNullOrWhiteSpace(settings.Secret1))
        {
            throw new ServiceException("4tochki: укажите логин и пароль от кабинета b2b.4tochki.ru.");
        }

        Uri server = SupplierParsing.Server(settings.Address, DefaultAddress, "https");
        string body = SupplierSoap.Envelope(Tns, operation, [
            new XElement(Tns + "login", settings.Login.Trim()), new XElement(Tns + "password", settings.Secret1), ..content]);

        // The relative path is resolved against the server URI, so a base path without a trailing
        // slash has its last segment replaced.
        Uri address = new(server, "WCF/ClientService.svc");
        log.Add($"Запрос {operation} → {address}", body);
        using var request = new HttpRequestMessage(HttpMethod.Post, address) { Content = new StringContent(body, Encoding.UTF8, "text/xml") };
        // The SOAPAction value is quoted and built from the namespace, "ClientService" and the
        // operation name. TryAddWithoutValidation keeps the quotes as given.
        request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{Tns.NamespaceName}/ClientService/{operation}\"");
        string answer = await http.SendAsync(request, Name, cancel);
        log.Add("Ответ", answer);

        (XDocument? document, string? fault) = SupplierSoap.Read(answer);
        // A null document means the reply could not be read as SOAP at all, which points to a
        // wrong address rather than a service error.
        if (document is null)
        {
            throw new ServiceException($"4tochki: сервер {server.Host} ответил не так, как ждали (это не SOAP). Проверьте адрес. Подробности — в журнале обмена.");
        }
        if (fault is not null)
        {
            // Trailing dots are trimmed before one dot is appended, so a fault of "Bad login."
            // does not end in two dots.
            throw new ServiceException($"4tochki: {fault.TrimEnd('.')}.");
        }
        return document;
    }

    /// <summary>Бросает ошибку, если в результате операции есть <c>error</c> с ненулевым кодом.</summary>
    private static void Checked(XDocument answer, string resultName)
    {
        // Passes when the result element or its error child is missing, or when the error code is
        // null or "0". For example, code "5" with comment "No access." becomes "…: No access (код
        // 5).".
        XElement? content = SupplierSoap.Find(answer, resultName);
        XElement? error = content?.Elements().FirstOrDefault(e => e.Name.LocalName is "error" or "Error");
        if (error is null)
        {
            return;
        }
        string? code = error.Text("code");
        if (code is not (null or "0"))
        {
            throw new ServiceException($"4tochki: {error.Text("comment")?.TrimEnd('.') ?? "ошибка"} (код {code}).");
        }
    }

    /// <summary>Склады поставщика по <c>id</c>: название и логистический срок.</summary>
    private async Task<Dictionary<string, Warehouse>> WarehousesAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
    {
        // Entries without an id are dropped, and for a repeated id the first entry wins. A null
        // name falls back to "склад <id>", and a logisticDays value that does not parse gives
        // null.
        var answer = await CallAsync(settings, "GetWarehouses", [new XElement(Tns + "addressId", "0")], log, cancel);
        Checked(answer, "GetWarehousesResult");
        return answer.All("WarehouseInfo")
            .Where(w => w.Text("id") is not null)
            .GroupBy(w => w.Text("id")!)
            .ToDictionary(g => g.Key, g => new Warehouse(
                g.First().Text("shortName", "name") ?? "склад " + g.Key,
                int.TryParse(g.First().Text("logisticDays"), out int days) ? days : null));
    }

    /// <summary>
    /// Drops entries whose id is not an integer or that have no name; for a repeated id the first
    /// name wins.
    /// </summary>
    private async Task<Dictionary<int, string>> StatusesAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
        => (await CallAsync(settings, "GetStatusList", [], log, cancel)).All("GetStatusListResult")
            .Where(s => int.TryParse(s.Text("id"), out _) && s.Text("name") is not null)
            .GroupBy(s => int.Parse(s.Text("id")!, CultureInfo.InvariantCulture))
            .ToDictionary(g => g.Key, g => g.First().Text("name")!);

    private async Task<Dictionary<string, Good>> GoodsAsync(SupplierApiSettings settings, IReadOnlyList<string> codes,
        SupplierApiLog log, CancellationToken cancel)
    {
        // With no codes, the request is skipped and an empty map returned.
        if (codes.Count == 0)
        {
            return new();
        }

        var answer = await CallAsync(settings, "GetGoodsInfo",
            [new XElement(Tns + "code_list", codes.Select(c => new XElement(Arr + "string", c)))], log, cancel);
        // Takes any descendant whose local name ends in "Container" and that has a direct code
        // child, keyed by code with the first match winning, and reads the brand from "brand" or
        // "marka".
        return answer.Descendants()
            .Where(e => e.Elements().Any(c => c.Name.LocalName == "code") && e.Name.LocalName.EndsWith("Container", StringComparison.Ordinal))
            .Where(e => e.Text("code") is not null)
            .GroupBy(e => e.Text("code")!)
            .ToDictionary(g => g.Key, g => new Good(g.First().Text("brand", "marka"), g.First().Text("name")));
    }

    /// <summary>
    /// Built locally with no request: a single delivery choice, AsSet, and empty payment, requisite
    /// and contact lists.
    /// </summary>
    public Task<SupplierCheckoutLists> ListsAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
        => Task.FromResult(new SupplierCheckoutLists(
            [new SupplierChoice(AsSet, "Как настроено у 4tochki (самовывоз или доставка — в кабинете)")], [], [], []));

    // searchCodeByOccurence = false — поиск только по точному коду.
    public async Task<List<SupplierPart>> SearchAsync(SupplierApiSettings settings, SupplierOrderOptions options,
        string article, string? brand, SupplierApiLog log, CancellationToken cancel)
    {
        XName filter = Tns + "filter";
        var parameters = new XElement(filter,
            new XElement(XName.Get("code_list", $"{Dc}.SearchProductsAndPricesInfo"), new XElement(Arr + "string", article.Trim())),
            new XElement(XName.Get("searchCodeByOccurence", $"{Dc}.SearchProductsAndPricesInfo"), "false"));
        var answer = await CallAsync(settings, "GetGoodsPriceRestByCode", [parameters], log, cancel);
        Checked(answer, "GetGoodsPriceRestByCodeResult");

        // Keeps only rows whose normalized code equals the normalized article, so looser matches
        // from the server are dropped before any further calls.
        List<XElement> rests = [.. answer.All("price_rest")
            .Where(r => SearchNormalizer.Key(r.Text("code")) == SearchNormalizer.Key(article))];
        if (rests.Count == 0)
        {
            return [];
        }

        var goods = await GoodsAsync(settings, [.. rests.Select(r => r.Text("code")).Distinct()!], log, cancel);
        var stocks = await WarehousesAsync(settings, log, cancel);
        // No logistics table is passed here, so offer terms come only from the warehouses'
        // logisticDays.
        return [.. rests.Select<XElement, SupplierPart>(r =>
            {
                var code = r.Text("code")!;
                var good = goods.GetValueOrDefault(code);
                return new(code, good?.Brand, good?.Name, ParseOffers(code, r, stocks));
            }).Where(p => p.Offers.Count > 0)];
    }

    public async Task<SupplierCheckoutResult> CheckoutAsync(SupplierApiSettings settings, SupplierOrderOptions options,
        VelvoRix.Data.Entities.SupplierPaymentMethod payment, IReadOnlyList<SupplierCheckoutLine> lines, SupplierApiLog log, CancellationToken cancel)
    {
        // quantity у CreateOrder — целое число штук.
        SupplierCheckoutLine? rounding = lines.FirstOrDefault(l => l.Quantity % Qty.Scale != 0);
        if (rounding is not null)
        {
            throw new ServiceException($"4tochki принимает только целое количество: {rounding.Article} — {Qty.Format(rounding.Quantity)}.");
        }

        string ns = $"{Dc}.CreateOrder";
        XName Tag(string name) => XName.Get(name, ns);
        XName tags = Tns + "order";
        // is_test follows TestOrders, and each product carries the code and warehouse recovered
        // from its offer's StockId.
        var order = new XElement(tags,
            new XElement(Tag("comment"), "Заказ из программы АвтоПост"),
            new XElement(Tag("is_test"), TestOrders ? "true" : "false"),
            new XElement(Tag("product_list"),
                lines.Select(l =>
                {
                    // A StockId without a separator yields an empty warehouse.
                    var (code, wrh) = Offer(l.StockId);
                    return new XElement(Tag("OrderProduct"),
                        new XElement(Tag("code"), code),
                        new XElement(Tag("quantity"), (l.Quantity / Qty.Scale).ToString(CultureInfo.InvariantCulture)),
                        new XElement(Tag("wrh"), wrh));
                })));
        return ParseCheckout(await CallAsync(settings, "CreateOrder", [order], log, cancel), lines);
    }

    /// <summary>
    /// Local time with no offset or fraction, in invariant culture, such as "2000-01-31T00:00:00".
    /// </summary>
    private static string Iso(DateTime date) => date.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>Предложение держится на паре (код, склад): «код|wrh».</summary>
    internal static string StockId(string code, string stock) => code + "|" + stock;

    /// <summary>
    /// Splits at the last '|', so "A|B|7" gives ("A|B", "7"). A string without '|' is returned
    /// whole with an empty warehouse.
    /// </summary>
    private static (string Code, string Wrh) Offer(string stockId)
    {
        int split = stockId.LastIndexOf('|');
        if (split < 0)
        {
            return (stockId, "");
        }
        return (stockId[..split], stockId[(split + 1)..]);
    }

    /// <summary>
    /// Maps warehouse id to delivery days from the search reply. Entries with no id or non-numeric
    /// days are skipped, and for a repeated id the first entry wins.
    /// </summary>
    private static Dictionary<string, int> Logistics(XDocument answer)
        => answer.All("WarehouseLogistic")
            .Where(w => w.Text("whId") is not null && int.TryParse(w.Text("logistDays"), out _))
            .GroupBy(w => w.Text("whId")!)
            .ToDictionary(g => g.Key, g => int.Parse(g.First().Text("logistDays")!, CultureInfo.InvariantCulture));

    /// <summary>
    /// A row yields no offer when it has no warehouse, or its price is missing or not positive. A
    /// missing or non-positive rest becomes null.
    /// </summary>
    private static List<SupplierOffer> ParseOffers(string code, XElement row,
        IReadOnlyDictionary<string, Warehouse> stocks, IReadOnlyDictionary<string, int>? days = null)
        => [.. row.All("wh_price_rest").Select(w =>
        {
            string? wrh = w.Text("wrh");
            if (wrh is null || SupplierParsing.Kopecks(w.Text("price")) is not { } price || price <= 0)
            {
                return null;
            }
            long? rest = SupplierParsing.Number(w.Text("rest")) is { } units && units > 0 ? Qty.FromUnits(units) : null;
            // If the reply's table maps warehouse "5" to 3 days and the warehouse list says 4, the
            // offer gets 3. The warehouse value is used only when the table is absent or lacks
            // that id.
            int? term = days is not null && days.TryGetValue(wrh, out int d) ? d : stocks.GetValueOrDefault(wrh)?.Days;
            return new SupplierOffer(StockId(code, wrh), price, rest, term, null, 1000,
                stocks.GetValueOrDefault(wrh)?.Name ?? "склад " + wrh, false);
        }).OfType<SupplierOffer>()];

    /// <summary>
    /// An order counts as accepted only when success is "true" and a number is found. Refused and
    /// accepted items are built first so the exception can list the refusals.
    /// </summary>
    internal static SupplierCheckoutResult ParseCheckout(XDocument answer, IReadOnlyList<SupplierCheckoutLine> sent)
    {
        XElement? result = SupplierSoap.Find(answer, "CreateOrderResult");
        XElement? error = result?.Elements().FirstOrDefault(e => e.Name.LocalName == "error");
        string? errorCode = error?.Text("code");
        string? failure = errorCode is not (null or "0")
            ? (error!.Text("comment")?.TrimEnd('.') ?? "ошибка") + " (код " + errorCode + ")"
            : null;
        // orderNumber is preferred; orderID serves as the number unless it is "0".
        string? number = result is null
            ? null
            : result.Text("orderNumber") ?? (result.Text("orderID") is { } id && id != "0" ? id : null);
        bool success = result is not null && result.Text("success") == "true";

        List<SupplierCheckoutItem> refused = [.. answer.All("OrderProductError").Select(e =>
        {
            string code = e.Text("code") ?? "";
            string? stock = e.Text("wrh");
            // Matches a refusal to a sent line by code and warehouse. When the refusal names no
            // warehouse, the first line with that code matches.
            SupplierCheckoutLine? line = sent.FirstOrDefault(l =>
            {
                var (lineCode, lineWrh) = Offer(l.StockId);
                return lineCode == code && lineWrh == (stock ?? lineWrh);
            });
            // Known refusal codes get the explanation from Refusals; others read "отказ, код
            // <err>", and a missing code shows "?".
            string err = e.Text("err") ?? "?";
            return new SupplierCheckoutItem(code, line?.Brand, line?.StockId, line?.Quantity, null,
                Refusals.GetValueOrDefault(err) ?? "отказ, код " + err);
        })];

        List<SupplierCheckoutItem> accepted = [.. answer.All("Goods").Select(g =>
        {
            // Accepted goods are matched by code only, to the first sent line with that code, and
            // carry the quantity and price the reply reports.
            SupplierCheckoutLine? line = sent.FirstOrDefault(l => Offer(l.StockId).Code == g.Text("code"));
            return new SupplierCheckoutItem(g.Text("code") ?? "", line?.Brand, line?.StockId,
                SupplierParsing.Quantity(g.Text("quantity")), SupplierParsing.Kopecks(g.Text("price")), null);
        })];

        string? comment = refused.Count == 0
            ? null
            : "Не заказано: " + string.Join("; ", refused.Select(r => (r.Article + " " + r.Brand).Trim() + " — " + r.Message));
        if (!success || number is null)
        {
            throw new ServiceException("4tochki не принял заказ" + (failure is null ? "" : ": " + failure)
                + (comment is null ? "" : " (" + comment + ")") + ". Подробности — в журнале обмена.");
        }
        // Returns a single order number. The refusal summary becomes the result comment.
        return new SupplierCheckoutResult([number], comment, accepted, refused, 0);
    }

    private static SupplierOrder ParseOrder(string number, DateTime? date, int? listStatus, XElement info,
        IReadOnlyDictionary<int, string> statuses, IReadOnlyDictionary<string, Good> goods)
    {
        // statusKey from the order info overrides the status from the list. The name comes from
        // statusName, else from the status dictionary.
        int? statusId = int.TryParse(info.Text("statusKey"), out int key) ? key : listStatus;
        string? status = info.Text("statusName") ?? (statusId is { } id ? statuses.GetValueOrDefault(id) : null);

        List<SupplierOrderLine> lines = [.. info.All("Goods").Select(g =>
        {
            string? code = g.Text("code");
            long quantity = SupplierParsing.Quantity(g.Text("quantity")) ?? 0;
            // Lines with no code or a non-positive quantity are skipped. A missing price becomes
            // 0, and a missing name falls back to the code.
            if (code is null || quantity <= 0)
            {
                return null;
            }
            Good? good = goods.GetValueOrDefault(code);
            bool? cancelled = statusId is { } c && CancelledStatuses.Contains(c) ? true : null;
            bool handedOver = statusId is { } h && HandedOverStatuses.Contains(h);
            return new SupplierOrderLine(code, good?.Brand, good?.Name ?? code, quantity,
                SupplierParsing.Kopecks(g.Text("price")) ?? 0, status, cancelled, handedOver, null);
        }).OfType<SupplierOrderLine>()];

        // The list date is preferred; the date inside the order info is used only when the list
        // had none.
        return new SupplierOrder(number, date ?? SupplierParsing.Date(info.Text("date")), status, lines, null, 0, 0);
    }

    /// <summary>
    /// Invariant culture keeps a dot as the separator, so 17.5 is sent as "17.5" whatever the
    /// current culture.
    /// </summary>
    internal static string TyreNumber(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    internal static string DiskNumber(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Warehouse name and default delivery days taken from GetWarehouses.
    /// </summary>
    private sealed record Warehouse(string Name, int? Days);

    /// <summary>
    /// Brand and name of an item code taken from GetGoodsInfo.
    /// </summary>
    private sealed record Good(string? Brand, string? Name);
}
