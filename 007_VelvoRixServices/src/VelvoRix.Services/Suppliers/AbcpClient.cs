using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;

namespace VelvoRix.Services.Suppliers;

/// <summary>
/// Клиент API сайтов поставщиков на платформе ABCP: поиск, оформление заказа, отмена позиции
/// и список заказов. Запросы идут на <c>https://&lt;адрес&gt;.public.api.abcp.ru/&lt;метод&gt;</c>.
/// Логин и пароль — от сайта поставщика; пароль передаётся как MD5 (см. <see cref="PasswordHash"/>).
/// </summary>
public sealed class AbcpClient(SupplierHttp http, AbcpSite site) : ISupplierOrdersClient,
    ISupplierOrderingClient, ISupplierOrderTracking, ISupplierOrderCancel
{
    public const string AutorusAddress = "autorus.public.api.abcp.ru";
    private const int PageSize = 100;
    /// <summary>Сколько страниц подряд просматриваем: самое новое в начале, и глубже уже не нужно.</summary>
    private const int MaxPages = 10;
    /// <summary>Сколько торговых марок номера проверяем поиском.</summary>
    private const int MaxBrands = 5;
    /// <summary>«Как настроено на сайте поставщика»: такое значение в заказ не передаётся.</summary>
    private const string AsOnSite = "-";
    /// <summary>Префикс кода точки самовывоза (из <c>basket/shipmentOffices</c>) в общем списке
    /// адресов; при оформлении такой код уходит полем <c>shipmentOffice</c> (см. <see cref="CheckoutAsync"/>).</summary>
    private const string OfficePrefix = "office:";

    private readonly SupplierHttp http = http;
    private readonly AbcpSite site = site;

    private string Name => site.Name;

    public SupplierApiKind Kind => site.Kind;
    public SupplierOrderingNeeds Needs { get; } = new(Address: true, Payment: true, Requisite: false, Contact: false);
    public bool AsksToCancel => true;

    /// <summary>Пароль в том виде, в каком его требует сайт: MD5 от пароля (см. документацию).</summary>
    public static string PasswordHash(string password) =>
        Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(password)));

    public async Task<string> TestAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
    {
        // user/info подтверждает вход; первая страница заказов проверяет доступ к ним.
        var user = await GetAsync(settings, "user/info", [], log, cancel);
        var who = SupplierJson.Str(user, "organizationName", "name", "fullName", "login", "email");
        // DateTime.MinValue with one page gives only the first 100 orders, with no date cut.
        var orders = await LoadAsync(settings, DateTime.MinValue, 1, log, cancel);
        // orders[0] is the newest order, or an undated one, because LoadAsync sorts that way.
        return $"Подключение есть{(who is { Length: > 0 } ? ": " + who : "")}. " +
               $"Заказов на первой странице: {orders.Count}" +
               (orders.Count > 0 ? $", последний — № {orders[0].Number}" + (orders[0].Date is { } d ? $" от {d:dd.MM.yyyy}" : "") : "") + ".";
    }

    public Task<List<SupplierOrder>> OrdersAsync(SupplierApiSettings settings, DateTime since, SupplierApiLog log, CancellationToken cancel) =>
        LoadAsync(settings, since, MaxPages, log, cancel);

    public async Task<List<SupplierOrder>> OrdersByNumbersAsync(
        SupplierApiSettings settings, IReadOnlyCollection<string> numbers, SupplierApiLog log, CancellationToken cancel)
    {
        // Blank numbers are skipped, and the rest are trimmed and deduplicated. 45 distinct
        // numbers take three requests (20, 20, 5); an empty input takes none.
        var result = new List<SupplierOrder>();
        // По двадцать номеров в запросе.
        foreach (var chunk in numbers.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).Distinct().Chunk(20))
        {
            var orders = await GetAsync(settings, "orders/list", chunk.Select(n => ("orders[]", n)).ToList(), log, cancel);
            result.AddRange(Items(orders).Select(ParseOrder).Where(o => o.Number.Length > 0));
        }
        return result;
    }

    /// <summary>
    /// Заказы с позициями. <c>orders/</c> может отдать заказ без строк — тогда слежение их
    /// не увидит; поэтому недостающие позиции берём через <c>orders/list</c> по номерам.
    /// </summary>
    private async Task<List<SupplierOrder>> LoadAsync(
        SupplierApiSettings settings, DateTime since, int pages, SupplierApiLog log, CancellationToken cancel)
    {
        var raw = new List<JsonElement>();
        // At most MaxPages × PageSize = 10 × 100 = 1000 orders, with skip 0, 100 … 900.
        for (var page = 0; page < pages; page++)
        {
            var chunk = Items(await GetAsync(settings, "orders/", [
                ("format", "p"),
                ("skip", (page * PageSize).ToString()),
                ("limit", PageSize.ToString()),
            ], log, cancel));
            // The page is kept before the stop checks, so a partial or old page is still parsed
            // and trimmed by the date filter below.
            raw.AddRange(chunk);
            // Страница не полная — заказов дальше нет.
            if (chunk.Count < PageSize)
                break;
            // Вся страница старше since — дальше идут только ещё более старые.
            if (chunk.All(o => SupplierParsing.Date(SupplierJson.Str(o, DateNames)) is { } d && d < since))
                break;
        }
        // Orders with no number are dropped. Orders with no readable date are kept whatever since
        // is. Dated orders older than since are dropped even though they were fetched.
        var orders = raw.Select(ParseOrder).Where(o => o.Number.Length > 0).Where(o => o.Date is not { } d || d >= since).ToList();
        var lst = orders.Where(o => o.Lines.Count == 0).Select(o => o.Number).ToList();
        if (lst.Count > 0)
        {
            var detailed = (await OrdersByNumbersAsync(settings, lst, log, cancel))
                .Where(o => o.Lines.Count > 0)
                .GroupBy(o => o.Number).ToDictionary(g => g.Key, g => g.First());
            // Only orders that came without lines are patched, using the first detailed copy of
            // that number that has lines. The status from orders/ wins, and the detailed status
            // fills in only when it is missing.
            orders = orders.Select(o =>
                o.Lines.Count == 0 && detailed.TryGetValue(o.Number, out var d)
                    ? o with { Lines = d.Lines, Status = o.Status ?? d.Status }
                    : o).ToList();
        }
        // Orders without a date sort to the top, ahead of the newest dated one, because a missing
        // date counts as DateTime.MaxValue.
        return orders.OrderByDescending(o => o.Date ?? DateTime.MaxValue).ToList();
    }

    public async Task<SupplierCheckoutLists> ListsAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
    {
        // Самовывоз из офиса — не способ доставки, а отдельное место: точки офисов идут в список адресов.
        var deliveries = Choices(await GetAsync(settings, "basket/shipmentMethods", [], log, cancel));
        var addresses = Choices(await GetAsync(settings, "basket/shipmentAddresses", [], log, cancel));
        // Office codes get OfficePrefix so CheckoutAsync can tell them from delivery addresses in
        // the shared list. "0" is pickup without an office, added only when there are no offices.
        var offices = Choices(await GetAsync(settings, "basket/shipmentOffices", [], log, cancel))
            .Select(o => new SupplierChoice(OfficePrefix + o.Id, "Самовывоз: " + o.Name)).ToList();
        var payments = Choices(await GetAsync(settings, "basket/paymentMethods", [], log, cancel));
        // AsOnSite keeps each list non-empty, and CheckoutAsync leaves it out of the order.
        if (deliveries.Count == 0)
            deliveries.Add(new SupplierChoice(AsOnSite, "Как настроено на сайте поставщика"));
        if (payments.Count == 0)
            payments.Add(new SupplierChoice(AsOnSite, "Как настроено на сайте поставщика"));
        // Офисов нет — остаётся самовывоз без точки.
        addresses.AddRange(offices.Count > 0 ? offices : [new SupplierChoice("0", "Самовывоз")]);
        // Сроков доставки в списках нет: дата отгрузки запрашивается при оформлении.
        return new SupplierCheckoutLists(deliveries, addresses, payments, []);
    }

    public async Task<List<SupplierPart>> SearchAsync(
        SupplierApiSettings settings, SupplierOrderOptions options, string article, string? brand, SupplierApiLog log, CancellationToken cancel)
    {
        // Торговые марки номера берём поиском search/brands по полному номеру и ищем
        // предложения search/articles только по ним, не больше MaxBrands.
        // Номер сверяем по сравнительной записи (без регистра, пробелов и тире).
        var number = article.Trim();
        // Brands whose number normalizes differently from the requested one are dropped, and
        // repeated brands keep their first spelling.
        var brands = Items(await GetAsync(settings, "search/brands", [
            ("number", number), ("useOnlineStocks", "1"),
        ], log, cancel), "brand")
            .Where(b => SearchNormalizer.Key(SupplierJson.Str(b, "numberFix", "number")) == SearchNormalizer.Key(number))
            .Select(b => SupplierJson.Str(b, "brand")?.Trim())
            .Where(b => b is { Length: > 0 }).Cast<string>().DistinctBy(SearchNormalizer.Key).ToList();
        // When a brand is given but no found brand matches it, the given brand is searched anyway.
        // Without a brand, all found brands are tried.
        var list = string.IsNullOrWhiteSpace(brand) ? brands : brands.Where(b => SearchNormalizer.Key(b) == SearchNormalizer.Key(brand)).DefaultIfEmpty(brand.Trim()).ToList();

        var parts = new List<SupplierPart>();
        // Each brand costs one request, so a search makes at most 1 + MaxBrands = 6 calls.
        foreach (var b in list.Take(MaxBrands))
        {
            var answer = await GetAsync(settings, "search/articles", [
                ("number", number), ("brand", b), ("withOutAnalogs", "1"), ("useOnlineStocks", "1"),
            ], log, cancel);
            // ParseSearch merges rows whose number and brand differ only in case, spaces or
            // dashes, keeping the first row's spelling. It also drops parts left without a priced
            // offer.
            parts.AddRange(ParseSearch(answer, number));
        }
        return parts;
    }

    public async Task<SupplierCheckoutResult> CheckoutAsync(
        SupplierApiSettings settings, SupplierOrderOptions options, SupplierPaymentMethod payment,
        IReadOnlyList<SupplierCheckoutLine> lines, SupplierApiLog log, CancellationToken cancel)
    {
        // Quantities are counted in Qty.Scale units, so a remainder means a fractional count. The
        // whole order is refused before any request is sent.
        var fractional = lines.FirstOrDefault(l => l.Quantity % Qty.Scale != 0);
        if (fractional is not null)
            throw new ServiceException($"{Name} принимает только целое количество: {fractional.Article} — {Qty.Format(fractional.Quantity)}.");

        // Каждая позиция — своими полями с индексом: у разных предложений номер и марка
        // бывают одинаковыми, различают их supplierCode и itemKey.
        var form = new List<(string, string)>();
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var (fix, item) = Offer(line.StockId);
            form.AddRange([
                ($"positions[{i}][number]", line.Article),
                ($"positions[{i}][brand]", line.Brand ?? ""),
                ($"positions[{i}][supplierCode]", fix),
                ($"positions[{i}][itemKey]", item),
                // Целым числом штук.
                ($"positions[{i}][quantity]", (line.Quantity / Qty.Scale).ToString(CultureInfo.InvariantCulture)),
            ]);
        }
        var paymentMethod = options.PaymentId(payment);
        if (paymentMethod is not null && paymentMethod != AsOnSite)
            form.Add(("paymentMethod", paymentMethod));
        // A null value or AsOnSite is left out, so the site applies its own setting; payment above
        // follows the same rule. Below, the address "office:12" is sent as shipmentAddress 0 with
        // shipmentOffice 12, and no address at all as shipmentAddress 0.
        var delivery = options.DeliveryId;
        if (delivery is not null && delivery != AsOnSite)
            form.Add(("shipmentMethod", delivery));
        // Самовывоз из офиса — это код офиса, а не адреса: он приходит из basket/shipmentOffices
        // с префиксом (см. OfficePrefix) и уходит отдельным полем; код обычного адреса —
        // это адрес доставки.
        if (options.AddressId is { } addr && addr.StartsWith(OfficePrefix, StringComparison.Ordinal))
            form.AddRange([("shipmentAddress", "0"), ("shipmentOffice", addr[OfficePrefix.Length..])]);
        else
            form.Add(("shipmentAddress", options.AddressId ?? "0"));
        // Дата отгрузки — первая из предложенных сайтом, если он их даёт.
        if (await ShipmentDateAsync(settings, options, log, cancel) is { } date)
            form.Add(("shipmentDate", date));
        // Заказ может быть принят и частично.
        form.Add(("wholeOrderOnly", "0"));

        // Ошибку в ответе разбирает ParseCheckout: какие позиции не заказаны и почему.
        var answer = await PostAsync(settings, "orders/instant", form, log, cancel, errorsInAnswer: true);
        // The post is made with errorsInAnswer set, so an errorCode does not throw in Answer.
        // ParseCheckout throws only when no order number came back, and otherwise attaches the
        // site's error text to every declined line.
        return ParseCheckout(answer, lines, Name);
    }

    /// <summary>
    /// Дата отгрузки из <c>basket/shipmentDates</c>: берём первую; не получили — заказ
    /// уходит без неё.
    /// </summary>
    private async Task<string?> ShipmentDateAsync(
        SupplierApiSettings settings, SupplierOrderOptions options, SupplierApiLog log, CancellationToken cancel)
    {
        List<(string, string)> q = [];
        // The address goes into the query only for a real delivery address; an office code or "0"
        // asks for dates without it.
        if (options.AddressId is { } a && !a.StartsWith(OfficePrefix, StringComparison.Ordinal) && a != "0")
            q.Add(("shipmentAddress", a));
        // Only ServiceException is caught; cancellation and other failures still abort the
        // checkout.
        try
        {
            return Nodes(await GetAsync(settings, "basket/shipmentDates", q, log, cancel))
                .Select(d => SupplierJson.Str(d, "date")?.Trim()).FirstOrDefault(d => d is { Length: > 0 });
        }
        catch (ServiceException e)
        {
            // Даты — уточнение: нет — пусть поставщик решит сам.
            log.Add("Даты отгрузки не получены", e.Message);
            return null;
        }
    }

    public async Task<string> CancelPositionAsync(
        SupplierApiSettings settings, SupplierOrderOptions options, string orderNumber, string article, string? brand,
        SupplierApiLog log, CancellationToken cancel)
    {
        // Метод отмены принимает код позиции внутри заказа (positionId), поэтому сначала
        // находим позицию в заказе.
        var found = Items(await GetAsync(settings, "orders/list", [("orders[]", orderNumber.Trim())], log, cancel))
            .FirstOrDefault(o => SupplierJson.Str(o, "number")?.Trim() == orderNumber.Trim());
        // Only the first position matching the article, and the brand when given, is taken, so
        // with a repeated article the first one is cancelled.
        var position = (found is { ValueKind: JsonValueKind.Object } order ? Positions(order) : []).FirstOrDefault(p =>
            SearchNormalizer.Key(SupplierJson.Str(p, "numberFix", "number")) == SearchNormalizer.Key(article) &&
            (string.IsNullOrWhiteSpace(brand) || SearchNormalizer.Key(SupplierJson.Str(p, "brand")) == SearchNormalizer.Key(brand)));
        if (position is not { ValueKind: JsonValueKind.Object })
            throw new ServiceException($"{Name}: в заказе № {orderNumber} нет позиции {article} {brand}".TrimEnd() + ".");
        // An already cancelled position returns a message without sending a cancel request.
        if (SupplierParsing.LooksCancelled(SupplierJson.Str(position, "status")))
            return $"{Name}: позиция {article} {brand}".TrimEnd() + " в заказе № " + orderNumber + " уже отменена.";
        // positionId is preferred; id is used only when positionId is absent.
        var id = SupplierJson.Str(position, "positionId", "id")?.Trim()
            ?? throw new ServiceException($"{Name} не прислал номер позиции {article} в заказе № {orderNumber} — отмените её на сайте поставщика.");
        var answer = await PostAsync(settings, "orders/cancelPosition", [("positionId", id)], log, cancel);
        return $"{Name}: отправлен запрос на отмену позиции {article} {brand}".TrimEnd() +
               $" в заказе № {orderNumber}" +
               (SupplierJson.Str(answer, "message")?.Trim() is { Length: > 0 } msg ? $" ({msg})" : "") +
               ". Поставщик подтвердит отмену — её покажет статус позиции.";
    }

    private static readonly string[] DateNames = ["date", "dateCreated", "created", "createDate"];

    private Uri Server(SupplierApiSettings settings)
    {
        // A DefaultAddress on the site makes the address setting optional.
        if (string.IsNullOrWhiteSpace(settings.Address) && site.DefaultAddress is null)
            throw new ServiceException($"{Name}: укажите адрес API (вида …public.api.abcp.ru) — его даёт менеджер поставщика.");
        return SupplierParsing.Server(settings.Address, site.DefaultAddress ?? "имя-сайта.public.api.abcp.ru", "https");
    }

    private List<(string, string)> Credentials(SupplierApiSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.Login) || string.IsNullOrWhiteSpace(settings.Secret1))
            throw new ServiceException($"{Name}: укажите логин и пароль от сайта поставщика.");
        // The login is trimmed, and the password is hashed as entered, with no trim, on every
        // request. The hash is MD5 of the UTF-8 bytes as 32 lowercase hex characters.
        return [("userlogin", settings.Login.Trim()), ("userpsw", PasswordHash(settings.Secret1))];
    }

    private static string Query(IEnumerable<(string Name, string Value)> pairs) =>
        string.Join("&", pairs.Select(p => Uri.EscapeDataString(p.Name) + "=" + Uri.EscapeDataString(p.Value)));

    private async Task<JsonElement> GetAsync(
        SupplierApiSettings settings, string method, IReadOnlyList<(string, string)> query, SupplierApiLog log, CancellationToken cancel)
    {
        var server = Server(settings);
        // Credentials come first and sit in the query string itself, which is why the logged
        // address passes through log.Mask.
        var address = new Uri(server, method + "?" + Query(Credentials(settings).Concat(query)));
        log.Add("Запрос GET " + log.Mask(address.ToString()), null);
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        return Answer(await http.SendAsync(request, Name, cancel), server, log);
    }

    private async Task<JsonElement> PostAsync(
        SupplierApiSettings settings, string method, IReadOnlyList<(string, string)> form, SupplierApiLog log, CancellationToken cancel,
        bool errorsInAnswer = false)
    {
        var server = Server(settings);
        var body = Query(Credentials(settings).Concat(form));
        // For POST the credentials travel in the body, so the body is masked and the URL is logged
        // as is.
        log.Add($"Запрос POST {new Uri(server, method)}", log.Mask(body));
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(server, method))
        {
            Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded"),
        };
        var answer = await http.SendAsync(request, Name, cancel);
        return Answer(answer, server, log, errorsInAnswer);
    }

    private JsonElement Answer(string body, Uri server, SupplierApiLog log, bool errorsInAnswer = false)
    {
        log.Add("Ответ", body);
        JsonElement root;
        // Clone keeps the root usable after the document is disposed at the end of the using.
        try { using var doc = JsonDocument.Parse(body); root = doc.RootElement.Clone(); }
        catch (JsonException)
        {
            throw new ServiceException($"{Name}: сервер {server.Host} ответил не так, как ждали (это не JSON). " +
                                       "Проверьте адрес API. Подробности — в журнале обмена.");
        }
        // Ошибка приходит полем errorCode в корне ответа. Для оформления заказа её
        // разбирает ParseCheckout — ему известны отправленные позиции.
        if (!errorsInAnswer && root.ValueKind == JsonValueKind.Object &&
            SupplierJson.Str(root, "errorCode") is { } code && code != "0")
            throw new ServiceException($"{Name}: {SupplierJson.Str(root, "errorMessage") ?? "ошибка"} (код {code}).{Hint(code)}");
        // Without an object root the errorCode check is skipped, and "0" counts as no error.
        return root;
    }

    private static string Hint(string code) => code switch
    {
        "102" => "\nЛогин — тот же, что для входа на сайт поставщика (почта, телефон или код клиента), " +
                 "пароль — от сайта. Если они верные, попросите менеджера поставщика включить доступ к API для вашей учётной записи: " +
                 "без него сайт отвечает этой же ошибкой.",
        "103" => "\nПопросите менеджера поставщика разрешить IP-адрес, с которого работает программа, и операции API.",
        "104" => "\nАдрес API не относится к сайту поставщика — уточните его у менеджера.",
        _ => "",
    };

    /// <summary>Код предложения: код поставщика и ключ предложения (<c>itemKey</c>) через «|».</summary>
    internal static string StockId(string? supplierCode, string? itemKey) =>
        (supplierCode?.Trim() ?? "") + "|" + (itemKey?.Trim() ?? "");

    private static (string Fix, string Item) Offer(string stockId)
    {
        var i = stockId.IndexOf('|');
        // The split is at the first '|': "A1|k|2" gives supplierCode "A1" and itemKey "k|2". An id
        // without '|' is sent whole as supplierCode with an empty itemKey.
        return i < 0 ? (stockId, "") : (stockId[..i], stockId[(i + 1)..]);
    }

    /// <summary>
    /// Ответ <c>search/articles</c>: строки с искомым номером, сгруппированные по номеру
    /// и марке; каждая строка — отдельное предложение со своим кодом, ценой и сроком.
    /// </summary>
    internal static List<SupplierPart> ParseSearch(JsonElement root, string article) =>
        Items(root, "brand")
            .Where(r => SearchNormalizer.Key(SupplierJson.Str(r, "numberFix", "number")) == SearchNormalizer.Key(article))
            .GroupBy(r => (Number: SupplierJson.Str(r, "number")?.Trim() ?? article, Brand: SupplierJson.Str(r, "brand")?.Trim()),
                     new PartComparer())
            .Select(g => new SupplierPart(g.Key.Number, g.Key.Brand,
                g.Select(r => SupplierJson.Str(r, "description")?.Trim()).FirstOrDefault(d => d is { Length: > 0 }),
                g.Select(ParseOffer).OfType<SupplierOffer>().ToList()))
            .Where(p => p.Offers.Count > 0)
            .ToList();

    /// <summary>Строка ответа без цены или с нулевой ценой — не предложение.</summary>
    private static SupplierOffer? ParseOffer(JsonElement row)
    {
        if (SupplierParsing.Kopecks(SupplierJson.Str(row, "price")) is not { } price || price <= 0) return null;
        // Срок приходит в часах: берём наибольший, если он есть, и переводим в дни с
        // округлением вверх; отрицательный срок считаем неизвестным.
        var days = SupplierParsing.Number(SupplierJson.Str(row, "deliveryPeriodMax")) is decimal max and > 0
            ? (decimal?)max
            : SupplierParsing.Number(SupplierJson.Str(row, "deliveryPeriod"));
        // The lead time prefers deliveryPeriodMax when it is above zero, otherwise deliveryPeriod.
        // 30 hours give Ceiling(1.25) = 2 days, 0 hours give 0, and a missing value gives null.
        // Stock at zero or absent becomes null, and a packing of 1 or less becomes one piece
        // (Qty.Scale). With no description but noReturn set, the trim leaves "без возврата"; with
        // neither, the note is null.
        return new SupplierOffer(
            StockId(SupplierJson.Str(row, "supplierCode"), SupplierJson.Str(row, "itemKey")),
            price,
            SupplierParsing.Number(SupplierJson.Str(row, "availability")) is decimal units and > 0 ? Qty.FromUnits(units) : null,
            days is >= 0 ? (int)Math.Ceiling(days.Value / 24) : null,
            null,
            SupplierParsing.Number(SupplierJson.Str(row, "packing")) is decimal p and > 1 ? Qty.FromUnits(p) : Qty.Scale,
            // Пометка предложения: описание поставщика или его код и отметка «без возврата».
            ((SupplierJson.Str(row, "supplierDescription", "distributorCode")?.Trim() is { Length: > 0 } d ? d : null) +
                (Flag(SupplierJson.Str(row, "noReturn")) ? " · без возврата" : "")).Trim([' ', '·']) is { Length: > 0 } batch
                    ? batch
                    : null,
            Flag(SupplierJson.Str(row, "isUsed")));
    }

    /// <summary>
    /// Only "1", "true" and "True" count as set; "TRUE", "yes" or a missing field give false.
    /// </summary>
    private static bool Flag(string? value) => value?.Trim() is "1" or "true" or "True";

    /// <summary>
    /// Разбор ответа <c>orders/instant</c>: номера созданных заказов и принятые позиции.
    /// Нет ни одного заказа — заказ не принят; отправленные позиции, которых нет среди
    /// принятых, возвращаются как не заказанные с текстом ошибки сайта.
    /// </summary>
    internal static SupplierCheckoutResult ParseCheckout(JsonElement answer, IReadOnlyList<SupplierCheckoutLine> sent, string name)
    {
        // Nodes is used here, so both a single order object (with id or date) and a keyed map of
        // orders are read.
        var orders = SupplierJson.Property(answer, "orders") is { } ordersNode ? Nodes(ordersNode) : [];
        // Номер заказа может прийти и числом, и строкой — читаем как строку.
        var created = orders.Select(o => SupplierJson.Str(o, "number")?.Trim())
            .Where(n => n is { Length: > 0 }).Cast<string>().Distinct().ToList();
        // Accepted positions are collected from every created order; a missing number becomes an
        // empty string.
        var taken = orders.SelectMany(Positions).Select(p => new SupplierCheckoutItem(
            SupplierJson.Str(p, "number")?.Trim() ?? "", SupplierJson.Str(p, "brand")?.Trim(), null,
            SupplierParsing.Quantity(SupplierJson.Str(p, "quantity")), SupplierParsing.Kopecks(SupplierJson.Str(p, "price")),
            SupplierJson.Str(p, "status")?.Trim())).ToList();
        var error = SupplierJson.Str(answer, "errorMessage")?.Trim();
        if (created.Count == 0)
            throw new ServiceException($"{name} не принял заказ" + (error is { Length: > 0 } ? ": " + error : "") + ". Подробности — в журнале обмена.");
        // Every sent line that no accepted position matches is declined. All of them share the one
        // site-level error message, or "не заказано" when the site sent none.
        var declined = sent.Where(l => !taken.Any(t => t.Is(l)))
            .Select(l => new SupplierCheckoutItem(l.Article, l.Brand, l.StockId, l.Quantity, null, error is { Length: > 0 } ? error : "не заказано")).ToList();
        var message = declined.Count == 0 ? null
            : "Не заказано: " + string.Join("; ", declined.Select(d => (d.Article + " " + d.Brand).Trim() + " — " + d.Message));
        return new SupplierCheckoutResult(created, message, taken, declined, 0);
    }

    /// <summary>Список записей из корня ответа: массив, оболочка с подсписком или объект с записями по ключам.</summary>
    internal static List<JsonElement> Items(JsonElement root, string key = "number")
    {
        if (root.ValueKind == JsonValueKind.Array)
            return root.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).ToList();
        // Scalars and null give no records. Wrapper keys are tried in the order items, orders,
        // list, data, and the first holding an array or object wins even if it yields nothing.
        if (root.ValueKind != JsonValueKind.Object)
            return [];
        // Оболочка с подсписком под одним из известных ключей — берём подсписок.
        foreach (var nested in new[] { "items", "orders", "list", "data" })
            if (SupplierJson.Property(root, nested) is { ValueKind: JsonValueKind.Array or JsonValueKind.Object } sub)
                return Items(sub, key);
        // Иначе — объект с записями по ключам; списком он считается, только если у каждой записи есть поле key.
        var wrapper = root.EnumerateObject().Select(p => p.Value).Where(v => v.ValueKind == JsonValueKind.Object).ToList();
        // An empty object, or one where even a single record lacks the key field, yields an empty
        // list rather than a partial one.
        return wrapper.Count > 0 && wrapper.All(w => SupplierJson.Property(w, key).HasValue) ? wrapper : [];
    }

    /// <summary>Записи ответа: одиночный объект (с полем «id» или «date»), объект с записями по ключам или массив.</summary>
    private static List<JsonElement> Nodes(JsonElement root)
    {
        // An object with an id or date field is taken as one record, even if it also holds nested
        // records.
        if (root.ValueKind == JsonValueKind.Object &&
            (SupplierJson.Property(root, "id").HasValue || SupplierJson.Property(root, "date").HasValue))
            return [root];
        return root.ValueKind switch
        {
            JsonValueKind.Object => root.EnumerateObject().Select(p => p.Value).Where(v => v.ValueKind == JsonValueKind.Object).ToList(),
            JsonValueKind.Array => root.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).ToList(),
            _ => [],
        };
    }

    /// <summary>
    /// Справочник выбора: записи с <c>id</c> и <c>name</c>. Запись без <c>id</c> пропускается,
    /// запись без <c>name</c> подписывается своим <c>id</c>.
    /// </summary>
    private static List<SupplierChoice> Choices(JsonElement root) =>
        Nodes(root)
            .Select(n => (Id: SupplierJson.Str(n, "id")?.Trim(), Name: SupplierJson.Str(n, "name")?.Trim()))
            .Where(n => n.Id is { Length: > 0 })
            .Select(n => new SupplierChoice(n.Id!, n.Name is { Length: > 0 } ? n.Name : n.Id!))
            .ToList();

    /// <summary>
    /// Позиции заказа: массив или объект с позициями по ключам.
    /// </summary>
    private static List<JsonElement> Positions(JsonElement order)
    {
        // A missing positions field yields a default element of kind Undefined, which falls to the
        // empty case.
        var value = SupplierJson.Property(order, "positions") ?? default;
        return value.ValueKind switch
        {
            JsonValueKind.Array => value.EnumerateArray().Where(p => p.ValueKind == JsonValueKind.Object).ToList(),
            JsonValueKind.Object => value.EnumerateObject().Select(p => p.Value).Where(p => p.ValueKind == JsonValueKind.Object).ToList(),
            _ => [],
        };
    }

    internal static SupplierOrder ParseOrder(JsonElement order)
    {
        // Positions without a number or a positive quantity are dropped, so an order may still end
        // up with no lines.
        var lines = Positions(order).Select(ParsePosition).OfType<SupplierOrderLine>().ToList();
        // A missing number gives an empty string, which callers filter out.
        return new SupplierOrder(
            SupplierJson.Str(order, "number", "orderNumber", "id") ?? "",
            SupplierParsing.Date(SupplierJson.Str(order, DateNames)),
            SupplierJson.Str(order, "status", "statusName"),
            lines);
    }

    /// <summary>
    /// Позиция без артикула или количества — не позиция заказа, а обрывок ответа.
    /// </summary>
    private static SupplierOrderLine? ParsePosition(JsonElement position)
    {
        if (SupplierJson.Str(position, "number", "article", "numberFix", "code") is not { } number || string.IsNullOrWhiteSpace(number))
            return null;
        var quantity = SupplierParsing.Quantity(SupplierJson.Str(position, "quantity", "quantityOrdered", "count")) ?? 0;
        // Quantity is the divisor for the unit price below, so zero and negative counts are
        // rejected first. It is counted in Qty.Scale units, hence the multiplication: a sum of
        // 1000 kopecks over 2 × Qty.Scale gives 500 per piece. With neither price nor sum the
        // price is 0.
        if (quantity <= 0)
            return null;
        // Нет цены — считаем её из суммы по позиции, делённой на количество.
        var unit = SupplierParsing.Kopecks(SupplierJson.Str(position, "price", "priceOut"))
            ?? (SupplierParsing.Kopecks(SupplierJson.Str(position, "sum", "totalPrice")) is { } sum
                ? (long)Math.Round((decimal)sum * Qty.Scale / quantity)
                : 0);
        return new SupplierOrderLine(
            number.Trim(),
            SupplierJson.Str(position, "brand", "manufacturer")?.Trim(),
            SupplierJson.Str(position, "description", "name")?.Trim() ?? number.Trim(),
            quantity, unit,
            SupplierJson.Str(position, "status", "statusName"));
    }

    /// <summary>Поставщику нужна пара «артикул — торговая марка» без регистра, пробелов и тире.</summary>
    private sealed class PartComparer : IEqualityComparer<(string Number, string? Brand)>
    {
        public bool Equals((string Number, string? Brand) x, (string Number, string? Brand) y) =>
            SearchNormalizer.Key(x.Number) == SearchNormalizer.Key(y.Number) &&
            SearchNormalizer.Key(x.Brand) == SearchNormalizer.Key(y.Brand);

        /// <summary>
        /// The hash uses the same normalized keys as Equals, so pairs that compare equal share a
        /// hash.
        /// </summary>
        public int GetHashCode((string Number, string? Brand) obj) =>
            HashCode.Combine(SearchNormalizer.Key(obj.Number), SearchNormalizer.Key(obj.Brand));
    }
}
