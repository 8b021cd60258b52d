/*
 * Connects a parts-ordering app to a supplier's HTTPS JSON web service. It tests the connection,
 * lists buyers and delivery points, searches offers, places orders, reads order history and
 * rejects single order positions. Every request goes through CallAsync, which appends format=json,
 * adds Basic credentials and logs the exchange, then hands the text to Resp; Resp turns error
 * statuses and A/E messages into ServiceException and returns the RESP object. Buyer structures
 * from BuyersAsync and store names from StoresAsync are cached per server, login and password, and
 * any failed call drops the structure cache so the next call rereads it. Static Parse methods map
 * RESP tables onto the app's supplier records.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;

namespace VelvoRix.Services.Suppliers;

/// <summary>
/// ws.armtek.ru — HTTPS JSON API АРМТЕК ЭТП (Basic-авторизация: логин и пароль от кабинета etp.armtek.ru,
/// «доступ к веб-сервисам»), формат — <c>?format=json</c>.
/// </summary>
public sealed partial class ArmtekClient : ISupplierOrdersClient, ISupplierOrderingClient, ISupplierOrderCancel
{
    /// <summary>
    /// Fallback host passed to SupplierParsing.Server when settings.Address is empty, and named in
    /// the non-JSON error text.
    /// </summary>
    public const string DefaultAddress = "ws.armtek.ru";
    private const string Name = "Армтек";

    // Структура покупателя и названия складов кэшируются в памяти; проверка подключения и списки
    // перечитывают структуру заново.
    private readonly ConcurrentDictionary<string, List<Buyer>> _structures = new();
    /// <summary>
    /// Keyed by StructureKey plus "|" and VKORG. Only successful getStoreList results land here; a
    /// failed lookup returns an empty map that is not cached, so the next search tries again.
    /// </summary>
    private readonly ConcurrentDictionary<string, Dictionary<string, string>> _stores = new();

    public SupplierApiKind Kind => SupplierApiKind.Armtek;
    /// <summary>
    /// Only the requisite (the buyer) is asked for at checkout; address, payment and contact are
    /// not, matching the empty lists ListsAsync returns for them.
    /// </summary>
    public SupplierOrderingNeeds Needs { get; } = new(Address: false, Payment: false, Requisite: true,
        Contact: false, RequisiteCaption: "Покупатель (на кого оформляется заказ) *", RequisitesWord: "покупателей");

    private const string DefaultDelivery = "-";

    public ArmtekClient(SupplierHttp http) => _http = http;
    private SupplierHttp _http;

    public async Task<string> TestAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
    {
        _structures.TryRemove(StructureKey(settings), out _); // проверять так, как есть у Армтека, а не по кэшу
        var buyers = await BuyersAsync(settings, log, cancel);
        // BuyersAsync throws instead of returning an empty list, so buyers[0] exists whenever the
        // default-marked buyer is absent.
        var mainBuyer = buyers.FirstOrDefault(b => b.IsDefault) ?? buyers[0];
        var several = buyers.Count > 1 ? $". Покупателей: {buyers.Count}" : "";
        // The delivery count sums every buyer's list without removing duplicates. For example, two
        // buyers with 3 and 2 points report 5, while ListsAsync may show fewer after DistinctBy.
        return $"Подключение к Армтеку есть: {mainBuyer.Name} (покупатель {mainBuyer.Kunnr}, сбытовая организация {mainBuyer.Vkorg}){several}. Адресов доставки и пунктов самовывоза: {buyers.Sum(b => b.Deliveries.Count)}.";
    }

    public async Task<List<SupplierOrder>> OrdersAsync(SupplierApiSettings settings, DateTime since, SupplierApiLog log, CancellationToken cancel)
    {
        // DateTime.MinValue means there is no starting point, so the report covers one year back
        // from today. Otherwise the time of day is dropped and the report starts at midnight of
        // the given day.
        var from = since == DateTime.MinValue ? DateTime.Today.AddYears(-1) : since.Date;
        var orders = new List<SupplierOrder>();

        // Отчёт — по покупателям (уникальные связки VKORG+KUNNR), которые вернул API.
        var buyers = await BuyersAsync(settings, log, cancel);
        foreach (var buyer in buyers.DistinctBy(b => (b.Vkorg, b.Kunnr)))
        {
            // One report call per buyer, from the start date to today, both sent as yyyyMMdd. The
            // results of all calls are appended into one list.
            var resp = await CallAsync(settings, HttpMethod.Post, "ws_reports/getOrderPositionsReportByDate", new[]
            {
                ("VKORG", buyer.Vkorg),
                ("KUNNR_RG", buyer.Kunnr),
                ("SCRDATE", $"{from:yyyyMMdd}"),
                ("ECRDATE", $"{DateTime.Today:yyyyMMdd}"),
                ("TYPEZK_SALE", "1"),
            }, log, cancel);
            orders.AddRange(ParseOrders(resp));
        }
        // Rows dated before the start are dropped and undated ones are kept. In the descending
        // sort a missing date counts as DateTime.MaxValue, so undated orders come first.
        return orders.Where(o => o.Date is null || o.Date >= from).OrderByDescending(o => o.Date ?? DateTime.MaxValue).ToList();
    }

    public async Task<SupplierCheckoutLists> ListsAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
    {
        _structures.TryRemove(StructureKey(settings), out _); // список — зеркало аккаунта, проверять по свежему
        var buyers = await BuyersAsync(settings, log, cancel);
        // The program suffix is added only when buyers span more than one VKORG. For example,
        // buyer "X" with empty Program and VKORG "A1" is shown as "X — A1"; with a single VKORG it
        // is just "X".
        var programs = buyers.Select(b => b.Vkorg).Distinct().Count() > 1;
        var requisites = buyers
            .Select(b => new SupplierChoice(BuyerId(b), b.Name + (programs ? " — " + (b.Program.Length > 0 ? b.Program : b.Vkorg) : "")))
            .ToList();

        // Адреса доставки и пункты самовывоза всех покупателей; одинаковые id схлопываем, сортируем по названию.
        var several = buyers.Count > 1; // при нескольких покупателях — к названию пункта добавляем кто это
        // Ids come from Choice as "incoterms|id", so one point shared by several buyers collapses
        // to its first occurrence. That copy carries the first buyer's name in brackets.
        var delivery = buyers
            .SelectMany(b => b.Deliveries.Select(d => several ? d with { Name = d.Name + " (" + b.Name + ")" } : d))
            .DistinctBy(d => d.Id)
            .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // The placeholder id "-" has no '|', so Delivery returns null for it and no delivery
        // parameters are sent; the supplier then applies the account's own setting.
        if (delivery.Count == 0) delivery.Add(new("-", "Как настроено в кабинете Армтек (ЭТП)"));

        // Only the delivery and requisite lists are filled; the two lists between them stay empty.
        return new SupplierCheckoutLists(delivery, [], [], requisites);
    }

    public async Task<List<SupplierPart>> SearchAsync(SupplierApiSettings settings, SupplierOrderOptions options,
        string article, string? brand, SupplierApiLog log, CancellationToken cancel)
    {
        // The buyer comes from the chosen requisite id, or from the cached structure when none is
        // chosen.
        var buyer = await BuyerAsync(settings, options, log, cancel);
        var parameters = new List<(string, string)>
        {
            ("VKORG", buyer.Vkorg),
            ("KUNNR_RG", buyer.Kunnr),
            ("PIN", article.Trim()),
            ("QUERY_TYPE", "1"),
        };
        // Пункт — из структуры покупателя; INCOTERMS: "0" — доставка на адрес, "1" — самовывоз.
        // Ничего не выбрали — Армтек берёт по умолчанию.
        if (Delivery(options.DeliveryId) is var (incoterms, address))
            parameters.AddRange([("KUNNR_ZA", address), ("INCOTERMS", incoterms)]);

        // Search results are labelled with store names from StoresAsync. A failed store lookup
        // only degrades the labels to codes; it never fails the search.
        var resp = await CallAsync(settings, HttpMethod.Post, "ws_search/search", parameters, log, cancel);
        var stores = await StoresAsync(settings, buyer.Vkorg, log, cancel);
        return ParseSearch(resp, stores);
    }

    public async Task<SupplierCheckoutResult> CheckoutAsync(SupplierApiSettings settings, SupplierOrderOptions options,
        SupplierPaymentMethod payment, IReadOnlyList<SupplierCheckoutLine> lines,
        SupplierApiLog log, CancellationToken cancel)
    {
        // Quantities are fixed-point with Qty.Scale units per piece. Any line that is not a whole
        // multiple is refused before any request is sent.
        if (lines.FirstOrDefault(l => l.Quantity % Qty.Scale != 0) is { } bad)
            throw new ServiceException($"Армтек принимает только целое количество: {bad.Article} — {Qty.Format(bad.Quantity)}.");

        var buyer = await BuyerAsync(settings, options, log, cancel);
        // Order services name the buyer and delivery fields KUNRG/KUNZA, while the search service
        // uses KUNNR_RG/KUNNR_ZA.
        var parameters = new List<(string, string)> { ("VKORG", buyer.Vkorg), ("KUNRG", buyer.Kunnr) };
        if (Delivery(options.DeliveryId) is var (incoterms, address))
            parameters.AddRange([("KUNZA", address), ("INCOTERMS", incoterms)]);
        parameters.Add(("DBTYP", "3"));
        // Each line becomes indexed form fields ITEMS[i][...]. KEYZAK carries the StockId taken
        // from the offer's KEYZAK in ParseOffer, and KWMENG is the whole piece count: a quantity
        // of 3 × Qty.Scale is sent as "3".
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            parameters.AddRange(
            [
                ($"ITEMS[{i}][PIN]", l.Article),
                ($"ITEMS[{i}][BRAND]", l.Brand ?? ""),
                ($"ITEMS[{i}][KWMENG]", (l.Quantity / Qty.Scale).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ($"ITEMS[{i}][KEYZAK]", l.StockId),
                ($"ITEMS[{i}][COMPL_DLV]", "1"),
            ]);
        }

        // ParseCheckout throws when no position got an order number, so a returned result always
        // holds at least one number.
        return ParseCheckout(await CallAsync(settings, HttpMethod.Post, "ws_order/createOrder", parameters, log, cancel));
    }

    /// <summary>Отклоняет позицию заказа целиком (KWMENG = 0) с причиной из справочника заказа.</summary>
    public async Task<string> CancelPositionAsync(SupplierApiSettings settings, SupplierOrderOptions options,
        string orderNumber, string article, string? brand, SupplierApiLog log, CancellationToken cancel)
    {
        // The order is addressed by the buyer from options, so it must be the same buyer the order
        // was placed for.
        var buyer = await BuyerAsync(settings, options, log, cancel);
        // EDIT=1 is sent only on the first read, which prepares the edit. The check after editing
        // reads the order without it.
        List<(string, string)> Header(bool edit) =>
        [
            ("VKORG", buyer.Vkorg),
            ("KUNRG", buyer.Kunnr),
            ("ORDER", orderNumber.Trim()),
            .. edit ? new[] { ("EDIT", "1") } : Array.Empty<(string, string)>(),
        ];
        // A position matches on the normalized PIN and, only when a brand is given, the normalized
        // BRAND. The first match wins; no match, or a non-object, gives null.
        JsonElement? Line(JsonElement order) => Table(order, "ITEMS")
            .FirstOrDefault(i => SearchNormalizer.Key(SupplierJson.Str(i, "PIN")) == SearchNormalizer.Key(article)
                && (string.IsNullOrWhiteSpace(brand) || SearchNormalizer.Key(SupplierJson.Str(i, "BRAND")) == SearchNormalizer.Key(brand))) is { ValueKind: JsonValueKind.Object } p ? p : null;

        // This one read supplies both the position's POSNR and the ABGRU_ITEMS list of allowed
        // reasons used below.
        var order = await CallAsync(settings, HttpMethod.Get, "ws_order/getOrder", Header(true), log, cancel);
        var line = Line(order) ?? throw new ServiceException($"Армтек: в заказе № {orderNumber} нет позиции {article} {brand}".TrimEnd() + ".");
        var posnr = SupplierJson.Str(line, "POSNR")?.Trim()
            ?? throw new ServiceException($"Армтек не прислал номер позиции {article} в заказе № {orderNumber}.");

        // Причину отклонения берём из справочника заказа: отмеченную по умолчанию, иначе первую.
        var reasons = Rows(SupplierJson.Property(order, "ABGRU_ITEMS") ?? default);
        // A reason whose DEFAULT is X, x, 1 or true is preferred; otherwise the first row is used.
        // If no row yields an ABGRU, the method stops before editing anything.
        var reason = reasons.FirstOrDefault(r => SupplierJson.Str(r, "DEFAULT")?.Trim() is "X" or "x" or "1" or "true") is { ValueKind: JsonValueKind.Object } marked
            ? marked : reasons.FirstOrDefault();
        var abgru = SupplierJson.Str(reason, "ABGRU")?.Trim();
        if (abgru is null) throw new ServiceException($"Армтек не прислал причин отклонения (ABGRU_ITEMS) — отмените позицию {article} в заказе № {orderNumber} в ЭТП.");

        // Setting KWMENG to 0 on the position number, with a reason code, rejects the whole
        // position. The response body is not inspected beyond Resp's error checks.
        await CallAsync(settings, HttpMethod.Post, "ws_order/editOrder", new[]
        {
            ("VKORG", buyer.Vkorg), ("KUNRG", buyer.Kunnr), ("ORDER", orderNumber.Trim()),
            ("POSITION_INPUT[0][POSNR]", posnr), ("POSITION_INPUT[0][KWMENG]", "0"),
            ("POSITION_INPUT[0][ABGRU]", abgru), ("POSITION_INPUT[0][NOTE]", "Перезаказ у другого поставщика"),
        }, log, cancel);

        // A second read verifies the edit.
        var after = await CallAsync(settings, HttpMethod.Get, "ws_order/getOrder", Header(false), log, cancel);
        // Failure means the position is still present, its rejected amount is below the ordered
        // one (missing KWMENG_REJ counts as 0, missing KWMENG as 1), and its STATUS does not say
        // fully rejected. For example, KWMENG 2 with KWMENG_REJ 2 passes. A position that has
        // vanished is also taken as done.
        if (Line(after) is { } done && (Amount(SupplierJson.Str(done, "KWMENG_REJ")) ?? 0) < (Amount(SupplierJson.Str(done, "KWMENG")) ?? 1)
            && !(SupplierJson.Str(done, "STATUS") is { } st && st.Contains("полностью отклонена", StringComparison.CurrentCultureIgnoreCase)))
            throw new ServiceException($"Армтек принял изменение заказа № {orderNumber}, но позиция {article} не отклонена — отмените её в ЭТП (etp.armtek.ru).");

        // The reason's BEZEI text, when non-empty, is added in brackets to the success message.
        return $"Армтек отклонил позицию {article} {brand}".TrimEnd() + $" в заказе № {orderNumber}"
            + (SupplierJson.Str(reason, "BEZEI")?.Trim() is { Length: > 0 } text ? $" (причина: {text})." : ".");
    }

    /// <summary>
    /// Server authority, trimmed login and password together form the cache key. Changing any of
    /// them reads a fresh buyer structure.
    /// </summary>
    private static string StructureKey(SupplierApiSettings settings) =>
        $"{SupplierParsing.Server(settings.Address, DefaultAddress, "https").Authority}|{settings.Login?.Trim()}|{settings.Secret1}";
    /// <summary>
    /// BuyerAsync splits this same "VKORG|KUNNR" form back into a Buyer.
    /// </summary>
    private static string BuyerId(Buyer buyer) => buyer.Vkorg + "|" + buyer.Kunnr; // id покупателя — «сбытовая организация|покупатель»

    /// <summary>«0|адрес» — доставка на адрес; «1|код» — на пункт самовывоза; null — как настроено.</summary>
    private static (string Incoterms, string Address)? Delivery(string? id)
    {
        // A value counts only with exactly two parts and a non-empty second one. "0|X" gives ("0",
        // "X"); "-", "0|" and "a|b|c" give null.
        var parts = id?.Split('|');
        return parts is [{ } incoterms, { Length: > 0 } address] ? (incoterms, address) : null;
    }

    // --- структура покупателя из getUserVkorgList + getUserInfo ---

    private async Task<List<Buyer>> BuyersAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
    {
        // A cached list is returned as is, without any request.
        var key = StructureKey(settings);
        if (_structures.TryGetValue(key, out var cached)) return cached;

        // VKORG rows come back with their program names; rows without a VKORG are dropped.
        var vkorgs = Rows(await CallAsync(settings, HttpMethod.Get, "ws_user/getUserVkorgList", [], log, cancel))
            .Select(r => (Vkorg: SupplierJson.Str(r, "VKORG")?.Trim(), Program: SupplierJson.Str(r, "PROGRAM_NAME")?.Trim() ?? ""))
            .Where(r => !string.IsNullOrEmpty(r.Vkorg))
            .ToList();
        if (vkorgs.Count == 0)
            throw new ServiceException("Армтек не прислал сбытовых организаций (getUserVkorgList) — доступ к веб-сервисам для этого логина включает менеджер Армтека. Подробности — в журнале обмена.");

        var buyers = new List<Buyer>();
        // getUserInfo is called once per VKORG in sequence. Each parsed buyer is stamped with that
        // VKORG and program.
        foreach (var (vkorg, program) in vkorgs)
        {
            var resp = await CallAsync(settings, HttpMethod.Post, "ws_user/getUserInfo",
                [("VKORG", vkorg!), ("STRUCTURE", "1")], log, cancel);
            buyers.AddRange(ParseBuyers(resp, vkorg!, program));
        }
        if (buyers.Count == 0)
            throw new ServiceException("Армтек не прислал покупателей (getUserInfo → RG_TAB) — без них нельзя ни искать, ни заказывать. Спросите менеджера Армтека. Подробности — в журнале обмена.");
        // The cache is written only after both emptiness checks, so it never holds an empty list.
        // Callers that start with an empty cache may each fetch, and the later assignment wins.
        _structures[key] = buyers;
        return buyers;
    }

    /// <summary>
    /// When RequisiteId is "VKORG|KUNNR" with both parts non-empty, a Buyer is built from it
    /// without any request: empty Program, no deliveries, IsDefault true and the requisite name or
    /// KUNNR as its name. Otherwise the default-marked or first buyer from BuyersAsync is used.
    /// </summary>
    private async Task<Buyer> BuyerAsync(SupplierApiSettings settings, SupplierOrderOptions options, SupplierApiLog log, CancellationToken cancel)
    {
        // id покупателя — «сбытовая|покупатель»
        if (options.RequisiteId?.Split('|') is [var a, var b] && a.Length > 0 && b.Length > 0)
            return new Buyer(a, "", b, options.RequisiteName ?? b, true, []);

        // Reached when no usable requisite id was given.
        var buyers = await BuyersAsync(settings, log, cancel);
        return buyers.FirstOrDefault(b => b.IsDefault) ?? buyers[0];
    }

    /// <summary>
    /// Deliveries hold ready-made choices whose ids are "0|address" or "1|pickup id", as Delivery
    /// expects.
    /// </summary>
    internal sealed record Buyer(string Vkorg, string Program, string Kunnr, string Name, bool IsDefault, IReadOnlyList<SupplierChoice> Deliveries);

    internal static List<Buyer> ParseBuyers(JsonElement resp, string vkorg, string program)
    {
        // getUserInfo → STRUCTURE: [ { RG_TAB: [ покупатели, у каждого ZA_TAB: [адреса доставки], EXW_TAB|EWX_TAB: [пункты самовывоза] ] } ]
        // Таблица может прийти массивом или одной записью — Rows это покрывает.
        var structures = SupplierJson.Property(resp, "STRUCTURE") is { } root ? Rows(root) : Rows(resp);
        var buyers = new List<Buyer>();
        foreach (var structure in structures.SelectMany(s => Rows(SupplierJson.Property(s, "RG_TAB") ?? default)))
        {
            var kunnr = SupplierJson.Str(structure, "KUNNR")?.Trim();
            // RG_TAB rows without a KUNNR cannot be ordered for and are skipped.
            if (kunnr is not { Length: > 0 }) continue;

            // ZA_TAB rows become "0|KUNNR" delivery addresses, named by ADRESS, SNAME or FNAME.
            // EXW_TAB, or EWX_TAB when EXW_TAB is absent, gives "1|ID" pickup points. Rows without
            // an id become null in Choice and are filtered out by OfType.
            var deliveries = Rows(SupplierJson.Property(structure, "ZA_TAB") ?? default)
                .Select(a => Choice("0", SupplierJson.Str(a, "KUNNR"), "Доставка: " + (SupplierJson.Str(a, "ADRESS", "SNAME", "FNAME") ?? SupplierJson.Str(a, "KUNNR"))))
                .Concat(Rows(SupplierJson.Property(structure, "EXW_TAB") ?? SupplierJson.Property(structure, "EWX_TAB") ?? default)
                    .Select(p => Choice("1", SupplierJson.Str(p, "ID"), "Самовывоз: " + (SupplierJson.Str(p, "NAME") ?? SupplierJson.Str(p, "ID")))))
                .OfType<SupplierChoice>()
                .ToList();

            // The name falls back from SNAME to FNAME to KUNNR. DEFAULT values X, x, 1 or true
            // mark the default buyer.
            buyers.Add(new Buyer(vkorg, program, kunnr,
                (SupplierJson.Str(structure, "SNAME", "FNAME") ?? kunnr).Trim(),
                SupplierJson.Str(structure, "DEFAULT")?.Trim() is "X" or "x" or "1" or "true",
                deliveries));
        }
        return buyers;
    }

    /// <summary>
    /// Ids are trimmed and prefixed with the incoterms code; blank ids give null so callers can
    /// drop them.
    /// </summary>
    private static SupplierChoice? Choice(string incoterms, string? id, string name) =>
        string.IsNullOrWhiteSpace(id) ? null : new(incoterms + "|" + id.Trim(), name.Trim());

    // --- склады (код KEYZAK → название) ---

    private async Task<Dictionary<string, string>> StoresAsync(SupplierApiSettings settings, string vkorg, SupplierApiLog log, CancellationToken cancel)
    {
        // Store names are cached per account and per VKORG, because one login can see several
        // VKORGs.
        var key = StructureKey(settings) + "|" + vkorg;
        if (_stores.TryGetValue(key, out var stores)) return stores;

        try
        {
            // Rows lacking a KEYZAK code or SKLNAME name are dropped. Duplicate codes keep the
            // first name, and lookups ignore case.
            var resp = await CallAsync(settings, HttpMethod.Post, "ws_user/getStoreList", new[] { ("VKORG", vkorg) }, log, cancel);
            // KEYZAK — код склада, SKLNAME — его название.
            stores = Rows(resp)
                .Select(s => (Zak: SupplierJson.Str(s, "KEYZAK")?.Trim(), Name: SupplierJson.Str(s, "SKLNAME")?.Trim()))
                .Where(s => !string.IsNullOrEmpty(s.Zak) && !string.IsNullOrEmpty(s.Name))
                .DistinctBy(s => s.Zak!)
                .ToDictionary(s => s.Zak!, s => s.Name!, StringComparer.OrdinalIgnoreCase);
            return _stores[key] = stores;
        }
        catch (ServiceException ex)
        {
            // The failure is written to the exchange log as a warning instead of being thrown, so
            // search continues with code-based store labels.
            log.Add("Внимание", "Названия складов не получены (" + ex.Message + ") — склады будут названы кодами.");
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    // --- HTTP ---

    private async Task<JsonElement> CallAsync(SupplierApiSettings settings, HttpMethod method, string service,
        IReadOnlyList<(string Name, string Value)> parameters, SupplierApiLog log, CancellationToken cancel)
    {
        // Missing credentials fail here, before any request or log entry.
        if (string.IsNullOrWhiteSpace(settings.Login) || string.IsNullOrWhiteSpace(settings.Secret1))
            throw new ServiceException("Армтек: укажите логин и пароль от ЭТП Армтек (etp.armtek.ru).");

        var server = SupplierParsing.Server(settings.Address, DefaultAddress, "https");
        // format=json is appended to every request after the caller's parameters.
        var allParameters = new List<(string Name, string Value)>(parameters) { ("format", "json") };
        HttpRequestMessage request;
        // GET puts all parameters into an escaped query string; POST sends them form-encoded and
        // logs them one per line.
        if (method == HttpMethod.Get)
        {
            var uri = new Uri(server, "api/" + service + "?" + string.Join("&", allParameters.Select(p => Uri.EscapeDataString(p.Name) + "=" + Uri.EscapeDataString(p.Value))));
            log.Add($"Запрос GET {uri}", null);
            request = new HttpRequestMessage(HttpMethod.Get, uri);
        }
        else
        {
            var uri = new Uri(server, "api/" + service);
            log.Add($"Запрос POST {uri}", string.Join("\n", allParameters.Select(p => p.Name + "=" + p.Value)));
            request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new FormUrlEncodedContent(allParameters.Select(p => new KeyValuePair<string, string>(p.Name, p.Value))) };
        }
        using (request)
        {
            // The Basic header is built from the trimmed login and password, joined by ':', UTF-8
            // encoded and then Base64 encoded.
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.Login.Trim() + ":" + settings.Secret1.Trim())));
            string answer;
            // A failed send evicts the buyer structure before rethrowing.
            try { answer = await _http.SendAsync(request, Name, cancel); }
            catch (ServiceException) { _structures.TryRemove(StructureKey(settings), out _); throw; }
            log.Add("Ответ", answer);
            // An error answer also evicts the structure cache, so stale buyer data is not reused
            // after a rejected call.
            try { return Resp(answer, server.Host); }
            catch (ServiceException) { _structures.TryRemove(StructureKey(settings), out _); throw; } // следующий вызов получит свежую структуру покупателя
        }
    }

    internal static JsonElement Resp(string answer, string host)
    {
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(answer);
            // Clone keeps the element usable after the document is disposed at the end of the
            // using block.
            root = document.RootElement.Clone();
        }
        catch (JsonException) { throw new ServiceException($"Армтек: сервер {host} ответил не так, как ждали (это не JSON). Адрес API — {DefaultAddress}. " + "Подробности — в журнале обмена."); }

        // Only MESSAGES of type A or E count as errors; their texts are trimmed, blank ones
        // dropped and duplicates removed.
        var status = SupplierJson.Str(root, "STATUS");
        var messages = Rows(SupplierJson.Property(root, "MESSAGES") ?? default)
            .Where(m => SupplierJson.Str(m, "TYPE")?.Trim().ToUpperInvariant() is "A" or "E")
            .Select(m => SupplierJson.Str(m, "TEXT")?.Trim())
            .OfType<string>().Where(t => t.Length > 0)
            .Distinct()
            .ToList();

        // Ошибки — сообщения типа A/E из MESSAGES и RESP.ERROR.
        var data = SupplierJson.Property(root, "RESP") ?? default;
        // RESP.ERROR is added unless the same text is already among the messages.
        var error = SupplierJson.Str(data, "ERROR")?.Trim();
        if (error is { Length: > 0 } && !messages.Contains(error)) messages.Add(error);

        // Checks run in this order: status 401, any error message, then any status other than 200.
        // For example, "500" with no messages gives the generic code error, and "200" with an E
        // message ends with "."; a missing status is treated like 200.
        if (status == "401")
            throw new ServiceException("Армтек: логин или пароль не подходят (" + (messages.FirstOrDefault() ?? "ошибка авторизации") + "). Нужны логин и пароль от ЭТП Армтек; доступ к веб-сервисам включает менеджер Армтека.");
        if (messages.Count > 0)
            throw new ServiceException("Армтек: " + string.Join("; ", messages) + (status is null or "200" ? "." : $" (код {status})."));
        if (status is not (null or "200"))
            throw new ServiceException($"Армтек: запрос не выполнен (код {status}). Подробности — в журнале обмена.");
        // Callers receive RESP, or a default element when the answer has none.
        return data;
    }

    // --- разбор ответов ---

    /// <summary>Ответ ws_search/search: RESP.ARRAY; аналоги (ANALOG) отбрасываются, предложения группируются по номеру и бренду.</summary>
    internal static List<SupplierPart> ParseSearch(JsonElement resp, IReadOnlyDictionary<string, string> stores)
    {
        // Rows flagged as ANALOG (anything but missing, empty or "0") are dropped, as are rows
        // without a PIN or rejected by ParseOffer. Offers are grouped by normalized PIN and brand,
        // and the first row of each group supplies the article, brand and name.
        return Table(resp, "ARRAY")
            .Where(o => SupplierJson.Str(o, "ANALOG")?.Trim() is null or "" or "0")
            .Select(o => (
                Article: SupplierJson.Str(o, "PIN")?.Trim(),
                Brand: SupplierJson.Str(o, "BRAND")?.Trim(),
                Name: SupplierJson.Str(o, "NAME")?.Trim(),
                Offer: ParseOffer(o, stores)))
            .Where(o => !string.IsNullOrEmpty(o.Article) && o.Offer is not null)
            .GroupBy(o => (SearchNormalizer.Key(o.Article), SearchNormalizer.Key(o.Brand)))
            .Select(g => new SupplierPart(g.First().Article!, g.First().Brand, g.First().Name,
                g.Select(o => o.Offer!).ToList()))
            .ToList();
    }

    private static SupplierOffer? ParseOffer(JsonElement offer, IReadOnlyDictionary<string, string> stores)
    {
        // Offers without a positive PRICE in kopecks are skipped.
        if (SupplierParsing.Kopecks(SupplierJson.Str(offer, "PRICE")) is not > 0) return null;

        var stockId = SupplierJson.Str(offer, "KEYZAK")?.Trim() ?? "";
        // A non-empty PARNR other than "0" marks the offer as coming from a partner stock.
        var ourWarehouse = SupplierJson.Str(offer, "PARNR")?.Trim() is { Length: > 0 } p && p != "0";

        // RDPRF sets the order multiple; when it is missing or zero, one unit is used.
        var multiplicity = Amount(SupplierJson.Str(offer, "RDPRF")) is > 0 and var m ? m : Qty.FromUnits(1);
        // The label is the store name from getStoreList, else a partner-stock label, else the
        // code, else a main-stock label.
        var delivery = stores.TryGetValue(stockId, out var store) ? store
            : ourWarehouse ? "склад партнёра" : stockId.Length > 0 ? "склад " + stockId : "основной склад";
        // MINBM is shown only when it exceeds the multiple. For example, RDPRF 2 with MINBM 4
        // appends a minimum of 4 pieces, while MINBM 2 appends nothing.
        if (Amount(SupplierJson.Str(offer, "MINBM")) is > 0 and var min && min > multiplicity)
            delivery += $", от {Qty.Format(min)} шт";
        // A VENSL delivery probability is shown only when it is above 0 and below 100.
        if (SupplierParsing.Number(SupplierJson.Str(offer, "VENSL")) is > 0 and var probability && probability < 100)
            delivery += $", вероятность поставки {probability:0.#} %";

        // The stock id is what CheckoutAsync later sends as KEYZAK. RVALUE is the available
        // quantity and DLVDT the delivery date.
        return new SupplierOffer(
            stockId, SupplierParsing.Kopecks(SupplierJson.Str(offer, "PRICE"))!.Value,
            Amount(SupplierJson.Str(offer, "RVALUE")), null,
            Date(SupplierJson.Str(offer, "DLVDT")),
            multiplicity, delivery, false);
    }

    /// <summary>Ответ createOrder: по каждой позиции ITEMS — RESULT с номерами заказов (VBELN), количеством и ценой;
    /// REMAIN — сколько не заказано; BLOCK = B — заказ заблокирован.</summary>
    internal static SupplierCheckoutResult ParseCheckout(JsonElement resp)
    {
        var positions = Table(resp, "ITEMS");
        var orderNumbers = new List<string>();
        var confirmed = new List<SupplierCheckoutItem>();
        var notConfirmed = new List<SupplierCheckoutItem>();
        var notes = new List<string>();
        foreach (var position in positions)
        {
            var article = SupplierJson.Str(position, "PIN")?.Trim() ?? "";
            var brand = SupplierJson.Str(position, "BRAND")?.Trim();
            var results = Rows(SupplierJson.Property(position, "RESULT") ?? default);
            // Only RESULT rows that carry a VBELN count as placed orders.
            var assigned = results.Where(r => SupplierJson.Str(r, "VBELN")?.Trim() is { Length: > 0 }).ToList();
            var refusal = (SupplierJson.Str(position, "ERROR_MESSAGE") ?? SupplierJson.Str(position, "ERROR"))?.Trim();

            // A position with no order number is listed as not ordered, using ERROR_MESSAGE, then
            // ERROR, then a fixed text.
            if (assigned.Count == 0)
                notConfirmed.Add(new SupplierCheckoutItem(article, brand, SupplierJson.Str(position, "KEYZAK")?.Trim(),
                    Amount(SupplierJson.Str(position, "KWMENG")), null, refusal is { Length: > 0 } ? refusal : "не заказано"));
            else
            {
                orderNumbers.AddRange(assigned.Select(r => SupplierJson.Str(r, "VBELN")!.Trim()));
                // Quantities are summed over all result rows and a zero sum becomes null. The
                // price is the first positive one among them.
                var confirmedQuantity = assigned.Sum(r => Amount(SupplierJson.Str(r, "KWMENG")) ?? 0);
                confirmed.Add(new SupplierCheckoutItem(article, brand, null, confirmedQuantity > 0 ? confirmedQuantity : null,
                    assigned.Select(r => SupplierParsing.Kopecks(SupplierJson.Str(r, "PRICE"))).FirstOrDefault(p => p > 0), null));
                // A positive REMAIN means the position was only partly placed, and a note with the
                // missing amount is added.
                if (Amount(SupplierJson.Str(position, "REMAIN")) is > 0 and var left)
                    notes.Add($"{article} {brand}: не заказано {Qty.Format(left)} шт" + (refusal is { Length: > 0 } ? " — " + refusal : ""));
                // A B in BLOCK on any result adds a note naming the blocked order numbers.
                if (assigned.Any(r => SupplierJson.Str(r, "BLOCK")?.Trim() == "B"))
                    notes.Add("Заказ " + string.Join(", ", assigned.Select(r => SupplierJson.Str(r, "VBELN")!.Trim()).Distinct()) + " заблокирован у Армтека (обычно — кредит или минимальная сумма), проверьте его в ЭТП");
            }
        }

        var notOrderedLine = notConfirmed.Count == 0 ? null : "Не заказано: "
            + string.Join("; ", notConfirmed.Select(r => (r.Article + " " + r.Brand).Trim() + (r.Message is { Length: > 0 } ? " — " + r.Message : "")));
        // A checkout with no order numbers at all is an error, not a partial result.
        if (orderNumbers.Count == 0)
            throw new ServiceException("Армтек не принял заказ" + (notOrderedLine != null ? " (" + notOrderedLine + ")" : "") + ". Подробности — в журнале обмена.");

        // The not-ordered summary comes first, followed by the distinct notes joined by ". ". An
        // empty result gives a null note.
        var note = string.Join(". ", new[] { notOrderedLine }.Concat(notes.Distinct()).OfType<string>());
        return new SupplierCheckoutResult(orderNumbers.Distinct().ToList(), note.Length == 0 ? null : note, confirmed, notConfirmed, 0);
    }

    /// <summary>
    /// DATA rows are grouped into orders by ORDER, and the date comes from the group's first row.
    /// Every parsed line has a status, so the ORDER_STATUS fallback is used only when no line
    /// parsed.
    /// </summary>
    internal static List<SupplierOrder> ParseOrders(JsonElement resp) =>
        Table(resp, "DATA").Where(p => SupplierJson.Str(p, "ORDER")?.Trim() is { Length: > 0 })
            .GroupBy(p => SupplierJson.Str(p, "ORDER")!.Trim())
            .Select(g =>
            {
                var lines = g.Select(ParsePosition).OfType<SupplierOrderLine>().ToList();
                var statuses = lines.Select(l => l.Status).OfType<string>().Distinct().ToList();
                return new SupplierOrder(g.Key,
                    Date(SupplierJson.Str(g.First(), "ORDER_DATE")),
                    statuses.Count == 0 ? SupplierJson.Str(g.First(), "ORDER_STATUS")?.Trim()
                        : string.Join(", ", statuses), lines);
            })
            .ToList();

    /// <summary>
    /// Returns null for rows without a PIN or a positive ordered quantity, so those rows never
    /// appear in an order.
    /// </summary>
    private static SupplierOrderLine? ParsePosition(JsonElement position)
    {
        var article = SupplierJson.Str(position, "PIN")?.Trim();
        if (string.IsNullOrEmpty(article)) return null;
        var ordered = Amount(SupplierJson.Str(position, "KWMENG")) ?? 0;
        if (ordered <= 0) return null;

        // KWMENG_REJ — отклонено, KWMENG_R — отгружено, KWMENG_P — готово к отгрузке.
        var rejected = Amount(SupplierJson.Str(position, "KWMENG_REJ")) ?? 0;
        var shipped = Amount(SupplierJson.Str(position, "KWMENG_R")) ?? 0;
        var prepared = Amount(SupplierJson.Str(position, "KWMENG_P")) ?? 0;
        var apiStatus = SupplierJson.Str(position, "STATUS")?.Trim() ?? "";
        var orderStatus = SupplierJson.Str(position, "ORDER_STATUS")?.Trim();

        // A position counts as fully rejected when the rejected amount reaches the ordered one, or
        // when STATUS or ORDER_STATUS says so.
        var rejectedAll = rejected >= ordered || apiStatus.Contains("полностью отклонена", StringComparison.CurrentCultureIgnoreCase)
            || string.Equals(orderStatus, "Отклонен", StringComparison.CurrentCultureIgnoreCase);
        // Obtained is the ordered amount less any partial rejection. For example, ordered 5 and
        // rejected 2 give 3, and shipping 3 then counts as fully shipped.
        var obtained = rejectedAll || rejected <= 0 ? ordered : ordered - rejected;
        var shippedAll = !rejectedAll && (shipped >= obtained || apiStatus.Contains("полностью поставлена", StringComparison.CurrentCultureIgnoreCase));
        var reason = SupplierJson.Str(position, "ABGRU_TXT")?.Trim();

        // The status is chosen in this order: rejected, fully shipped, partly shipped, ready to
        // ship, then ORDER_STATUS or "in work".
        var status = rejectedAll ? "Отклонено" + (string.IsNullOrEmpty(reason) ? "" : ": " + reason)
            : shippedAll ? "Отгружено"
            : shipped > 0 ? "Отгружено " + Qty.Format(shipped) + " из " + Qty.Format(obtained)
            : prepared > 0 ? "Готово к отгрузке"
            : string.IsNullOrEmpty(orderStatus) ? "В работе" : orderStatus;
        // A partial rejection is appended to whichever status was chosen, with its reason when one
        // is present.
        if (!rejectedAll && rejected > 0) status += ", отклонено " + Qty.Format(rejected) + (string.IsNullOrEmpty(reason) ? "" : " (" + reason + ")");

        // A missing NAME falls back to the article, and a missing price becomes 0.
        return new SupplierOrderLine(article, SupplierJson.Str(position, "BRAND")?.Trim(),
            SupplierJson.Str(position, "NAME")?.Trim() ?? article, obtained,
            SupplierParsing.Kopecks(SupplierJson.Str(position, "PRICE")) ?? 0, status, rejectedAll,
            shippedAll);
    }

    /// <summary>yyyyMMddHHmmss или yyyyMMdd; одни нули — «даты нет».</summary>
    internal static DateTime? Date(string? text)
    {
        text = text?.Trim();
        // An empty value or one made only of zeros means there is no date.
        if (string.IsNullOrEmpty(text) || text.All(c => c == '0')) return null;
        // The compact formats are tried first; anything else is passed to SupplierParsing.Date.
        return DateTime.TryParseExact(text, ["yyyyMMddHHmmss", "yyyyMMdd"], System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal, out var date) ? date : SupplierParsing.Date(text);
    }

    /// <summary>Первое число из текста как количество; числа нет — null.</summary>
    private static long? Amount(string? text) => text is not null && AmountRegex().Match(text) is { Success: true } match
        ? SupplierParsing.Quantity(match.Value) : null;

    /// <summary>Число с необязательной дробной частью через точку или запятую.</summary>
    [GeneratedRegex(@"\d+(?:[.,]\d+)?")]
    private static partial Regex AmountRegex();

    /// <summary>Таблица <paramref name="name"/> из объекта ответа, а если её нет — сам ответ.</summary>
    private static List<JsonElement> Table(JsonElement resp, string name) =>
        Rows(resp.ValueKind == JsonValueKind.Object && SupplierJson.Property(resp, name) is { } t ? t : resp);

    /// <summary>Строки таблицы: массив или одна запись объектом.</summary>
    private static List<JsonElement> Rows(JsonElement data) => SupplierJson.Rows(data, true);
}
