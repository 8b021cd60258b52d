using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;

namespace VelvoRix.Services.Suppliers;

/// <summary>
/// Форум-Авто — веб-сервис, запросы GET .../v2/&lt;метод&gt; с параметрами login и pass. Отказ
/// описывает элемент errors с кодом (10 — неверный логин/пароль, 11 — нет доступа, 12 —
/// заблокирован). Позицию заказывают вызовом addgoodstoorder (tid — код предложения из
/// поиска, num — количество), убирают тем же вызовом с num=0 и кодами позиции gid/eid
/// из listorders. Номер заказа — did.
/// </summary>
public sealed class ForumAutoClient(SupplierHttp http) : ISupplierOrdersClient, ISupplierOrderingClient, ISupplierOrderTracking, ISupplierOrderCancel
{
    /// <summary>
    /// Default host. CallAsync passes it to SupplierParsing.Server together with the https scheme.
    /// </summary>
    public const string DefaultAddress = "api.forum-auto.ru";

    private const string Name = "Форум-Авто";
    /// <summary>Способ доставки и оплаты выбирает сам поставщик по договору.</summary>
    private const string AsSet = "-";
    /// <summary>
    /// Code 0 is excluded from the per-line catch in CheckoutAsync, so, like codes 10–12, it aborts
    /// the whole checkout.
    /// </summary>
    private const int ServiceDown = 0;
    /// <summary>Заказов нет — errors вместо пустого списка.</summary>
    private const int NoActiveOrders = 26;
    private const int WrongLogin = 10;
    private const int Forbidden = 11;
    private const int Blocked = 12;
    /// <summary>Нет совпадений — errors вместо пустого списка.</summary>
    private const int GoodsNotFound = 27;
    /// <summary>Заказа с таким кодом нет — errors вместо пустого списка.</summary>
    private const int OrderNotFound = 21;
    /// <summary>
    /// PerMinute and PerDay only change the message text in Answer. In CheckoutAsync they fall into
    /// the per-line catch, so a rate limit refuses that line and the loop goes on to the next one.
    /// </summary>
    private const int PerMinute = 5;
    private const int PerDay = 6;

    public SupplierApiKind Kind => SupplierApiKind.ForumAuto;

    /// <summary>
    /// Дополнительных данных для заказа не нужно: доставку и оплату выбирает поставщик
    /// по договору (см. ListsAsync).
    /// </summary>
    public SupplierOrderingNeeds Needs { get; } = new(false, false, false, false, null, null);

    public async Task<string> TestAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
    {
        // A refusal from the service is thrown by Answer as a ForumAutoException before any text
        // is built, so this call also serves as the credential check.
        var client = await CallAsync(settings, "clientinfo", [], log, cancel);
        // At most four pairs are shown. Pairs with a blank name or value are skipped before the
        // four are counted.
        var info = SupplierJson.Rows(client, false)
            .Select(r => (Name: SupplierJson.Str(r, "name")?.Trim(), Value: SupplierJson.Str(r, "value")?.Trim()))
            .Where(r => r.Name is { Length: > 0 } && r.Value is { Length: > 0 })
            .Take(4)
            .Select(r => r.Name + ": " + r.Value)
            .ToList();
        return "Подключение к Форум-Авто есть" + (info.Count > 0 ? " (" + string.Join("; ", info) + ")" : "") + ".";
    }

    /// <summary>
    /// Заказы начиная с даты since (отбор на нашей стороне). Заказов нет — отказ с кодом 26.
    /// </summary>
    public async Task<List<SupplierOrder>> OrdersAsync(SupplierApiSettings settings, DateTime since, SupplierApiLog log, CancellationToken cancel)
    {
        JsonElement root;
        try
        {
            // Without parameters the service lists every order. Code 26 means the list is empty,
            // so it becomes an empty result rather than an error.
            root = await CallAsync(settings, "listorders", [], log, cancel);
        }
        catch (ForumAutoException e) when (e.Code == NoActiveOrders)
        {
            return [];
        }
        // The since filter runs here, not at the service. Orders without a parsable date are kept,
        // and because a null Date sorts as DateTime.MaxValue they come first.
        return ParseOrders(root)
            .Where(o => o.Date is not { } date || date >= since)
            .OrderByDescending(o => o.Date ?? DateTime.MaxValue)
            .ToList();
    }

    /// <summary>
    /// Каждый номер запрашивается отдельно параметром did.
    /// Такого заказа нет — отказ с кодом 21; его просто не возвращаем.
    /// </summary>
    public async Task<List<SupplierOrder>> OrdersByNumbersAsync(SupplierApiSettings settings, IReadOnlyCollection<string> numbers, SupplierApiLog log, CancellationToken cancel)
    {
        var orders = new List<SupplierOrder>();
        // Each distinct trimmed number is requested once. Blanks are dropped, and duplicates are
        // compared ordinally and case-sensitively.
        foreach (var number in numbers.Select(n => n.Trim()).Where(n => n.Length > 0).Distinct())
        {
            try
            {
                // Only code 21 is skipped. Any other refusal propagates and discards the orders
                // already collected.
                orders.AddRange(ParseOrders(await CallAsync(settings, "listorders", [("did", number)], log, cancel)));
            }
            catch (ForumAutoException e) when (e.Code == OrderNotFound)
            {
                // Такого заказа нет — пропускаем.
            }
        }
        // Numbers the service does not know are simply absent, so the result can be shorter than
        // the input.
        return orders;
    }

    /// <summary>
    /// Доставки и способов оплаты у сервиса нет — способ выбирает поставщик по договору,
    /// единственный вариант — "-" с пояснением.
    /// </summary>
    public Task<SupplierCheckoutLists> ListsAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel) =>
        Task.FromResult(new SupplierCheckoutLists([new SupplierChoice(AsSet, "Как настроено у Форум-Авто (самовывоз или доставка — по договору)")], [], [], []));

    public async Task<List<SupplierPart>> SearchAsync(SupplierApiSettings settings, SupplierOrderOptions options, string article, string? brand, SupplierApiLog log, CancellationToken cancel)
    {
        try
        {
            // art is trimmed here, but ParseSearch compares rows against the untrimmed article
            // through SearchNormalizer.Key.
            var root = await CallAsync(settings, "listgoods", [("art", article.Trim()), ("cross", "0")], log, cancel);
            return ParseSearch(root, article);
        }
        catch (ForumAutoException e) when (e.Code == GoodsNotFound)
        {
            // Code 27 (no matches) becomes an empty list. Every other code propagates.
            return [];
        }
    }

    /// <summary>
    /// Каждая позиция — отдельный вызов addgoodstoorder (tid — код предложения из поиска,
    /// num — целое количество); номера заказов берут из ответа. Отказ по позиции (кроме
    /// кода 0 и кодов 10–12) не прерывает заказ — позицию помечают как не заказанную.
    /// Если ответ пропал после уже принятых позиций, остальные не отправляют.
    /// </summary>
    public async Task<SupplierCheckoutResult> CheckoutAsync(SupplierApiSettings settings, SupplierOrderOptions options, SupplierPaymentMethod payment, IReadOnlyList<SupplierCheckoutLine> lines, SupplierApiLog log, CancellationToken cancel)
    {
        // All lines are checked before anything is sent, so a fractional quantity cannot leave a
        // partly placed order.
        var fractional = lines.FirstOrDefault(l => l.Quantity % Qty.Scale != 0);
        if (fractional is not null)
        {
            throw new ServiceException("Форум-Авто принимает только целое количество: " + fractional.Article + " — " + Qty.Format(fractional.Quantity) + ".");
        }

        var numbers = new List<string>();
        var taken = new List<SupplierCheckoutItem>();
        var refused = new List<SupplierCheckoutItem>();
        // Once set, every remaining line is reported as not sent, with no call to the service.
        var dropped = false;
        foreach (var line in lines)
        {
            if (dropped)
            {
                refused.Add(new SupplierCheckoutItem(line.Article, line.Brand, line.StockId, line.Quantity, null, "не отправлялась — связь оборвалась раньше"));
                continue;
            }
            // Whole pieces are formatted with the invariant culture, so no group or decimal
            // separators reach the query.
            var pieces = (line.Quantity / Qty.Scale).ToString(CultureInfo.InvariantCulture);
            // Codes 0 and 10–12 propagate and abort the checkout. Any other code, including -1 and
            // the rate limits, refuses only this line.
            try
            {
                // One answer can contain several orders. Every did is recorded even when the
                // line's row is not found in it, so duplicates are removed at the end.
                foreach (var order in ParseOrderRows(await CallAsync(settings, "addgoodstoorder", [("tid", line.StockId), ("num", pieces)], log, cancel)))
                {
                    var did = order.Did;
                    numbers.Add(did);
                    // The row is matched by gid against the offer code sent as tid. A missing or
                    // non-positive price in the row becomes null.
                    var row = order.Rows.FirstOrDefault(r => SupplierJson.Str(r, "gid")?.Trim() == line.StockId);
                    if (row.ValueKind == JsonValueKind.Object)
                    {
                        taken.Add(new SupplierCheckoutItem(SupplierJson.Str(row, "nr")?.Trim() ?? line.Article, SupplierJson.Str(row, "brand")?.Trim() ?? line.Brand, line.StockId, SupplierParsing.Quantity(SupplierJson.Str(row, "k1")), SupplierParsing.Kopecks(SupplierJson.Str(row, "price")) is > 0 and var price ? price : null, null));
                    }
                }
                // The call succeeded but no matching row came back, so the line counts as taken
                // with the requested quantity and no price. If the same StockId appeared on an
                // earlier line, that entry already satisfies this check.
                if (!taken.Any(t => t.StockId == line.StockId))
                {
                    taken.Add(new SupplierCheckoutItem(line.Article, line.Brand, line.StockId, line.Quantity, null, null));
                }
            }
            catch (ForumAutoException e) when (e.Code is not ServiceDown and not (>= WrongLogin and <= Blocked))
            {
                // Во всех прочих отказах сервис продолжает работу.
                log.Add("Позиция не заказана", line.Article + " " + line.Brand + ": " + e.Message);
                refused.Add(new SupplierCheckoutItem(line.Article, line.Brand, line.StockId, line.Quantity, null, e.Text));
            }
            catch (SupplierNoAnswerException e) when (numbers.Count > 0)
            {
                // Ответ пропал уже после первых позиций: неизвестно, принята ли эта позиция.
                // Продолжать вслепую дальше — риск заказать по второму разу то, что уже
                // лежит в заказе у поставщика.
                log.Add("Ответ не пришёл — неизвестно, заказана ли позиция", line.Article + " " + line.Brand + ": " + e.Message);
                // This catch applies only after at least one order number has arrived. Before
                // that, a lost answer propagates and the whole checkout fails.
                refused.Add(new SupplierCheckoutItem(line.Article, line.Brand, line.StockId, line.Quantity, null, "ответ поставщика не пришёл, неизвестно, принята ли — проверьте его кабинет, прежде чем заказывать снова"));
                dropped = true;
            }
        }

        // The prefix changes when the loop was cut short, because some of the refused lines were
        // never sent.
        var message = refused.Count == 0 ? null : (dropped ? "Не попало в приход: " : "Не заказано: ") + string.Join("; ", refused.Select(r => (r.Article + " " + r.Brand).Trim() + " — " + r.Message));
        // No order number means nothing was accepted, so this throws with the refusal list instead
        // of returning an empty result.
        if (numbers.Count == 0)
        {
            throw new ServiceException("Форум-Авто не принял заказ" + (message is null ? "" : " (" + message + ")") + ". Подробности — в журнале обмена.");
        }

        // Several lines can land in the same did, hence Distinct.
        return new SupplierCheckoutResult(numbers.Distinct().ToList(), message, taken, refused, 0);
    }

    /// <summary>
    /// Позицию убирают вызовом addgoodstoorder с num=0 и её кодами из listorders: gid
    /// уходит в tid, eid — как есть. После этого заказ запрашивают снова: если позиция
    /// осталась, сообщаем об этом.
    /// </summary>
    public async Task<string?> CancelPositionAsync(SupplierApiSettings settings, SupplierOrderOptions options, string orderNumber, string article, string brand, SupplierApiLog log, CancellationToken cancel)
    {
        // The row must match the article and, when brand is given, the brand, both through
        // SearchNormalizer.Key. It must also have a positive k1; a row with k1 of zero counts as
        // already removed.
        JsonElement? RowOf(IReadOnlyList<(string Did, List<JsonElement> Rows)> orders)
        {
            return orders.SelectMany(o => o.Rows)
                .Where(r => SearchNormalizer.Key(SupplierJson.Str(r, "nr")) == SearchNormalizer.Key(article) && (string.IsNullOrWhiteSpace(brand) || SearchNormalizer.Key(SupplierJson.Str(r, "brand")) == SearchNormalizer.Key(brand))
                    && SupplierParsing.Number(SupplierJson.Str(r, "k1")) is > 0m)
                .Cast<JsonElement?>()
                .FirstOrDefault();
        }

        // A missing position is reported before anything is changed at the supplier.
        if (RowOf(ParseOrderRows(await CallAsync(settings, "listorders", [("did", orderNumber.Trim())], log, cancel))) is not { } row)
        {
            throw new ServiceException(("Форум-Авто: в заказе № " + orderNumber + " нет позиции " + article + " " + brand).TrimEnd() + ".");
        }
        var gid = SupplierJson.Str(row, "gid")?.Trim();
        var eid = SupplierJson.Str(row, "eid")?.Trim();
        // The num=0 call needs both codes. Without them nothing is sent.
        if (gid is null || eid is null)
        {
            throw new ServiceException("Форум-Авто не прислал код позиции " + article + " в заказе № " + orderNumber + " — уберите её в личном кабинете.");
        }

        // The answer is not inspected; only a refusal thrown by Answer stops here. The second
        // listorders below is the actual confirmation.
        await CallAsync(settings, "addgoodstoorder", [("tid", gid), ("eid", eid), ("num", "0")], log, cancel);
        if (RowOf(ParseOrderRows(await CallAsync(settings, "listorders", [("did", orderNumber.Trim())], log, cancel))) is not null)
        {
            throw new ServiceException("Форум-Авто принял изменение заказа № " + orderNumber + ", но позиция " + article + " осталась — уберите её в личном кабинете.");
        }
        // TrimEnd removes the trailing space when brand is empty.
        return (("Форум-Авто убрал позицию " + article + " " + brand).TrimEnd()) + " из заказа № " + orderNumber + ".";
    }

    /// <summary>
    /// Code lets callers filter with `when`. Text is the same rewritten message that is passed to
    /// the base exception.
    /// </summary>
    private sealed class ForumAutoException(int code, string text) : ServiceException(text)
    {
        public int Code { get; } = code;
        public string Text { get; } = text;
    }

    private async Task<JsonElement> CallAsync(SupplierApiSettings settings, string method, IReadOnlyList<(string Name, string Value)> query, SupplierApiLog log, CancellationToken cancel)
    {
        // Both values must be non-blank before any request is made.
        if (string.IsNullOrWhiteSpace(settings.Login) || string.IsNullOrWhiteSpace(settings.Secret1))
        {
            throw new ServiceException("Форум-Авто: укажите логин и пароль от веб-сервиса Форум-Авто (их дают при подключении к сервису).");
        }
        var server = SupplierParsing.Server(settings.Address, DefaultAddress, "https");
        // The login is trimmed; the password is sent exactly as stored.
        var parameters = new List<(string, string)> { ("login", settings.Login.Trim()), ("pass", settings.Secret1) };
        parameters.AddRange(query);
        // Every name and value is percent-escaped. The password travels in the query string, which
        // is why only the masked URL is logged.
        var url = new Uri(server, "v2/" + method + "?" + string.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Item1) + "=" + Uri.EscapeDataString(p.Item2))));
        log.Add("Запрос GET " + log.Mask(url.ToString()), null);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        var body = await http.SendAsync(request, Name, cancel);
        log.Add("Ответ", body);
        // Refusals are detected only after the body has been logged.
        return Answer(body, server.Host);
    }

    /// <summary>Корневой объект или исключение с причиной. Отказ — корневой элемент errors с кодом и текстом.</summary>
    internal static JsonElement Answer(string body, string host)
    {
        // A null from SupplierJson.Parse is reported as a wrong address, naming the host.
        var parsed = SupplierJson.Parse(body) ?? throw new ServiceException("Форум-Авто: сервер " + host + " ответил не так, как ждали (это не JSON). Проверьте адрес API. Подробности — в журнале обмена.");
        if (SupplierJson.Property(parsed, "errors") is { } errors)
        {
            // Only the first error element counts.
            var error = SupplierJson.Rows(errors, false).FirstOrDefault();
            // A missing or non-numeric FaultCode becomes -1. No filter in this class matches -1.
            var code = int.TryParse(SupplierJson.Str(error, "FaultCode"), out var n) ? n : -1;
            var text = (SupplierJson.Str(error, "FaultString") ?? "ошибка").Trim();
            // Known codes get a fixed hint. Others, including 12, keep the service text with
            // trailing periods removed so it fits inside longer messages.
            text = code switch
            {
                WrongLogin => "логин или пароль не подходят — проверьте данные веб-сервиса (не сайта) Форум-Авто",
                Forbidden => "доступ к этой функции не включён — попросите менеджера Форум-Авто",
                PerMinute => "превышено число запросов в минуту — повторите через минуту",
                PerDay => "превышено число запросов в сутки — повторите завтра",
                _ => text.TrimEnd('.')
            };
            throw new ForumAutoException(code, text);
        }
        return parsed;
    }

    /// <summary>
    /// Строки listgoods — предложения: gid — код предложения (по нему заказывают через
    /// addgoodstoorder), price — цена, d_deliv — срок в днях (или h_deliv — в часах),
    /// num — наличие, kr — кратность, whse — склад. Берутся только строки с запрошенным
    /// артикулом, сгруппированные по артикулу и бренду.
    /// </summary>
    internal static List<SupplierPart> ParseSearch(JsonElement root, string article)
        => SupplierJson.Rows(root).Where(r => SearchNormalizer.Key(SupplierJson.Str(r, "art")) == SearchNormalizer.Key(article))
            .GroupBy(r => (Article: SearchNormalizer.Key(SupplierJson.Str(r, "art")), Brand: SearchNormalizer.Key(SupplierJson.Str(r, "brand"))))
            .Select(g => new SupplierPart(SupplierJson.Str(g.First(), "art")!.Trim(), SupplierJson.Str(g.First(), "brand")?.Trim(),
                g.Select(r => SupplierJson.Str(r, "name")?.Trim()).FirstOrDefault(n => n is { Length: > 0 }),
                g.Select(ParseOffer).OfType<SupplierOffer>().ToList()))
            .Where(p => p.Offers.Count > 0)
            .ToList();

    private static SupplierOffer? ParseOffer(JsonElement row)
    {
        var id = SupplierJson.Str(row, "gid")?.Trim();
        // gid is what addgoodstoorder takes as tid, so an offer without it, or without a positive
        // price, is dropped.
        if (id is not { Length: > 0 } || SupplierParsing.Kopecks(SupplierJson.Str(row, "price")) is not { } price || price <= 0)
        {
            return null;
        }
        // d_deliv takes priority. h_deliv is rounded up to whole days: 30 hours gives 2 days and
        // 24 gives 1. A fractional d_deliv is truncated, and negative or missing values in both
        // fields give null.
        var days = SupplierParsing.Number(SupplierJson.Str(row, "d_deliv")) is >= 0 and var dd
            ? (int)dd
            : SupplierParsing.Number(SupplierJson.Str(row, "h_deliv")) is >= 0 and var hours
                ? (int)Math.Ceiling(hours / 24)
                : (int?)null;
        // Stock of zero or below, or a missing value, gives null (unknown) rather than zero.
        var available = SupplierParsing.Number(SupplierJson.Str(row, "num")) is > 0m and var num ? Qty.FromUnits(num) : (long?)null;
        // Only kr above 1 sets the multiple; 1, 0 or a missing value fall back to Qty.Scale.
        var divisor = SupplierParsing.Number(SupplierJson.Str(row, "kr")) is > 1m and var kr ? Qty.FromUnits(kr) : Qty.Scale;
        var warehouse = SupplierJson.Str(row, "whse")?.Trim();
        // The no-return note is added only for the exact value "0".
        var comment = (warehouse is { Length: > 0 } ? "склад " + warehouse : "") + (SupplierJson.Str(row, "is_returnable")?.Trim() == "0" ? " · без возврата" : "");
        // Trimming ' ' and '·' removes the leading " · " when there is no warehouse. An empty
        // result gives a null comment.
        return new SupplierOffer(id, price, available, days, null, divisor, comment.Trim(' ', '·') is { Length: > 0 } c ? c : null);
    }

    /// <summary>
    /// Строки листинга заказов (и ответа addgoodstoorder): did — код заказа,
    /// arTovs — позиции; gid позиции — код предложения, по нему её убирают (addgoodstoorder
    /// с num=0 и кодом позиции eid).
    /// </summary>
    internal static List<(string Did, List<JsonElement> Rows)> ParseOrderRows(JsonElement root)
        => (SupplierJson.Property(root, "did") != null ? [root] : SupplierJson.Rows(root))
            .Where(o => SupplierJson.Str(o, "did")?.Trim() is { Length: > 0 })
            .Select(o => (Did: SupplierJson.Str(o, "did")!.Trim(), Rows: SupplierJson.Property(o, "arTovs") is { } r ? SupplierJson.Rows(r) : new List<JsonElement>()))
            .ToList();

    /// <summary>
    /// Заказы listorders (или один заказ, когда у корня есть did): did — номер, dtc — дата,
    /// statusId/status — состояние, arTovs — позиции. Количество позиции — k3, если оно
    /// есть, иначе у заказов в обработке (StatusId от 20) принятое k2, иначе заказанное k1.
    /// Цена позиции — price, а без неё — sum, делённая на количество.
    /// </summary>
    internal static List<SupplierOrder> ParseOrders(JsonElement root)
        => (SupplierJson.Property(root, "did") != null ? [root] : SupplierJson.Rows(root))
            .Where(o => SupplierJson.Str(o, "did")?.Trim() is { Length: > 0 })
            .Select(o =>
            {
                // A non-numeric statusId becomes null, which makes both inService and withheld
                // false.
                int? statusId = int.TryParse(SupplierJson.Str(o, "statusId"), out var parsed) ? parsed : null;
                var status = SupplierJson.Str(o, "status")?.Trim();
                var rows = SupplierJson.Property(o, "arTovs") is { } t ? SupplierJson.Rows(t) : [];
                var lines = rows.Select(r =>
                {
                    var ordered = Units(r, "k1");
                    var accepted = Units(r, "k2");
                    var newOrder = Units(r, "k3");
                    var inService = statusId is >= 20;
                    // Example: with k1=5, k2=3, k3=0 and statusId 30 the quantity is 3. With
                    // statusId 10 it is 5, and any positive k3 wins over both.
                    var accepts = newOrder > 0 ? newOrder : inService && accepted > 0 ? accepted : ordered;
                    // The line still shows its quantity, but the status gets ", не забронировано"
                    // and the cancelled flag below becomes true.
                    var withheld = inService && statusId != 100 && accepted == 0 && newOrder == 0;
                    var itemPrice = SupplierParsing.Kopecks(SupplierJson.Str(r, "price")) ?? 0;
                    if (itemPrice <= 0)
                    {
                        // Unit price is sum × 1000 / quantity, rounded. For example, sum 3000 and
                        // quantity 2000 give 1500. With neither price nor sum the price stays 0.
                        itemPrice = SupplierParsing.Kopecks(SupplierJson.Str(r, "sum")) is { } itemSum && accepts > 0 ? (long)Math.Round(itemSum * 1000m / accepts) : 0;
                    }
                    var article = SupplierJson.Str(r, "nr")?.Trim() ?? "";
                    // Lines without an article, or with nothing left to count, are dropped.
                    if (article == "" || accepts <= 0)
                    {
                        return null;
                    }
                    // Cancelled is true for statusId 0 or a withheld line, otherwise null. Done is
                    // true only for statusId 100.
                    return new SupplierOrderLine(
                        article,
                        SupplierJson.Str(r, "brand")?.Trim(),
                        SupplierJson.Str(r, "tovname")?.Trim() ?? article,
                        accepts,
                        itemPrice,
                        withheld ? status + ", не забронировано" : status,
                        statusId == 0 || withheld ? true : null,
                        statusId == 100)!;
                }).OfType<SupplierOrderLine>().ToList();
                return new SupplierOrder(
                    SupplierJson.Str(o, "did")!.Trim(),
                    SupplierParsing.Date(SupplierJson.Str(o, "dtc")),
                    status,
                    lines);
            })
            .ToList();

    /// <summary>
    /// A missing or unparsable quantity counts as 0.
    /// </summary>
    private static long Units(JsonElement row, string name) => SupplierParsing.Quantity(SupplierJson.Str(row, name)) ?? 0;
}
