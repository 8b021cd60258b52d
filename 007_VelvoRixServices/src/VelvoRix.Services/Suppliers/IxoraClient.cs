/*
 * Talks to the Ixora web service by HTTP, sending the AuthCode key as a parameter, and reads XML
 * replies. Every call goes through CallAsync, which adds the key, logs the request and turns key,
 * status and Error replies into ServiceException. Test and order loading share OrdersAsync. Search
 * and checkout send the request and then hand the reply to static parsers. Those parsers map the
 * XML elements to supplier records and drop entries that cannot be used.
 */
using System.Globalization;
using System.Net.Http;
using System.Xml;
using System.Xml.Linq;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;

namespace VelvoRix.Services.Suppliers;

/// <summary>
/// Иксора — веб-сервис ws.ixora-auto.ru: методы вызываются по HTTP с ключом безопасности (AuthCode),
/// ответ — XML. Иксора отвечает только с IP, указанного в заявке на веб-сервис.
/// </summary>
public sealed class IxoraClient(SupplierHttp http) : ISupplierOrdersClient, ISupplierOrderingClient
{
    /// <summary>
    /// This host is passed to SupplierParsing.Server as the default when the settings give none,
    /// and https is the scheme passed with it.
    /// </summary>
    public const string DefaultAddress = "ws.ixora-auto.ru";
    private const string Name = "Иксора";
    /// <summary>
    /// The only delivery choice that ListsAsync offers. Ixora applies the delivery terms set up on
    /// its side.
    /// </summary>
    private const string AsSet = "-";
    private const string Service = "soap/ApiService.asmx/";

    public SupplierApiKind Kind => SupplierApiKind.Ixora;

    public SupplierOrderingNeeds Needs { get; } = new(false, false, false, false, null, null);

    public async Task<string> TestAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
    {
        // Looks back 30 days. OrdersAsync sorts newest first, and orders with no date come first
        // of all, so orders[0] is the top of that order.
        var orders = await OrdersAsync(settings, DateTime.Today.AddDays(-30), log, cancel);
        return orders.Count > 0
            ? $"Подключение к Иксоре есть. Заказов за месяц: {orders.Count}, последний — № {orders[0].Number}."
            : "Подключение к Иксоре есть. Заказов за месяц нет.";
    }

    public async Task<List<SupplierOrder>> OrdersAsync(SupplierApiSettings settings, DateTime since, SupplierApiLog log, CancellationToken cancel)
    {
        // DateTime.MinValue means no start date was given, so loading falls back to one year back.
        // Both dates are sent as invariant yyyy-MM-dd.
        var from = since == DateTime.MinValue ? DateTime.Today.AddYears(-1) : since.Date;
        var answer = await CallAsync(settings, HttpMethod.Get, "GetOrdersXML",
            [("DateFrom", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), ("DateTo", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))], log, cancel);
        return [.. ParseOrders(answer).OrderByDescending(o => o.Date ?? DateTime.MaxValue)];
    }

    public Task<SupplierCheckoutLists> ListsAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
        => Task.FromResult(new SupplierCheckoutLists(
            [new SupplierChoice(AsSet, "Как настроено у Иксоры (доставка или самовывоз — по договору)")], [], [], []));

    public async Task<List<SupplierPart>> SearchAsync(SupplierApiSettings settings, SupplierOrderOptions options,
        string article, string? brand, SupplierApiLog log, CancellationToken cancel)
    {
        // StockOnly=false and SubstFilter=None are sent with the search. An empty Maker is sent
        // when there is no brand.
        var answer = await CallAsync(settings, HttpMethod.Get, "FindXML",
            [("Number", article.Trim()), ("Maker", brand?.Trim() ?? ""), ("StockOnly", "false"), ("SubstFilter", "None")], log, cancel);
        return ParseSearch(answer, article);
    }

    public async Task<SupplierCheckoutResult> CheckoutAsync(SupplierApiSettings settings, SupplierOrderOptions options,
        SupplierPaymentMethod payment, IReadOnlyList<SupplierCheckoutLine> lines, SupplierApiLog log, CancellationToken cancel)
    {
        // Quantities are held in Qty.Scale units per piece, and Ixora takes whole pieces only. One
        // fractional line rejects the whole order before any request is made.
        if (lines.FirstOrDefault(l => l.Quantity % Qty.Scale != 0) is { } bad)
            throw new ServiceException($"Иксора принимает только целое количество: {bad.Article} — {Qty.Format(bad.Quantity)}.");
        List<(string, string)> form = [];
        // OrderReference[i] and Quantity[i] share an index, which is how Ixora pairs a reference
        // with its count.
        for (var i = 0; i < lines.Count; i++)
            form.AddRange([($"OrderReference[{i}]", lines[i].StockId), ($"Quantity[{i}]", (lines[i].Quantity / Qty.Scale).ToString(CultureInfo.InvariantCulture))]);
        return ParseCheckout(await CallAsync(settings, HttpMethod.Post, "OrderXML", form, log, cancel), lines);
    }

    /// <summary>Вызов метода: ключ уходит параметром AuthCode; отказ по ключу или IP объясняется по-человечески.</summary>
    private async Task<XDocument> CallAsync(SupplierApiSettings settings, HttpMethod method, string operation,
        IReadOnlyList<(string, string)> parameters, SupplierApiLog log, CancellationToken cancel)
    {
        if (string.IsNullOrWhiteSpace(settings.Secret1))
            throw new ServiceException("Иксора: введите ключ безопасности (AuthCode) — его выдаёт менеджер после заявки на веб-сервис.");
        var server = SupplierParsing.Server(settings.Address, DefaultAddress, "https");
        // AuthCode goes first among the parameters. On GET it travels in the URL. On POST the same
        // list, key included, becomes the form body, while the logged query is passed through
        // log.Mask.
        List<(string, string)> all = [("AuthCode", settings.Secret1.Trim()), .. parameters];
        var query = string.Join("&", all.Select(p => Uri.EscapeDataString(p.Item1) + "=" + Uri.EscapeDataString(p.Item2)));
        var uri = new Uri(server, Service + operation + (method == HttpMethod.Get ? "?" + query : ""));
        log.Add($"Запрос {method.Method} {log.Mask(uri.ToString())}", method == HttpMethod.Get ? null : log.Mask(query));
        using var request = new HttpRequestMessage(method, uri);
        if (method != HttpMethod.Get)
            request.Content = new FormUrlEncodedContent(all.Select(p => new KeyValuePair<string, string>(p.Item1, p.Item2)));
        var (code, _, body) = await http.SendWithStatusAsync(request, Name, cancel);
        log.Add($"Ответ {code}", body);
        // && binds tighter than ||, so 401 or 403 always counts as a key refusal. Any other status
        // counts as one only when it is not 2xx and the body mentions AuthCode.
        if (code is 401 or 403 || body.Contains("AuthCode", StringComparison.OrdinalIgnoreCase) && code is < 200 or > 299)
            throw new ServiceException("Иксора: ключ безопасности (AuthCode) не принят — проверьте его; Иксора отвечает только с IP, указанного в заявке на веб-сервис.");
        XDocument doc;
        // A body that is not XML, for example an HTML error page from a wrong address, becomes a
        // message that names the host and the status code.
        try { doc = XDocument.Parse(body); }
        catch (XmlException)
        {
            throw new ServiceException($"Иксора: сервер {server.Host} ответил не так, как ждали (ошибка {code}). Проверьте адрес API. Подробности — в журнале обмена.");
        }
        // An Error value in the reply wins over the HTTP status. Its trailing dots are normalized
        // to exactly one, so "Bad key." and "Bad key" both end in ".".
        if (doc.Root is { } root && root.Text("Error") is { } error)
            throw new ServiceException("Иксора: " + error.TrimEnd('.') + ".");
        if (code is < 200 or > 299)
            throw new ServiceException($"Иксора: сервер ответил ошибкой {code}.");
        return doc;
    }

    /// <summary>
    /// Keeps only details whose normalized number key equals the key of the requested article.
    /// Other numbers in the reply are dropped. Results are grouped by number and maker, the first
    /// name is used, and parts left with no valid offer are removed.
    /// </summary>
    internal static List<SupplierPart> ParseSearch(XDocument answer, string article)
        => [.. answer.All("DetailInfo")
            .Where(d => SearchNormalizer.Key(d.Text("number")) == SearchNormalizer.Key(article))
            .GroupBy(d => (Number: d.Text("number")!, Maker: d.Text("maker") ?? ""))
            .Select(g => new SupplierPart(g.Key.Number, g.Key.Maker, g.First().Text("name") ?? g.Key.Number,
                [.. g.Select(ParseOffer).OfType<SupplierOffer>()]))
            .Where(p => p.Offers.Count > 0)];

    private static SupplierOffer? ParseOffer(XElement detail)
    {
        // An offer needs an order reference and a positive price in kopecks, or else it is
        // skipped.
        if (detail.Text("orderreference") is not { } reference || SupplierParsing.Kopecks(detail.Text("price")) is not { } price || price <= 0)
            return null;
        // A missing or non-positive quantity means the amount in stock is unknown. A missing lot
        // size becomes Qty.Scale, which is one piece.
        var available = SupplierParsing.Quantity(detail.Text("quantity")) is { } q && q > 0 ? q : (long?)null;
        var days = int.TryParse(detail.Text("days"), out var d) ? d : (int?)null;
        var lot = SupplierParsing.Quantity(detail.Text("lotquantity")) is { } l && l > 0 ? l : Qty.Scale;
        return new SupplierOffer(reference, price, available, days, null, lot, detail.Text("region") ?? "склад Иксоры");
    }

    /// <summary>
    /// Orders without a number are skipped. Lines need a code and a positive quantity. A missing
    /// price becomes 0, and a missing name becomes the code.
    /// </summary>
    internal static List<SupplierOrder> ParseOrders(XDocument answer)
        => [.. answer.All("OrderInfo").Where(o => o.Text("number") is not null).Select(o => new SupplierOrder(
            o.Text("number")!, SupplierParsing.Date(o.Text("date")), o.Text("status") ?? "",
            [.. o.All("OrderItemInfo").Select(i => (Code: i.Text("number"), Quantity: SupplierParsing.Quantity(i.Text("quantity")) ?? 0, Item: i))
                .Where(i => i.Code is not null && i.Quantity > 0)
                .Select(i => new SupplierOrderLine(i.Code!, i.Item.Text("maker") ?? "", i.Item.Text("name") ?? i.Code!, i.Quantity,
                    SupplierParsing.Kopecks(i.Item.Text("price")) ?? 0, i.Item.Text("status") ?? ""))]))];

    /// <summary>Ответ на заказ: номер заказа и позиции; позиция с текстом ошибки — не принята.</summary>
    internal static SupplierCheckoutResult ParseCheckout(XDocument answer, IReadOnlyList<SupplierCheckoutLine> lines)
    {
        var number = answer.Root?.Text("OrderNumber");
        // Reply items are matched to the sent lines by StockId against OrderReference. Items that
        // match no line are ignored.
        var items = answer.All("OrderItemResult").Select(i => (Line: lines.FirstOrDefault(l => l.StockId == i.Text("OrderReference")), Item: i))
            .Where(i => i.Line is not null).ToList();
        var refused = items.Where(i => i.Item.Text("Error") is not null)
            .Select(i => new SupplierCheckoutItem(i.Line!.Article, i.Line.Brand, i.Line.StockId, i.Line.Quantity, null, i.Item.Text("Error")!)).ToList();
        // For accepted items, quantity and price are taken from Ixora's reply, not from the
        // request.
        var taken = items.Where(i => i.Item.Text("Error") is null)
            .Select(i => new SupplierCheckoutItem(i.Line!.Article, i.Line.Brand, i.Line.StockId,
                SupplierParsing.Quantity(i.Item.Text("Quantity")), SupplierParsing.Kopecks(i.Item.Text("Price")), "")).ToList();
        // The call fails when no order number came back or no line was accepted. The message then
        // lists each refused article with its error.
        if (number is null || taken.Count == 0)
            throw new ServiceException("Иксора не приняла заказ" + (refused.Count > 0 ? ": " + string.Join("; ", refused.Select(r => $"{r.Article} — {r.Message}")) : "."));
        return new SupplierCheckoutResult([number], refused.Count > 0 ? $"не принято позиций: {refused.Count}" : null, taken, refused);
    }
}
