/*
 * Wraps a supplier's JSON-over-form-POST API for ordering parts: testing the connection, loading
 * order history, listing pickup and delivery options with contracts, searching by article, and
 * creating orders. Every request goes through CallAsync, which builds the data field, serialises
 * calls through one semaphore and spaces out rate-limited methods, then hands the reply to Data.
 * Data turns error codes into ServiceException or the private NothingFound. The parse helpers map
 * the returned JSON into the shared supplier records. The chosen delivery option, written
 * "receipt:storage", is decoded by Way and drives both search and checkout.
 */
using System.Text;
using System.Text.Json;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;

namespace VelvoRix.Services.Suppliers;

/// <summary>
/// «Автотрейд»: POST /?json с полем data = {auth_key, method, params}; ответ — {code, message, …};
/// ключ — 32 знака. Количество в заказе — целое число штук.
/// </summary>
public sealed class AutotradeClient : ISupplierOrdersClient, ISupplierOrderingClient
{
    /// <summary>Сервер по умолчанию.</summary>
    public const string DefaultAddress = "api2.autotrade.su";
    private const string Name = "Автотрейд";
    private const int KeyLength = 32;
    /// <summary>
    /// History paging asks for 100 positions per page and stops after 20 pages, so at most 2000
    /// positions are read per call.
    /// </summary>
    private const int PageSize = 100;
    private const int MaxPages = 20;
    /// <summary>
    /// Receipt codes form the first half of a delivery choice id such as "2:15" and are sent as
    /// type_receipt_item. Way accepts only the range 1 to 3.
    /// </summary>
    private const int ReceiptInShop = 1;
    private const int ReceiptAtStock = 2;
    private const int ReceiptDelivery = 3;

    private readonly SupplierHttp _api;
    /// <summary>
    /// Allows one request at a time per client instance, so the spacing check and the _lastLimited
    /// update cannot interleave.
    /// </summary>
    private readonly SemaphoreSlim _turn = new(1, 1);

    /// <summary>
    /// UTC end time of the last rate-limited call. MinValue lets the first limited call go out at
    /// once.
    /// </summary>
    private DateTime _lastLimited = DateTime.MinValue;

    /// <inheritdoc />
    public SupplierApiKind Kind => SupplierApiKind.Autotrade;

    public AutotradeClient(SupplierHttp http)
    {
        _api = http;
    }

    /// <summary>Интервал между запросами методов, попадающих под лимит (см. <see cref="Limited"/>).</summary>
    internal TimeSpan Spacing { get; set; } = TimeSpan.FromMilliseconds(1100);

    /// <inheritdoc />
    public SupplierOrderingNeeds Needs { get; } = new(false, false, false, false, "Договор (не выбран — договор «по умолчанию» из кабинета поставщика)", "договоров");

    /// <summary>
    /// Подключение: список складов для заказа и договоры поставщика с балансом.
    /// </summary>
    public async Task<string> TestAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
    {
        // A failure to list storages propagates and fails the test. A failure of the balance call
        // below is only appended to the text.
        var storages = Storages(await CallAsync(settings, "getStoragesList", null, log, cancel));
        // Shows at most three storage names and adds an ellipsis when there are more than three.
        var text = $"Подключение к Автотрейду есть. Складов для заказа: {storages.Count}"
                   + (storages.Count > 0 ? " (" + string.Join(", ", storages.Select(s => s.Name).Take(3)) + (storages.Count > 3 ? "…" : "") + ")" : "") + ".";
        try
        {
            var balance = await CallAsync(settings, "getBalance", null, log, cancel);
            var contracts = Contracts(balance);
            // Prefers the contract whose id equals firmdefault from the balance reply, else the
            // first contract, else none.
            var contract = contracts.FirstOrDefault(c => c.Id == balance.Str("firmdefault")) ?? contracts.FirstOrDefault();
            if (contract is not null)
                text += $" Договор «{contract.Name}»: баланс {(contract.Balance is null ? "—" : Money.FormatRub(contract.Balance.Value))}.";
        }
        catch (ServiceException ex)
        {
            text += " Договоры не получены: " + ex.Message;
        }

        return text;
    }

    /// <summary>
    /// История заказов за период (не больше года): позиции загружаются постранично
    /// и группируются в заказы по номеру.
    /// </summary>
    public async Task<List<SupplierOrder>> OrdersAsync(SupplierApiSettings settings, DateTime since, SupplierApiLog log, CancellationToken cancel)
    {
        // Clamps the start to one year back plus one day, which also covers an unset since. Later
        // dates are used as given, truncated to the day.
        var from = since == DateTime.MinValue || since.Date < DateTime.Today.AddYears(-1).AddDays(1)
            ? DateTime.Today.AddYears(-1).AddDays(1)
            : since.Date;
        var rows = new List<JsonElement>();
        for (var page = 1; page <= MaxPages; page++)
        {
            JsonElement data;
            try
            {
                data = await CallAsync(settings, "getOrdersItems", new Dictionary<string, object?>
                {
                    ["page"] = page,
                    ["limit"] = PageSize,
                    ["date"] = new Dictionary<string, string>
                    {
                        ["start"] = $"{from:dd.MM.yyyy}",
                        ["end"] = $"{DateTime.Today:dd.MM.yyyy}",
                    },
                }, log, cancel);
            }
            catch (NothingFound)
            {
                break;
            }

            // Items may be an object or an array of groups. Each group is flattened into plain
            // position rows.
            var positions = Groups(data.Property("items") ?? default);
            rows.AddRange(positions.SelectMany(o => o));
            var total = SupplierParsing.Number(data.Str("amount"));
            // Stops on a short page, or when the reported total is reached. For example, with
            // amount 250, page 3 gives 300 ≥ 250 and ends the loop.
            if (positions.Sum(o => o.Count) < PageSize || total is not null && page * PageSize >= total)
                break;
        }

        // Positions without a date are kept. MaxValue sorts them before every dated order in the
        // descending sort.
        return ParseOrders(rows)
            .Where(o => o.Date is null || o.Date >= from)
            .OrderByDescending(o => o.Date ?? DateTime.MaxValue)
            .ToList();
    }

    /// <summary>
    /// Способы получения заказа по складам («код получения:код склада») и договоры поставщика.
    /// </summary>
    public async Task<SupplierCheckoutLists> ListsAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
    {
        var storages = Storages(await CallAsync(settings, "getStoragesList", null, log, cancel));
        // Each storage yields up to three choices, one per receipt kind it supports, with ids such
        // as "1:15". The nulls from unsupported kinds are dropped by OfType.
        var deliveries = storages
            .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
            .SelectMany(s => new SupplierChoice?[]
            {
                s.InShop ? new SupplierChoice($"{ReceiptInShop}:{s.Id}", "Самовывоз из магазина — " + s.Name) : null,
                s.AtStock ? new SupplierChoice($"{ReceiptAtStock}:{s.Id}", "Самовывоз со склада — " + s.Name) : null,
                s.Delivery ? new SupplierChoice($"{ReceiptDelivery}:{s.Id}", "Доставка — " + s.Name) : null,
            })
            .OfType<SupplierChoice>()
            .ToList();
        List<SupplierChoice> requisites;
        try
        {
            requisites = Contracts(await CallAsync(settings, "getBalance", null, log, cancel))
                .Select(c => new SupplierChoice(c.Id, c.Name))
                .ToList();
        }
        catch (ServiceException ex)
        {
            // Contracts are optional here: a failure is logged as a warning and the delivery
            // choices are still returned.
            log.Add("Внимание", "Договоры не получены (" + ex.Message + ").");
            requisites = [];
        }

        return new SupplierCheckoutLists(deliveries, [], [], requisites);
    }

    /// <summary>
    /// Поиск по артикулу: только точные совпадения, без кроссов, замен и сопутствующих,
    /// с остатками и ценами по выбранному складу.
    /// </summary>
    public async Task<List<SupplierPart>> SearchAsync(SupplierApiSettings settings, SupplierOrderOptions options, string article, string brand, SupplierApiLog log, CancellationToken cancel)
    {
        // Way throws if no valid delivery choice is set, so search needs a chosen storage.
        var (receipt, storage) = Way(options.DeliveryId);
        JsonElement data;
        try
        {
            data = await CallAsync(settings, "getItemsByQuery", new Dictionary<string, object?>
            {
                ["q"] = new[] { article.Trim() },
                ["strict"] = 1,
                ["cross"] = 0,
                ["replace"] = 0,
                ["related"] = 0,
                ["component"] = 0,
                ["discount"] = 0,
                ["with_stocks_and_prices"] = 1,
                ["with_delivery"] = 1,
                ["storages"] = new[] { storage },
                ["limit"] = 50,
            }, log, cancel);
        }
        catch (NothingFound)
        {
            return [];
        }

        // Packed (boxed) offers are built only when the receipt is not in-shop pickup.
        return ParseSearch(data, storage, packed: receipt != ReceiptInShop);
    }

    /// <summary>
    /// Создание заказа: количество — только целые штуки. Самовывоз из магазина — createDocRealization,
    /// иначе createDocUnconfirmedOrder с видом оплаты и способом получения каждой строки.
    /// </summary>
    public async Task<SupplierCheckoutResult> CheckoutAsync(SupplierApiSettings settings, SupplierOrderOptions options, SupplierPaymentMethod payment, IReadOnlyList<SupplierCheckoutLine> lines, SupplierApiLog log, CancellationToken cancel)
    {
        // Quantities are stored scaled by Qty.Scale. Any remainder means a fractional amount,
        // which is rejected before any request is made.
        var fractional = lines.FirstOrDefault(l => l.Quantity % Qty.Scale != 0);
        if (fractional is not null)
            throw new ServiceException($"Автотрейд принимает только целое количество: {fractional.Article} — {VelvoRix.Services.Stock.Qty.Format(fractional.Quantity)}.");

        var (receipt, storage) = Way(options.DeliveryId);
        Dictionary<string, object?> parameters = new() { ["from_basket"] = 2 };
        // A '#' in the chosen contract id is replaced by '_' before sending.
        if (options.RequisiteId is { Length: > 0 } contract) parameters["contract_id"] = contract.Replace('#', '_');
        string method;
        if (receipt == ReceiptInShop)
        {
            method = "createDocRealization";
            // In-shop pickup sends a plain amount per line, with no payment type and no packed
            // split.
            parameters["items"] = lines.Select(l => new Dictionary<string, object?>
            {
                ["article"] = l.Article,
                ["brand"] = l.Brand ?? "",
                ["amount"] = l.Quantity / Qty.Scale,
                ["id_group_stocks"] = StorageOf(l, storage),
            }).ToList();
        }
        else
        {
            method = "createDocUnconfirmedOrder";
            // Cash maps to at_receive. Every other payment method maps to with_balance.
            parameters["payment_type"] = payment == SupplierPaymentMethod.Cash ? "at_receive" : "with_balance";
            parameters["items"] = lines.Select(l =>
            {
                Dictionary<string, object?> item = new() { ["article"] = l.Article };
                item["brand"] = l.Brand ?? "";
                // The offer id suffix decides the field: ":p" lines go as quantity_packed and all
                // others as quantity_unpacked.
                var key = Packed(l.StockId) ? "quantity_packed" : "quantity_unpacked";
                item[key] = l.Quantity / Qty.Scale;
                item["id_group_stocks"] = StorageOf(l, storage);
                item["type_receipt_item"] = receipt;
                return item;
            }).ToList();
        }

        return ParseCheckout(await CallAsync(settings, method, parameters, log, cancel));
    }

    /// <summary>
    /// Способ получения заказа — «код получения:код склада».
    /// </summary>
    private static (int Receipt, int Storage) Way(string? deliveryId)
    {
        var parts = deliveryId?.Split(':');
        // Needs exactly two integer parts and a receipt code from 1 to 3. For example, "3:15"
        // gives (3, 15), while "4:15", "x:15" or null all throw.
        if (parts is { Length: 2 } && int.TryParse(parts[0], out var receipt) && receipt is >= ReceiptInShop and <= ReceiptDelivery
            && int.TryParse(parts[1], out var storage))
            return (receipt, storage);

        throw new ServiceException("Автотрейд: не выбран способ получения (склад и самовывоз или доставка) — «Доставка и оплата для заказа…» в карточке поставщика.");
    }

    /// <summary>
    /// Номер склада из строки поиска («&lt;id склада&gt;:u|p»); иначе — выбранный в заказе склад.
    /// </summary>
    private static int StorageOf(SupplierCheckoutLine line, int storage)
        => line.StockId.Split(':') is [var id, _] && int.TryParse(id, out var parsed) ? parsed : storage;

    private static bool Packed(string stockId) => stockId.EndsWith(":p", StringComparison.Ordinal);

    #region Разбор ответов

    internal sealed record Storage(int Id, string Name, bool InShop, bool AtStock, bool Delivery);

    internal sealed record Contract(string Id, string Name, long? Balance);

    /// <summary>
    /// Entries without an integer id are skipped. The name falls back from name to legend to a
    /// generated label. Each flag is true only for the string "1".
    /// </summary>
    internal static List<Storage> Storages(JsonElement data) =>
        Values(data).Select(s => (Id: int.TryParse(s.Str("id"), out var id) ? id : (int?)null, Element: s))
            .Where(s => s.Id is not null)
            .Select(s => new Storage(s.Id!.Value, (s.Element.Str("name") ?? s.Element.Str("legend") ?? $"склад {s.Id}").Trim(),
                s.Element.Str("for_realization") == "1", s.Element.Str("for_stocks") == "1", s.Element.Str("for_delivery") == "1"))
            .ToList();

    /// <summary>
    /// Contracts with an empty id are dropped, and the name falls back to the id. Balance is parsed
    /// in kopecks and may be null.
    /// </summary>
    internal static List<Contract> Contracts(JsonElement data) =>
        Values(data.Property("contracts") ?? default)
            .Where(c => c.Str("id") is { Length: > 0 })
            .Select(c => new Contract(c.Str("id")!.Trim(), (c.Str("name") ?? c.Str("id"))!.Trim(), SupplierParsing.Kopecks(c.Str("balance"))))
            .ToList();

    /// <summary>Ничего не найдено (коды 6000, 6003, 9).</summary>
    private sealed class NothingFound(string message) : ServiceException(message);

    /// <summary>Вызов метода API; методы под лимитом разносятся на <see cref="Spacing"/>.</summary>
    private async Task<JsonElement> CallAsync(SupplierApiSettings settings, string method, object? parameters, SupplierApiLog log, CancellationToken cancel)
    {
        // Key checks run before the semaphore, so a bad key fails without waiting and without a
        // request.
        var key = settings.Secret1?.Trim();
        if (string.IsNullOrEmpty(key))
            throw new ServiceException("Автотрейд: введите API-ключ — его даёт менеджер Автотрейда.");
        if (key.Length != KeyLength)
            throw new ServiceException($"Автотрейд: API-ключ — {KeyLength} знака, а введено {key.Length}. Введите в карточке поставщика "
                                       + "ключ от менеджера Автотрейда (пароль от сайта не подходит).");
        var server = SupplierParsing.Server(settings.Address, DefaultAddress, "https");
        // The "?json" query is resolved against the server base URI taken from the settings or the
        // default.
        var address = new Uri(server, "?json");
        var body = new Dictionary<string, object?> { ["auth_key"] = key, ["method"] = method };
        if (parameters is not null)
            body["params"] = parameters;
        var json = JsonSerializer.Serialize(body);

        // The whole spacing-and-send sequence runs under the semaphore.
        await _turn.WaitAsync(cancel);
        try
        {
            var limited = Limited(method);
            // For example, with a 1100 ms spacing and the last limited call ending 400 ms ago, a
            // limited method waits 700 ms. Unlimited methods never wait.
            var delay = (_lastLimited + Spacing) - DateTime.UtcNow;
            if (limited && delay > TimeSpan.Zero) await Task.Delay(delay, cancel);

            // The key is masked in the logged body, so the exchange log does not hold the secret.
            log.Add($"Запрос POST {address} ({method})", "data=" + json.Replace(key, "***"));
            using var request = new HttpRequestMessage(HttpMethod.Post, address)
            {
                Content = new FormUrlEncodedContent([new KeyValuePair<string, string>("data", json)]),
            };
            // Sets the form content type with an explicit UTF-8 charset for the Cyrillic text
            // inside the JSON.
            request.Content.Headers.ContentType = new("application/x-www-form-urlencoded") { CharSet = "UTF-8" };
            try
            {
                var respond = await _api.SendAsync(request, Name, cancel);
                log.Add("Ответ", respond);
                return Data(respond, server.Host);
            }
            finally
            {
                // Updated in finally, so a failed or cancelled limited call still counts toward
                // the spacing.
                if (limited)
                    _lastLimited = DateTime.UtcNow;
            }
        }
        finally
        {
            _turn.Release();
        }
    }

    /// <summary>Под лимит запросов не попадают создание документов, история заказов и корзина.</summary>
    internal static bool Limited(string method) =>
        !method.StartsWith("createDoc", StringComparison.Ordinal)
        && method != "getOrdersItems"
        && method != "getOrdersStatusList"
        && !method.Contains("Basket", StringComparison.Ordinal);

    /// <summary>
    /// Разбор ответа: при code, отличном от 0, текст ошибки — в message.
    /// </summary>
    internal static JsonElement Data(string answer, string host)
    {
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(answer);
            // Cloned because the JsonDocument is disposed when the using block ends.
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            throw new ServiceException($"Автотрейд: сервер {host} ответил не так, как ждали (это не JSON). Адрес API — {DefaultAddress}. "
                + "Подробности — в журнале обмена.");
        }

        var code = root.Str("code")?.Trim();
        // A missing code is treated as success, like "0".
        if (code is null or "0")
            return root;

        var text = root.Str("message")?.Trim().TrimEnd('.');
        var message = text is { Length: > 0 } ? text : "ошибка";
        // An error code starting with "55" is still returned as data when order numbers came back,
        // so ParseCheckout can report the created orders along with the message.
        if (code.StartsWith("55", StringComparison.Ordinal) && (root.Property("order_numbers") ?? root.Property("packed_order_numbers")) is not null)
            return root;

        // Codes 1000–1004 get the key hint. Codes 6000, 6003 and 9 become NothingFound. Any other
        // code becomes a generic error that carries the server message.
        throw code switch
        {
            "1000" or "1001" or "1002" or "1003" or "1004" => new ServiceException(
                $"Автотрейд: {message} (код {code}). Проверьте API-ключ — его даёт менеджер Автотрейда (доступ к API можно "
                + $"запросить и на {DefaultAddress}, вкладка «Получить доступ к API»)."),
            "6000" or "6003" or "9" => new NothingFound("Автотрейд: " + message),
            _ => new ServiceException($"Автотрейд: {message} (код {code})."),
        };
    }

    /// <summary>
    /// Позиции без type и не уценённые (discounted != 1), с предложениями выбранного склада;
    /// группируются по артикулу и бренду.
    /// </summary>
    internal static List<SupplierPart> ParseSearch(JsonElement data, int storage, bool packed)
    {
        var items = Values(data.Property("items") ?? default);
        return items
            .Where(i => i.Str("type")?.Trim() is null or "" && i.Str("discounted") != "1")
            .Select(i => (Article: i.Str("article")?.Trim(), Brand: i.Str("brand_name", "brand")?.Trim(), Caption: i.Str("name")?.Trim(), Offers: ParseOffers(i, storage, packed)))
            .Where(i => !string.IsNullOrEmpty(i.Article) && i.Offers.Count > 0)
            .GroupBy(i => (SearchNormalizer.Key(i.Article), SearchNormalizer.Key(i.Brand)))
            .Select(g => new SupplierPart(g.First().Article!, g.First().Brand, g.First().Caption!, g.SelectMany(i => i.Offers).ToList()))
            .ToList();
    }

    private static List<SupplierOffer> ParseOffers(JsonElement item, int storage, bool packed)
    {
        // An item without a positive price yields no offers at all.
        if (SupplierParsing.Kopecks(item.Str("price")) is not { } price || price <= 0)
            return [];

        List<SupplierOffer> offers = [];
        var stocks = item.Property("stocks") ?? default;
        // Only stock entries whose id matches the selected storage produce offers.
        foreach (var stock in Values(stocks).Where(s => s.Str("id") == storage.ToString()))
        {
            var name = stock.Str("name")?.Trim() ?? $"склад {storage}";
            if (SupplierParsing.Quantity(stock.Str("quantity_unpacked")) is { } unpacked && unpacked > 0)
                offers.Add(new SupplierOffer($"{storage}:u", price, unpacked, 0, null, Qty.FromUnits(1), name, false));

            if (packed && SupplierParsing.Quantity(stock.Str("quantity_packed")) is { } box && box > 0)
            {
                // Collects the distinct positive box sizes. Exactly one size becomes the order
                // multiplicity, and zero or several sizes fall back to one unit.
                var boxes = SupplierJson.Rows(stock.Property("quantity_packed_detail") ?? default)
                    .Select(d => SupplierParsing.Quantity(d.Str("quantity_in_box")))
                    .OfType<long>()
                    .Where(q => q > 0)
                    .Distinct()
                    .ToList();
                var multiplicity = boxes is [var only] ? only : Qty.FromUnits(1);
                offers.Add(new SupplierOffer($"{storage}:p", price, box, 3, null, multiplicity,
                    name + ", упаковками" + (boxes is [var size] ? " по " + VelvoRix.Services.Stock.Qty.Format(size) : "") + " — через 2–3 дня", false));
            }
        }

        return offers;
    }

    /// <summary>
    /// Номера заказа (обычные и упаковками), коды получения в магазине, баланс и сообщение сервера.
    /// </summary>
    internal static SupplierCheckoutResult ParseCheckout(JsonElement data)
    {
        // Numbers from the regular and packed lists are trimmed, emptied ones dropped, and
        // duplicates removed.
        var numbers = OrderNumbers(data.Property("order_numbers")).Concat(OrderNumbers(data.Property("packed_order_numbers")))
            .Select(n => n.Trim()).Where(n => n.Length > 0).Distinct().ToList();
        if (numbers.Count == 0)
            throw new ServiceException("Автотрейд не прислал номер заказа"
                + (data.Str("message") is { Length: > 0 } refusal && refusal != "Ok" ? ": " + refusal : "")
                + ". Проверьте заказ в кабинете Автотрейда; подробности — в журнале обмена.");

        List<string> notes = [];
        // Reads codes from either of two keys, trying the first spelling then the second. Values
        // already listed as order numbers are excluded.
        var codes = OrderNumbers(data.Property("order_сodes") ?? data.Property("order_codes"))
            .Where(c => c.Length > 0 && !numbers.Contains(c)).Distinct().ToList();
        if (codes.Count > 0) notes.Add("Код для получения в магазине: " + string.Join(", ", codes));
        if (SupplierParsing.Kopecks(data.Str("balance")) is { } balance) notes.Add("Баланс после заказа: " + Money.FormatRub(balance));
        // A non-zero code reaching this point, such as an accepted "55" reply, has its message
        // added as a note.
        if (data.Str("code") is { } code && code != "0" && data.Str("message") is { Length: > 0 } message) notes.Add(message);

        // Notes are joined with ". ", and the result has null instead of an empty note.
        return new SupplierCheckoutResult(numbers, notes.Count == 0 ? null : string.Join(". ", notes));
    }

    /// <summary>
    /// История: позиции группируются в заказы по номеру, статусы — как приходят.
    /// Цена позиции — «price», иначе «sum» / количество.
    /// </summary>
    internal static List<SupplierOrder> ParseOrders(IEnumerable<JsonElement> positions) =>
        positions
            .Select(p => (Order: p.Property("order") ?? default, Row: p))
            .Select(p => (Code: (p.Order.Str("number") ?? p.Order.Str("id"))?.Trim(), Date: SupplierParsing.Date(p.Order.Str("date")), Element: p.Row))
            .Where(p => !string.IsNullOrEmpty(p.Code))
            .GroupBy(p => p.Code!)
            .Select(g => (Group: g, Lines: g.Select(p => ParsePosition(p.Element)).OfType<SupplierOrderLine>().ToList()))
            .Select(c =>
            {
                // Distinct non-null line statuses are joined with commas. An order with no
                // statuses gets null.
                var statuses = c.Lines.Select(l => l.Status).Distinct().OfType<string>().ToList();
                return new SupplierOrder(c.Group.Key, c.Group.First().Date, statuses.Count == 0 ? null : string.Join(", ", statuses), c.Lines, null);
            })
            .ToList();

    private static SupplierOrderLine? ParsePosition(JsonElement position)
    {
        var article = position.Str("article")?.Trim();
        if (string.IsNullOrEmpty(article)) return null;
        // The quantity is in scaled units, and positions with zero or no quantity are skipped.
        var count = SupplierParsing.Quantity(position.Str("quantity")) ?? 0;
        if (count <= 0)
            return null;
        // Without a price, the sum is spread over the quantity. For example, sum 50000 and count
        // 2000 give 50000 × 1000 / 2000 = 25000. With neither value the price is 0.
        var price = SupplierParsing.Kopecks(position.Str("price"))
            ?? (SupplierParsing.Kopecks(position.Str("sum")) is { } sum
                ? (long)Math.Round(sum * 1000m / count)
                : 0);

        // The status may be an object with a name or a plain string. The object form is tried
        // first.
        var status = (position.Property("status") ?? default).Str("name")?.Trim() ?? position.Str("status")?.Trim();
        var (producer, value) = StatusOf(status);
        return new SupplierOrderLine(article, position.Str("brand")?.Trim(), position.Str("name")?.Trim() ?? article, count, price, status, producer, value);
    }

    /// <summary>
    /// Признаки статуса: (отказ поставщика, выполнено). Пустой статус и «не определен» — неизвестны.
    /// </summary>
    internal static (bool? Producer, bool Value) StatusOf(string? status)
    {
        bool Is(string name) => string.Equals(status!.Trim(), name, StringComparison.CurrentCultureIgnoreCase);
        if (string.IsNullOrWhiteSpace(status) || status.Contains("не определен", StringComparison.CurrentCultureIgnoreCase))
            return (null, false);
        // Refusal statuses give (true, false) and completion statuses give (false, true). Any
        // other known status gives (false, false). Matching ignores case.
        return Is("Нет в наличии") || Is("Товар возвращен") || status.StartsWith("Отменено", StringComparison.CurrentCultureIgnoreCase)
            ? ((bool?)true, false)
            : Is("Доставлен клиенту") || Is("Товар выдан") || Is("Отгружено")
                ? ((bool?)false, true)
                : ((bool?)false, false);
    }

    /// <summary>
    /// An object's property values or an array's elements each become one group of rows. Any other
    /// kind gives no groups.
    /// </summary>
    private static List<List<JsonElement>> Groups(JsonElement items) => items.ValueKind switch
    {
        JsonValueKind.Object => items.EnumerateObject().Select(p => SupplierJson.Rows(p.Value)).ToList(),
        JsonValueKind.Array => items.EnumerateArray().Select(e => SupplierJson.Rows(e)).ToList(),
        _ => [],
    };

    /// <summary>
    /// Accepts object maps or arrays and keeps only object-valued entries. Any other kind gives an
    /// empty list.
    /// </summary>
    private static List<JsonElement> Values(JsonElement data) => data.ValueKind switch
    {
        JsonValueKind.Object => data.EnumerateObject().Select(p => p.Value).Where(v => v.ValueKind == JsonValueKind.Object).ToList(),
        JsonValueKind.Array => data.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).ToList(),
        _ => [],
    };

    /// <summary>
    /// Numbers keep their raw JSON text. Null, booleans, objects and arrays become an empty string.
    /// </summary>
    private static string Text(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.Number => value.GetRawText(),
        _ => "",
    };

    /// <summary>
    /// Object values that are themselves objects are walked recursively. An array is read one level
    /// deep, and a single scalar yields one entry. Empty strings are left for callers to filter.
    /// </summary>
    internal static IEnumerable<string> OrderNumbers(JsonElement? numbers) => numbers switch
    {
        null => Array.Empty<string>(),
        { ValueKind: JsonValueKind.Object } value => value.EnumerateObject().SelectMany(p => p.Value.ValueKind != JsonValueKind.Object ? new[] { Text(p.Value) } : OrderNumbers(p.Value)),
        { ValueKind: JsonValueKind.Array } value => value.EnumerateArray().Select(Text),
        { } value => new[] { Text(value) },
    };

    #endregion
}
