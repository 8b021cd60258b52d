/*
 * Talks to a parts supplier's JSON API, where every operation is an HTTPS POST routed through
 * CallAsync. CallAsync adds the API key header, logs the request and the raw answer, then hands
 * the text to Data. Data returns the DATA part, or turns an ERROR part or a non-JSON answer into a
 * ServiceException. The public operations (connection test, order history, checkout lists, search
 * and order creation) each call one or more actions and pass the returned DATA element to static
 * parsers. Search and checkout rely on a delivery key, and checkout also on a payer key, that were
 * chosen earlier from the lists ListsAsync returns.
 */
using System.Text.Json;

namespace VelvoRix.Services.Suppliers;

/// <summary>
/// Клиент API поставщика «АвтоЕвро» (REST/JSON).
///
/// Авторизация — заголовком <c>key</c> с API-ключом.
/// Каждая операция — POST с JSON-телом, и каждый ответ — объект из двух частей:
/// <code>{"DATA": ..., "ERROR": {"code": "...", "message": "..."}}</code>
/// Ошибка определяется не статусом ответа, а непустым <c>ERROR</c>. Если сервер вернул
/// не JSON (HTML-страница или «Unauthorized») — бросаем понятную ошибку.
/// </summary>
public sealed class AutoEuroClient : ISupplierOrdersClient, ISupplierOrderingClient
{
    /// <summary>
    /// Passed as the fallback host to SupplierParsing.Server and also quoted in the non-JSON error
    /// message as the expected API address.
    /// </summary>
    public const string DefaultAddress = "api.autoeuro.ru";
    private const string Name = "АвтоЕвро";
    /// <summary>
    /// Caps how many brand and code pairs SearchAsync queries: each picked pair costs one
    /// search_items request, so at most five requests follow search_brands.
    /// </summary>
    private const int MaxBrands = 5;

    private readonly SupplierHttp http;

    public AutoEuroClient(SupplierHttp http)
    {
        this.http = http;
        // Only a requisite is demanded; ListsAsync fills it from get_payers, and CheckoutAsync
        // sends the chosen RequisiteId as payer_key.
        Needs = new SupplierOrderingNeeds(Address: false, Payment: false,
            Requisite: true, Contact: false, RequisiteCaption: null, RequisitesWord: null);
    }

    public VelvoRix.Data.Entities.SupplierApiKind Kind =>
        VelvoRix.Data.Entities.SupplierApiKind.AutoEuro;
    public SupplierOrderingNeeds Needs { get; }

    // ------------------------------------------------------------------ connection

    public async Task<string> TestAsync(SupplierApiSettings settings, SupplierApiLog log,
        CancellationToken cancel)
    {
        // get_balance is sent with an empty JSON object, and only the first row of its DATA is
        // read.
        var data = await CallAsync(settings, "get_balance", null, log, cancel);
        var row = SupplierJson.Rows(data).FirstOrDefault();
        // Only the exact string "0" counts as blocked; a missing field or any other value is
        // treated as active.
        bool blocked = SupplierJson.Str(row, "active") == "0";
        return $"Подключение к АвтоЕвро есть. Баланс: {Amount(row, "balance")}, доступно для заказа: {Amount(row, "limit")}."
             + (blocked ? " Внимание: АвтоЕвро заблокировал заказы (обычно — за просрочку оплаты), поиск будет пустым." : "");
    }

    // ------------------------------------------------------------------ orders

    public async Task<List<SupplierOrder>> OrdersAsync(SupplierApiSettings settings,
        DateTime since, SupplierApiLog log, CancellationToken cancel)
    {
        // DateTime.MinValue means no earlier point to start from, so the window goes back one
        // year. Otherwise the time of day is dropped so that the whole starting day is included.
        var from = since == DateTime.MinValue ? DateTime.Today.AddYears(-1) : since.Date;
        var to = DateTime.Today;

        JsonElement data;
        try
        {
            // Фильтры — внутри filters, «от/до» в двух форматах сразу.
            data = await CallAsync(settings, "get_orders", new Dictionary<string, object?>
            {
                ["filters"] = new Dictionary<string, object?>
                {
                    ["from"] = $"{from:yyyy-MM-dd}",
                    ["to"] = $"{to:yyyy-MM-dd}",
                    ["dates"] = new Dictionary<string, string>
                    {
                        ["from"] = $"{from:yyyy-MM-dd}",
                        ["to"] = $"{to:yyyy-MM-dd}",
                    },
                },
            }, log, cancel);
        }
        catch (ServiceException e)
        {
            // Без фильтра приходят все заказы — фильтруем сами, по дате документа.
            log.Add("Внимание", $"Заказы по датам не получены ({e.Message}) — беру заказы в работе.");
            // The retry has no filters, so the date window is enforced only by the Where below.
            data = await CallAsync(settings, "get_orders", null, log, cancel);
        }

        // Orders whose date could not be parsed are kept rather than dropped. Because they sort as
        // DateTime.MaxValue in descending order, they come first, ahead of the newest dated order.
        return ParseOrders(data)
            .Where(o => o.Date is not { } d || d >= from)
            .OrderByDescending(o => o.Date ?? DateTime.MaxValue)
            .ToList();
    }

    // ------------------------------------------------------------------ ordering

    public async Task<SupplierCheckoutLists> ListsAsync(SupplierApiSettings settings,
        SupplierApiLog log, CancellationToken cancel)
    {
        // Способ получения (delivery_key) — из get_deliveries.
        var deliveries = SupplierJson.Rows(await CallAsync(settings, "get_deliveries", null, log, cancel))
            .Select(d => Choice(SupplierJson.Str(d, "delivery_key"), DeliveryName(d)))
            .OfType<SupplierChoice>()
            .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The display name falls back from payer_name through name and subdivision_name to the
        // Readable guess. Rows without a payer_key become null in Choice and are removed by
        // OfType.
        var payers = SupplierJson.Rows(await CallAsync(settings, "get_payers", null, log, cancel))
            .Select(p => Choice(SupplierJson.Str(p, "payer_key"),
                SupplierJson.Str(p, "payer_name", "name", "subdivision_name") ?? Readable(p, "payer_key")))
            .OfType<SupplierChoice>().ToList();

        // Deliveries go first and payers last. The two lists in between are empty, matching Needs,
        // which asks for neither of the corresponding choices.
        return new SupplierCheckoutLists(deliveries, [], [], payers);
    }

    // Название и город склада соединяем, только когда город не повторён в названии.
    internal static string DeliveryName(JsonElement delivery)
    {
        // delivery_method is the last fallback for the title, tried only after delivery_name, name
        // and title are all absent.
        var title = SupplierJson.Str(delivery, "delivery_name", "name", "title")
                    ?? SupplierJson.Str(delivery, "delivery_method");
        var city = SupplierJson.Str(delivery, "from_warehouse_name", "warehouse_name")?.Trim();
        // Examples: the title "Самовывоз Москва" with the city "Москва" stays "Самовывоз Москва",
        // while the title "Курьер" with the city "Москва" becomes "Курьер — Москва". With no title
        // at all, the city alone is used, or else the Readable guess.
        if (title is null) return city ?? Readable(delivery, "delivery_key");
        if (string.IsNullOrEmpty(city) || title.Contains(city, StringComparison.CurrentCultureIgnoreCase))
            return title.Trim();
        return title.Trim() + " — " + city;
    }

    /// <summary>
    /// Запасное имя — если сервер пришлёт то, чего мы не ждём: первое строковое поле
    /// (кроме ключа), в котором есть кириллица или пробел.
    /// </summary>
    private static string? Readable(JsonElement row, string keyField)
    {
        // For a non-object row this returns null, and Choice then shows the key itself as the
        // name.
        if (row.ValueKind != JsonValueKind.Object) return null;
        foreach (var property in row.EnumerateObject())
        {
            if (string.Equals(property.Name, keyField, StringComparison.OrdinalIgnoreCase)) continue;
            if (property.Value.ValueKind != JsonValueKind.String) continue;
            var value = property.Value.GetString()?.Trim();
            // The range А..я covers the basic Cyrillic letters, but ё and Ё lie outside it in
            // Unicode, so they are listed separately. A space accepts multi-word Latin names as
            // well. The first matching property in document order wins.
            if (value is { Length: > 0 } && (value.Any(c => c is >= 'А' and <= 'я' or 'ё' or 'Ё') || value.Contains(' ')))
                return value;
        }
        return null;
    }

    /// <summary>
    /// A blank id yields null, which callers remove with OfType. A blank name falls back to the
    /// trimmed id.
    /// </summary>
    private static SupplierChoice? Choice(string? id, string? name)
        => string.IsNullOrWhiteSpace(id) ? null : new SupplierChoice(id.Trim(), string.IsNullOrWhiteSpace(name) ? id.Trim() : name.Trim());

    public async Task<List<SupplierPart>> SearchAsync(SupplierApiSettings settings,
        SupplierOrderOptions options, string article, string brand, SupplierApiLog log,
        CancellationToken cancel)
    {
        // The check runs before any request, because search_items needs delivery_key.
        var delivery = options.DeliveryId ?? throw new ServiceException(
            "АвтоЕвро: не выбран способ получения — «Доставка и оплата для заказа…» в карточке поставщика.");

        // Марку сравниваем по нормализованному ключу: в разных местах она приходит
        // в разном написании.
        var brands = SupplierJson.Rows(await CallAsync(settings, "search_brands", new Dictionary<string, object?>
                {
                    ["code"] = article.Trim(),
                }, log, cancel))
            .Select(b => (Brand: SupplierJson.Str(b, "brand"),
                           Code: SupplierJson.Str(b, "code") ?? article.Trim()))
            .Where(b => b.Brand is not null)
            .DistinctBy(b => (SearchNormalizer.Key(b.Brand), SearchNormalizer.Key(b.Code)))
            .ToList();

        // The match uses normalized keys on both sides. If the caller's brand matches none of the
        // returned brands, all of them are searched instead (still capped at MaxBrands), so
        // results may come from other makers.
        var exact = brands.Where(b => SearchNormalizer.Key(b.Brand) == SearchNormalizer.Key(brand)).ToList();
        var picked = (exact.Count > 0 ? exact : brands).Take(MaxBrands).ToList();

        // Аналоги не запрашиваем — только сам артикул.
        var parts = new List<SupplierPart>();
        // The requests run one after another. A ServiceException from any of them aborts the whole
        // search and discards the parts already collected.
        foreach (var (b, code) in picked)
        {
            // with_crosses set to 0 asks for no analogues; ParseSearch still drops any row that
            // carries cross.
            var data = await CallAsync(settings, "search_items", new Dictionary<string, object?>
            {
                ["brand"] = b,
                ["code"] = code,
                ["delivery_key"] = delivery,
                ["with_crosses"] = 0,
                ["with_offers"] = 1,
            }, log, cancel);
            parts.AddRange(ParseSearch(data));
        }
        return parts;
    }

    public async Task<SupplierCheckoutResult> CheckoutAsync(SupplierApiSettings settings,
        SupplierOrderOptions options, VelvoRix.Data.Entities.SupplierPaymentMethod payment,
        IReadOnlyList<SupplierCheckoutLine> lines, SupplierApiLog log, CancellationToken cancel)
    {
        // Quantities are stored scaled by Stock.Qty.Scale, so a remainder means a fractional
        // amount, such as 2.5 units. The whole order is refused before any request, and the
        // message names the first offending line.
        var bad = lines.FirstOrDefault(l => l.Quantity % Stock.Qty.Scale != 0);
        if (bad is not null)
            throw new ServiceException($"АвтоЕвро принимает только целое количество: {bad.Article} — {Stock.Qty.Format(bad.Quantity)}.");
        // The same StockId goes out as both offer_key and order_key. wait_all_goods is always 1,
        // and quantity is divided back to whole units, which the check above guarantees is exact.
        var data = await CallAsync(settings, "create_order", new Dictionary<string, object?>
        {
            ["delivery_key"] = options.DeliveryId,
            ["payer_key"] = options.RequisiteId,
            ["wait_all_goods"] = 1,
            ["stock_items"] = lines.Select(l => new Dictionary<string, object?>
            {
                ["offer_key"] = l.StockId,
                ["order_key"] = l.StockId,
                ["quantity"] = l.Quantity / Stock.Qty.Scale,
            }).ToList(),
        }, log, cancel);
        return ParseCheckout(data);
    }

    // ------------------------------------------------------------------ transport

    /// <summary>
    /// POST на эндпоинт, возвращает DATA. API-ключ уходит в заголовке <c>key</c>.
    /// Ошибка АвтоЕвро — непустой ERROR; ответ не в JSON объясняем понятным сообщением.
    /// </summary>
    private async Task<JsonElement> CallAsync(SupplierApiSettings settings, string action,
        object? body, SupplierApiLog log, CancellationToken cancel)
    {
        // A missing or whitespace-only key stops the call before any network traffic.
        if (string.IsNullOrWhiteSpace(settings.Secret1))
            throw new ServiceException("АвтоЕвро: введите API-ключ (личный кабинет shop.autoeuro.ru → API, ключ приходит письмом).");

        var server = SupplierParsing.Server(settings.Address, DefaultAddress, "https");
        var uri = new Uri(server, "api/v2/json/" + action);
        // A null body is sent as "{}", so every action posts a JSON object.
        var content = JsonSerializer.Serialize(body ?? new Dictionary<string, object?>());
        // The log gets the URI and the body but not the key, which travels only in the header.
        log.Add($"Запрос POST {uri}", content);

        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(content, System.Text.Encoding.UTF8, "application/json"),
        };
        // TryAddWithoutValidation adds the non-standard header without header-format checks, and
        // the key is trimmed first.
        request.Headers.TryAddWithoutValidation("key", settings.Secret1.Trim());

        var answer = await http.SendAsync(request, Name, cancel);
        // The raw answer is logged before it is parsed, so the non-JSON case that the error
        // messages refer to stays visible in the exchange log.
        log.Add("Ответ", answer);
        return Data(answer, server.Host);
    }

    internal static JsonElement Data(string answer, string host)
    {
        JsonElement root;
        try
        {
            // Clone is required: the document is disposed when the using block ends, and an
            // element that is not cloned would then be unusable.
            using var document = JsonDocument.Parse(answer);
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Не JSON — значит ответил не API и адрес неверен. Особый случай:
            // «Unauthorized» — это ключ, а не адрес, объясняем по-человечески.
            if (answer.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase))
                throw new ServiceException("АвтоЕвро: API-ключ не подходит (Unauthorized). Проверьте ключ из письма АвтоЕвро — введите его заново в карточке поставщика.");
            throw new ServiceException(
                $"АвтоЕвро: сервер {host} ответил не так, как ждали (это не JSON). " +
                $"Адрес API — {DefaultAddress}. Подробности — в журнале обмена.");
        }

        // ERROR counts only as an object or a string; absent, null or numeric values are ignored.
        // Example: an object with message "bad key" and code "5" produces "АвтоЕвро: bad key (код
        // 5).", and an object without message yields "ошибка".
        if (SupplierJson.Property(root, "ERROR") is { } error && error.ValueKind is JsonValueKind.Object or JsonValueKind.String)
        {
            string text;
            if (error.ValueKind == JsonValueKind.String)
                text = error.GetString()!;
            else
            {
                var message = SupplierJson.Str(error, "message") ?? "ошибка";
                var code = SupplierJson.Str(error, "code");
                text = message + (code is not null ? " (код " + code + ")" : "");
            }
            throw new ServiceException("АвтоЕвро: " + text + ".");
        }
        // When DATA is absent, the default JsonElement (kind Undefined) is returned for the
        // parsers to handle.
        return SupplierJson.Property(root, "DATA") ?? default;
    }

    // ------------------------------------------------------------------ parsing (тестируемое)

    /// <summary>
    /// Результаты пришли плоским списком: аналоги (непустой <c>cross</c>) отбрасываем,
    /// остальное группируем по товару — артикул + марка.
    /// </summary>
    internal static List<SupplierPart> ParseSearch(JsonElement data)
        => SupplierJson.Rows(data).Where(o => SupplierJson.Property(o, "cross") is not { ValueKind: not JsonValueKind.Null })
            .Select(o => (part: SupplierJson.Str(o, "code"), brand: SupplierJson.Str(o, "brand"),
                         name: SupplierJson.Str(o, "name"), offer: ParseOffer(o)))
            .Where(o => o.part is not null && o.offer is not null)
            .GroupBy(o => (SearchNormalizer.Key(o.part), SearchNormalizer.Key(o.brand)))
            .Select(g => new SupplierPart(g.First().part!.Trim(), g.First().brand?.Trim(), g.First().name?.Trim(),
                g.Select(o => o.offer!).ToList()))
            .ToList();

    /// <summary>
    /// Turns one search row into an offer, or null when offer_key is missing or the price is
    /// unparsed, zero or negative; ParseSearch then drops that row.
    /// </summary>
    private static SupplierOffer? ParseOffer(JsonElement offer)
    {
        // Позиция без ключа оферты или без цены заказу не подлежит — в список не попадает.
        if (SupplierJson.Str(offer, "offer_key") is not { } id || SupplierParsing.Kopecks(SupplierJson.Str(offer, "price")) is not { } price || price <= 0)
            return null;
        // When no delivery date can be parsed, Days is set to 0; when a date exists, Days stays
        // null and Date carries it.
        var availableOn = SupplierParsing.Date(SupplierJson.Str(offer, "delivery_time"));
        // Only the exact string "1" marks the supplier's own stock. This flag is used only for the
        // place label when warehouse_name is empty.
        var here = SupplierJson.Str(offer, "stock") == "1"; // поставка со склада АвтоЕвро или под заказ
        // Кратность не задана или не больше нуля — считаем по одной штуке.
        var packing = SupplierParsing.Quantity(SupplierJson.Str(offer, "packing")) is { } p && p > 0 ? p : Stock.Qty.FromUnits(1);
        // A positive rejects value is appended to the place with format "0.#", so 12.34 becomes ",
        // отказ 12.3 %". Zero or a missing value adds nothing.
        var rejects = SupplierParsing.Number(SupplierJson.Str(offer, "rejects")) is { } r && r > 0 ? $", отказ {r:0.#} %" : "";
        // Склад — из поля warehouse_name, иначе по признаку stock.
        var place = SupplierJson.Str(offer, "warehouse_name")?.Trim() is { Length: > 0 } w ? w
                     : here ? "склад АвтоЕвро" : "под заказ";
        // Available stays null when amount is missing or unparsable, rather than becoming 0.
        return new SupplierOffer(id, price,
            Available: SupplierParsing.Quantity(SupplierJson.Str(offer, "amount")), // доступно
            Days: availableOn is null ? 0 : null,
            Date: availableOn,
            Multiplicity: packing,
            Place: place + rejects);
    }

    /// <summary>
    /// create_order: результат, order_id и пояснение берём из первой строки DATA.
    /// </summary>
    internal static SupplierCheckoutResult ParseCheckout(JsonElement data)
    {
        // Only the first row of DATA is read; any further rows are ignored.
        var first = SupplierJson.Rows(data).FirstOrDefault();
        var id = SupplierJson.Str(first, "order_id");
        var reason = SupplierJson.Str(first, "result_description")?.Trim();
        // Success is accepted as "true" in any letter case or "1". Any other result, or a blank
        // order_id, throws with result_description when one is present.
        var ok = SupplierJson.Str(first, "result") is { } result && (result.Equals("true", StringComparison.OrdinalIgnoreCase) || result == "1");
        if (!ok || string.IsNullOrWhiteSpace(id))
            throw new ServiceException("АвтоЕвро не принял заказ" + (reason is { Length: > 0 } ? ": " + reason : ".") + " Подробности — в журнале обмена.");
        // The reply is treated as a single order, so Numbers has one entry and Delivery is 0.
        return new SupplierCheckoutResult(
            Numbers: [id.Trim()],
            Message: string.IsNullOrEmpty(reason) ? null : reason, Taken: null, Refused: null, Delivery: 0);
    }

    /// <summary>
    /// get_orders — плоский список позиций; группируем по order_id, статусы позиций
    /// собираем в статус заказа.
    /// </summary>
    internal static List<SupplierOrder> ParseOrders(JsonElement data)
        => SupplierJson.Rows(data).Where(p => SupplierJson.Str(p, "order_id") is not null)
            .GroupBy(p => SupplierJson.Str(p, "order_id")!.Trim())
            .Select(g =>
            {
                // Positions rejected by ParsePosition are left out, but the order itself is still
                // returned, possibly with no lines.
                var lines = g.Select(ParsePosition).OfType<SupplierOrderLine>().ToList();
                // Distinct keeps first-seen order: positions with statuses "В пути", "Выдан", "В
                // пути" give "В пути, Выдан". The order date is taken from the first row only.
                var statuses = lines.Select(l => l.Status).Where(s => s is not null).Distinct().ToList();
                var first = g.First();
                return new SupplierOrder(g.Key, SupplierParsing.Date(SupplierJson.Str(first, "order_date")),
                    statuses.Count == 0 ? null : string.Join(", ", statuses),
                    lines, null, 0, 0);
            })
            .ToList();

    private static SupplierOrderLine? ParsePosition(JsonElement position)
    {
        // A row without a code is skipped.
        if (SupplierJson.Str(position, "code") is not { } code || string.IsNullOrWhiteSpace(code)) return null;
        // amount is tried before quantity. Zero, negative or unparsed amounts drop the line, a
        // missing price becomes 0, and a missing name falls back to the code.
        var quantity = SupplierParsing.Quantity(SupplierJson.Str(position, "amount", "quantity")) ?? 0;
        if (quantity <= 0) return null;
        return new SupplierOrderLine(code.Trim(),
            SupplierJson.Str(position, "brand")?.Trim(),
            SupplierJson.Str(position, "name")?.Trim() ?? code.Trim(), quantity,
            SupplierParsing.Kopecks(SupplierJson.Str(position, "price")) ?? 0,
            Status: SupplierJson.Str(position, "status")?.Trim(), Cancelled: null, Delivered: false, Unit: null);
    }

    // ------------------------------------------------------------------ misc

    /// <summary>
    /// Сумма из ответа get_balance в рублях; если её нет — прочерк.
    /// </summary>
    private static string Amount(JsonElement row, string name)
    {
        // The raw text goes through the same Kopecks parser as prices. Anything it cannot parse,
        // including a missing field, shows as a dash.
        var raw = SupplierJson.Str(row, name);
        return SupplierParsing.Kopecks(raw) is { } kop ? Money.FormatRub(kop) : "—";
    }

}
