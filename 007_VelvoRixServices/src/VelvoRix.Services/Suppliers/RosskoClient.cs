/*
 * Connects to the Rossko SOAP API to read orders, search parts, fetch checkout choices and place
 * orders. Each public method builds a key dictionary with Keys and calls CallAsync with a lambda
 * that turns a SoapService into an envelope. On the first call for a host and operation, CallAsync
 * reads and parses the WSDL through ServiceAsync and ReadWsdl, caches it, posts the envelope and
 * returns the raw XML. That XML then goes to a parser that starts with Checked or Parsed, which
 * throw ServiceException on non-XML, a SOAP Fault or a false success flag. Every XML lookup
 * compares local names case-insensitively, so namespace prefixes in responses never matter.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;

namespace VelvoRix.Services.Suppliers;

/// <summary>Росско — SOAP: описание сервиса (WSDL) читается по адресу операции, запрос подписывается ключами KEY1 и KEY2.</summary>
public sealed class RosskoClient : ISupplierOrdersClient, ISupplierOrderingClient, ISupplierOrderTracking
{
    /// <summary>
    /// Fallback host passed to SupplierParsing.Server, and the host named in the error ReadWsdl
    /// raises when a WSDL is not found.
    /// </summary>
    public const string DefaultAddress = "api.rossko.ru";

    /// <summary>
    /// Test, date-range and by-number order reads all go through this one operation. The cache key
    /// includes the operation, so GetSearch, GetCheckout and GetCheckoutDetails each read their own
    /// WSDL.
    /// </summary>
    private const string Operation = "GetOrders";
    /// <summary>
    /// Supplier label passed to SupplierHttp.SendAsync with every WSDL and operation request.
    /// </summary>
    private const string Name = "Росско";
    /// <summary>Предел одного запроса</summary>
    private const int MaxLimit = 500;
    /// <summary>Одним запросом не больше 20 номеров</summary>
    private const int MaxNumbers = 20;
    /// <summary>
    /// Candidate element names for the order number, tried in this order by Field; if an order has
    /// both "id" and "number" leaves, "id" wins.
    /// </summary>
    private static readonly string[] NumberNames = { "id", "number", "order_id", "orderid", "order_number", "num" };
    /// <summary>
    /// Candidate names for the order date, tried in order; the first leaf found is handed to
    /// SupplierParsing.Date.
    /// </summary>
    private static readonly string[] DateNames = { "created_date", "date", "created", "date_create", "create_date", "datetime" };
    /// <summary>Значения ключей в тексте запроса — в журнал обмена они не попадают</summary>
    private static readonly Regex KeyValues = new(@"(<(?:[\w.-]+:)?KEY[12]\b[^>]*>)[^<]*", RegexOptions.IgnoreCase);
    /// <summary>
    /// Sends every request; its ServiceException is what CallAsync treats as a reason to drop a
    /// cached description.
    /// </summary>
    private readonly SupplierHttp http;
    /// <summary>
    /// WSDL descriptions keyed by "authority/operation", shared by all calls on this instance; an
    /// entry is removed whenever the operation call fails with ServiceException.
    /// </summary>
    private readonly ConcurrentDictionary<string, SoapService> _described;

    public RosskoClient(SupplierHttp http)
    {
        this.http = http;
        _described = new ConcurrentDictionary<string, SoapService>();
    }

    public SupplierApiKind Kind => SupplierApiKind.Rossko;
    public SupplierOrderingNeeds Needs => SupplierOrderingNeeds.Rossko;

    public static Uri ServerFor(string address)
    {
        var server = SupplierParsing.Server(address, DefaultAddress, "https");
        var host = server.Host.ToLowerInvariant();
        // Любой адрес на rossko.ru ведёт к api.rossko.ru, схема остаётся прежней
        return host == "rossko.ru" || host.EndsWith(".rossko.ru", StringComparison.Ordinal)
            ? new Uri(server.Scheme + "://api.rossko.ru") : server;
    }

    /// <summary>
    /// Requests at most five orders through the flat envelope and reports the first one in response
    /// order, not sorted by date; the date part appears only when it parsed.
    /// </summary>
    public async Task<string> TestAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
    {
        var orders = await RequestAsync(settings, new[] { ("limit", "5") }, log, cancel);
        return orders.Count > 0
            ? $"Подключение к Росско есть. Последний заказ — № {orders[0].Number}{(orders[0].Date is { } date ? $" от {date:dd.MM.yyyy}" : "")}, позиций: {orders[0].Lines.Count}."
            : "Подключение к Росско есть. Заказов в кабинете пока нет.";
    }

    /// <summary>
    /// A DateTime.MinValue start means no bound was chosen, so one year back from today is used.
    /// The result is filtered locally and sorted newest first, and undated orders sort to the top
    /// because null maps to DateTime.MaxValue.
    /// </summary>
    public async Task<List<SupplierOrder>> OrdersAsync(SupplierApiSettings settings, DateTime since,
        SupplierApiLog log, CancellationToken cancel)
    {
        var from = since == DateTime.MinValue ? DateTime.Today.AddYears(-1) : since.Date;
        var orders = await RequestAsync(settings, new[]
        {
            ("limit", MaxLimit.ToString()), ("start_date", $"{from:yyyy-MM-dd}"), ("end_date", $"{DateTime.Today:yyyy-MM-dd}"),
        }, log, cancel);

        // Reaching the limit means older orders in the range may be cut off, so the log warns
        // instead of failing.
        if (orders.Count >= MaxLimit)
            log.Add("Внимание", $"Пришло {orders.Count} заказов — это предел одного запроса; выберите дату ближе, чтобы увидеть остальные.");

        // Отбрасываем всё, что раньше даты начала
        return orders.Where(o => o.Date is not { } date || date >= from).OrderByDescending(o => o.Date ?? DateTime.MaxValue).ToList();
    }

    /// <summary>
    /// Numbers are trimmed, only those parsing as int are kept, and duplicates are removed, so "
    /// 123 " and "123" make one request entry and "A-1" is dropped. The rest go in chunks of 20
    /// with one call per chunk, and results are concatenated in chunk order without cross-chunk
    /// deduplication. Empty input makes no call.
    /// </summary>
    public async Task<List<SupplierOrder>> OrdersByNumbersAsync(SupplierApiSettings settings,
        IReadOnlyCollection<string> numbers, SupplierApiLog log, CancellationToken cancel)
    {
        var all = numbers.Select(n => n.Trim()).Where(n => int.TryParse(n, out _)).Distinct().ToList();
        var orders = new List<SupplierOrder>();

        foreach (var chunk in all.Chunk(MaxNumbers))
        {
            // Keys is called inside the loop, so missing keys raise an error only when at least
            // one number survived the filter.
            var values = Keys(settings);
            // The list is matched by TreeEnvelope against repeated leaf nodes named "id" in the
            // WSDL structure, ignoring case.
            var lists = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
            {
                ["id"] = chunk,
            };
            // Only the tree envelope can carry repeated numbers, so a WSDL without structure fails
            // here. The throw runs inside the envelope builder, which CallAsync invokes outside
            // its try, so the cached description is kept.
            var xml = await CallAsync(settings.Address, Operation,
                service => service.Tree is { Count: > 0 }
                    ? service.TreeEnvelope(values, Array.Empty<IReadOnlyDictionary<string, string>>(), lists)
                    : throw new ServiceException("Росско: в описании GetOrders нет списка номеров заказов (order_ids)."),
                log, cancel);
            // ParseOrders throws when the response reports failure, which aborts the remaining
            // chunks.
            orders.AddRange(ParseOrders(xml));
        }
        return orders;
    }

    /// <summary>
    /// Flat-envelope path: the keys come first and the extra parameters follow, and this order is
    /// the order of elements in the request.
    /// </summary>
    private async Task<List<SupplierOrder>> RequestAsync(SupplierApiSettings settings,
        IEnumerable<(string, string)> extra, SupplierApiLog log, CancellationToken cancel)
    {
        var parameters = Keys(settings).Select(k => (k.Key, k.Value)).ToList();
        parameters.AddRange(extra);

        var xml = await CallAsync(settings.Address, Operation, service => service.Envelope(parameters), log, cancel);
        return ParseOrders(xml);
    }

    /// <summary>Ключи доступа KEY1 и KEY2 из настроек</summary>
    private static Dictionary<string, string> Keys(SupplierApiSettings settings)
    {
        // Whitespace-only keys count as missing. A new case-insensitive dictionary is returned
        // each time, so callers may add their own fields to it freely.
        if (string.IsNullOrWhiteSpace(settings.Secret1) || string.IsNullOrWhiteSpace(settings.Secret2))
            throw new ServiceException("Росско: укажите оба ключа — KEY1 и KEY2 (личный кабинет Росско → API).");
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            { ["KEY1"] = settings.Secret1.Trim(), ["KEY2"] = settings.Secret2.Trim() };
    }

    /// <summary>Вызов операции: описание сервиса читается один раз на адрес и операцию</summary>
    private async Task<string> CallAsync(string address, string operation, Func<SoapService, string> envelope,
        SupplierApiLog log, CancellationToken cancel)
    {
        // Uses the normalized authority, so "rossko.ru" and "api.rossko.ru" share the entry
        // "api.rossko.ru/GetOrders"; a non-default port stays part of the key.
        var key = $"{ServerFor(address).Authority}/{operation}";
        // A hit is only logged with its endpoint; a miss reads and parses the WSDL over the
        // network and stores the result before the request is built.
        if (_described.TryGetValue(key, out var service))
            log.Add($"Описание сервиса {operation} — уже прочитано ({service.Endpoint})", null);
        else
            _described[key] = service = await ServiceAsync(address, operation, log, cancel);

        // Built before the try, so a failure while building the envelope does not evict the cached
        // description.
        var xml = envelope(service);
        // The logged copy has KEY1 and KEY2 values masked by KeyValues; the request itself carries
        // the real values.
        log.Add($"Запрос {operation} → {service.Endpoint}", KeyValues.Replace(xml, "$1***"));
        using var request = new HttpRequestMessage(HttpMethod.Post, service.Endpoint)
            { Content = new StringContent(xml, Encoding.UTF8, "text/xml") };
        // The SOAPAction value is sent in quotes, so an operation without soapAction in the WSDL
        // sends an empty quoted string.
        request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{service.Action}\"");
        try
        {
            // Only ServiceException evicts the cache entry; cancellation and other exceptions
            // leave it in place.
            var response = await http.SendAsync(request, Name, cancel);
            log.Add("Ответ", response);
            return response;
        }
        catch (ServiceException)
        {
            // Описание сервиса могло устареть — на следующем запросе прочитаем заново
            _described.TryRemove(key, out _);
            // Rethrows the original exception unchanged after eviction, so callers still see the
            // service's message.
            throw;
        }
    }

    /// <summary>Способы доставки, адреса, оплаты и реквизиты для оформления заказа</summary>
    public async Task<SupplierCheckoutLists> ListsAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel)
    {
        // Only the keys are sent. Any item-list node in the structure is emitted empty because the
        // item list is empty.
        var values = Keys(settings);
        var xml = await CallAsync(settings.Address, "GetCheckoutDetails",
            service => service.TreeEnvelope(values, Array.Empty<IReadOnlyDictionary<string, string>>()), log, cancel);
        return ParseLists(xml);
    }

    /// <summary>Поиск по артикулу: детали и предложения складов, без аналогов</summary>
    public async Task<List<SupplierPart>> SearchAsync(SupplierApiSettings settings, SupplierOrderOptions options,
        string article, string? brand, SupplierApiLog log, CancellationToken cancel)
    {
        // Adds the trimmed article as "text" to the fresh key dictionary. Delivery and address ids
        // are added only when chosen, so the WSDL structure omits those fields otherwise.
        var values = Keys(settings);
        values["text"] = article.Trim();
        if (options.DeliveryId is { } delivery) values["delivery_id"] = delivery;
        if (options.AddressId is { } address) values["address_id"] = address;

        var xml = await CallAsync(settings.Address, "GetSearch",
            service => service.TreeEnvelope(values, Array.Empty<IReadOnlyDictionary<string, string>>()), log, cancel);
        return ParseSearch(xml);
    }

    /// <summary>Оформление заказа: позиции по складам, доставка, адрес, оплата и контакт</summary>
    public async Task<SupplierCheckoutResult> CheckoutAsync(SupplierApiSettings settings, SupplierOrderOptions options,
        SupplierPaymentMethod payment, IReadOnlyList<SupplierCheckoutLine> lines, SupplierApiLog log, CancellationToken cancel)
    {
        // The local put skips null or blank values and trims the rest, so unset options leave
        // their fields out of the tree envelope.
        var values = Keys(settings);
        void put(string name, string? value) { if (!string.IsNullOrWhiteSpace(value)) values[name] = value.Trim(); }
        put("delivery_id", options.DeliveryId);
        put("address_id", options.AddressId);
        put("payment_id", options.PaymentId(payment));
        put("requisite_id", options.RequisiteId);
        put("name", options.ContactName);
        put("phone", options.ContactPhone);
        // Always sent as the string "false", whatever the options hold.
        values["delivery_parts"] = "false";

        // У Росско количество в штуках — дробное количество не отправляется
        if (lines.FirstOrDefault(l => l.Quantity % Qty.Scale != 0) is { } part)
            throw new ServiceException(
                $"Росско принимает только целое количество: {part.Article} — {Qty.Format(part.Quantity)}.");
        // Each line becomes an item dictionary whose partnumber and count keys make IsItemList
        // recognize the matching WSDL node. Quantity is stored in Qty.Scale units, so a quantity
        // of 3 × Qty.Scale is sent as count "3"; the check above already rejected non-whole
        // quantities, naming the first such line. A null brand is sent as an empty string.
        var items = lines.Select(l => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["partnumber"] = l.Article, ["brand"] = l.Brand ?? "",
            ["stock"] = l.StockId, ["count"] = (l.Quantity / Qty.Scale).ToString(CultureInfo.InvariantCulture),
        }).ToList();

        // The response is checked for per-item errors and order numbers by ParseCheckout, not by
        // Checked.
        var xml = await CallAsync(settings.Address, "GetCheckout", service => service.TreeEnvelope(values, items), log, cancel);
        return ParseCheckout(xml);
    }

    /// <summary>Описание сервиса, разобранное из WSDL: куда слать, как подписать запрос и в каком виде он выходит</summary>
    internal sealed record SoapService(Uri Endpoint, string Action,
        XName Request, string? Wrapper, bool QualifiedChildren,
        IReadOnlyCollection<string> KnownNames, IReadOnlyList<SoapNode>? Tree = null)
    {
        /// <summary>Запрос по структуре из описания: поля — из значений, повторяющиеся — из списков, позиции — из строк</summary>
        public string TreeEnvelope(IReadOnlyDictionary<string, string> values, IReadOnlyList<IReadOnlyDictionary<string, string>> items,
            IReadOnlyDictionary<string, IReadOnlyList<string>>? lists = null)
        {
            // Without structure from the WSDL it falls back to the flat envelope using the values
            // alone, and items and lists are dropped.
            if (Tree is not { Count: > 0 } tree)
                return Envelope(values.Select(v => (v.Key, v.Value)));

            // Cases are tried in order: a repeated leaf with a matching list, a plain leaf, an
            // item-list node, and any other compound node. For a repeated node "id" with
            // lists["id"] = ["101", "102"], the output is two id elements; an item-list node
            // yields one element per item, and its children take values from that item instead of
            // from the settings.
            IEnumerable<XElement> build(SoapNode node, IReadOnlyDictionary<string, string> scope)
            {
                // FirstOrDefault on a dictionary returns a default pair with a null key when
                // nothing matches, hence the Key check.
                if (node.Children.Count == 0 && node.Repeated
                    && lists?.FirstOrDefault(l => Same(l.Key, node.Name)) is { Key: not null } list)
                    return list.Value.Select(v => new XElement(ChildName(node.Name), v)).ToList();
                if (node.Children.Count == 0)
                {
                    // A leaf with no value in scope is omitted rather than emitted empty, which
                    // keeps optional fields out of the request.
                    var value = scope.FirstOrDefault(v => Same(v.Key, node.Name));
                    return value.Key is null ? Array.Empty<XElement>() : new[] { new XElement(ChildName(node.Name), value.Value) };
                }
                // Inside an item the scope switches to the item dictionary, so KEY1 and KEY2 are
                // not visible there; with no items the node produces nothing.
                if (IsItemList(node))
                    return items.Select(item => new XElement(ChildName(node.Name), node.Children.SelectMany(c => build(c, item)))).ToList();
                var children = node.Children.SelectMany(c => build(c, scope)).ToList();
                // A compound node whose children all came out empty is itself omitted.
                return children.Count == 0 ? Array.Empty<XElement>() : new[] { new XElement(ChildName(node.Name), children) };
            }

            // SOAP 1.1 envelope namespace; the request is always wrapped in Envelope and Body with
            // a "soap" prefix.
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            var request = new XElement(Request, tree.SelectMany(n => build(n, values)));
            // Declaring the prefix "ns" makes the serializer write the request, and any qualified
            // children, as ns:Name instead of using a default namespace.
            if (Request.NamespaceName.Length > 0)
                request.Add(new XAttribute(XNamespace.Xmlns + "ns", Request.NamespaceName));
            var envelope = new XElement(soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", soap.NamespaceName), new XElement(soap + "Body", request));
            // XElement.ToString omits the XML declaration, so it is prepended by hand to the
            // unformatted text.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>Плоский запрос: параметры под именами из описания, при необходимости — во вложенном элементе</summary>
        public string Envelope(IEnumerable<(string, string)> parameters)
        {
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            // Parameter names take the WSDL's spelling when one matches ignoring case, so "key1"
            // is sent as "KEY1" if the WSDL declares KEY1; unknown names pass through as given.
            var fields = parameters.Select(p => new XElement(
                ChildName(KnownNames.FirstOrDefault(n => string.Equals(n, p.Item1, StringComparison.OrdinalIgnoreCase)) ?? p.Item1), p.Item2));
            // When the WSDL puts the fields inside a single nested element, the fields are placed
            // inside that wrapper instead of directly under the request.
            var request = new XElement(Request, Wrapper is not null ? new XElement(ChildName(Wrapper), fields) : (object)fields);
            if (Request.NamespaceName.Length > 0)
                request.Add(new XAttribute(XNamespace.Xmlns + "ns", Request.NamespaceName));
            var envelope = new XElement(soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", soap.NamespaceName), new XElement(soap + "Body", request));
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>Элемент-позиция заказа: в нём поля артикула или количества</summary>
        internal static bool IsItemList(SoapNode node) =>
            node.Children.Any(c => c.Children.Count == 0 && (Same(c.Name, "partnumber") || Same(c.Name, "count")));

        /// <summary>
        /// Qualified children share the request's namespace, as elementFormDefault="qualified"
        /// requires; the rpc path always builds unqualified children.
        /// </summary>
        private XName ChildName(string name) => QualifiedChildren ? Request.Namespace + name : XName.Get(name);
    }

    /// <summary>Структура запроса из описания: состав элемента и то, какие поля идут повторяющимся списком</summary>
    internal sealed record SoapNode(string Name, bool Repeated, IReadOnlyList<SoapNode> Children);

    /// <summary>Описание сервиса читается по https:// (если адрес задан с http:// — по нему).</summary>
    private async Task<SoapService> ServiceAsync(string address, string operation, SupplierApiLog log, CancellationToken cancel)
    {
        var server = ServerFor(address);
        // Configured http reads the WSDL over http and every other scheme over https, so exactly
        // one attempt is made.
        var schemes = server.Scheme == "http" ? new[] { "http" } : new[] { "https" };
        ServiceException? last = null;

        foreach (var scheme in schemes)
        {
            var wsdlUri = new Uri($"{scheme}://{server.Authority}/service/v2.1/{operation}?wsdl");
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, wsdlUri);
                var wsdl = await http.SendAsync(request, Name, cancel);
                log.Add($"Описание сервиса {wsdlUri}", wsdl);
                // Parse failures from ReadWsdl are ServiceException too, so they are logged and
                // rethrown like transport failures.
                return ReadWsdl(wsdl, wsdlUri, operation);
            }
            catch (ServiceException e)
            {
                log.Add($"Не получилось ({wsdlUri})", e.Message);
                last = e;
            }
        }
        throw last ?? new ServiceException("Росско: не удалось получить описание сервиса.");
    }

    /// <summary>Адрес, SOAPAction и состав запроса — из WSDL сервиса, в виде document или rpc</summary>
    internal static SoapService ReadWsdl(string wsdl, Uri wsdlUri, string operation)
    {
        // Created up front and thrown both for text that is not XML and for XML whose root is not
        // wsdl:definitions.
        var lost = new ServiceException(
            $"Росско: по адресу {wsdlUri.Host} нет сервиса {operation} (ответ — не описание SOAP-сервиса). " +
            $"Адрес API — {DefaultAddress}. Подробности — в журнале обмена.");

        XDocument definition;
        try { definition = XDocument.Parse(wsdl); }
        catch (XmlException) { throw lost; }

        // Covers WSDL 1.1, XML Schema, and both the SOAP 1.1 and SOAP 1.2 binding namespaces, so
        // either binding flavour is read.
        XNamespace wsdlNs = "http://schemas.xmlsoap.org/wsdl/";
        var xs = (XNamespace)"http://www.w3.org/2001/XMLSchema";
        var soapBindings = new[] { "http://schemas.xmlsoap.org/wsdl/soap/", "http://schemas.xmlsoap.org/wsdl/soap12/" };

        // Не WSDL — значит, по этому адресу отвечает что-то другое
        if (definition.Root is not { } root || root.Name != wsdlNs + "definitions")
            throw lost;

        // Matches an element by local name in either SOAP binding namespace, for address,
        // operation, binding and body.
        bool is_(XElement e, string name) => e.Name.LocalName == name && soapBindings.Contains(e.Name.NamespaceName);
        var targetNamespace = (string?)root.Attribute("targetNamespace") ?? "";

        // Адрес в WSDL может быть записан относительным — дополняем по адресу, по которому его читали
        var tag = definition.Descendants().FirstOrDefault(e => is_(e, "address"));
        var location = (string?)tag?.Attribute("location");
        var endpoint = location is not null && Uri.TryCreate(wsdlUri, location, out var resolved)
            ? resolved : new Uri(wsdlUri.GetLeftPart(UriPartial.Path));
        if (wsdlUri.Scheme == "https" && endpoint.Scheme == "http" && endpoint.Host == wsdlUri.Host)
            endpoint = new UriBuilder(endpoint) { Scheme = "https", Port = -1 }.Uri;

        // Привязка операции: SOAPAction и вид запроса
        var operationElement = definition.Descendants(wsdlNs + "binding").Elements(wsdlNs + "operation")
            .FirstOrDefault(o => (string?)o.Attribute("name") == operation);
        // The soap:operation element under the wsdl binding's operation carries soapAction and
        // possibly a style.
        var binding = operationElement?.Elements().FirstOrDefault(e => is_(e, "operation"));
        var action = (string?)binding?.Attribute("soapAction") ?? "";
        // Style comes from the operation, then from the first soap:binding, then defaults to
        // "document".
        var style = (string?)binding?.Attribute("style")
            ?? (string?)definition.Descendants().FirstOrDefault(e => is_(e, "binding"))?.Attribute("style") ?? "document";

        // All xs:schema elements anywhere in the WSDL, usually those under wsdl:types, are
        // searched together.
        var schemas = definition.Descendants(xs + "schema").ToList();

        // Looks only at top-level schema children, matching the local part of the name and
        // ignoring the prefix's namespace; a null name gives null.
        XElement? find(XName kind, string? qualified) => qualified is null ? null
            : schemas.SelectMany(s => s.Elements(kind)).FirstOrDefault(e => (string?)e.Attribute("name") == LocalPart(qualified));

        // Follows a ref to its declaration, then takes an inline or named complexType. It keeps
        // only xs:element descendants whose nearest complexType is that type, so elements of
        // nested anonymous types belong to their own child instead. Sequence, choice and all
        // contents are all included.
        List<XElement> members(XElement? declared)
        {
            if (declared is null) return new List<XElement>();
            if ((string?)declared.Attribute("ref") is { } reference)
                declared = find(xs + "element", reference) ?? declared;

            var type = declared.Name == xs + "complexType"
                ? declared : declared.Element(xs + "complexType") ?? find(xs + "complexType", (string?)declared.Attribute("type"));
            return type?.Descendants(xs + "element").Where(e => e.Ancestors(xs + "complexType").First() == type).ToList()
                ?? new List<XElement>();
        }

        // Builds SoapNodes recursively. maxOccurs values such as "unbounded" or "20" mark a node
        // as repeated, while missing, "0" or "1" do not. Recursion stops at depth 6, where
        // children are left empty, which bounds self-referencing types. Nameless entries are
        // dropped.
        List<SoapNode> nodes(IEnumerable<XElement> elements, int depth) => elements.Select(e =>
        {
            var name = (string?)e.Attribute("name") ?? LocalPart((string?)e.Attribute("ref")) ?? "";
            var occurs = (string?)e.Attribute("maxOccurs");
            return new SoapNode(name, occurs is not null and not "0" and not "1",
                depth < 6 ? nodes(members(e), depth + 1) : new List<SoapNode>());
        }).Where(n => n.Name.Length > 0).ToList();

        // Поля запроса лежат либо прямо в элементе запроса, либо в единственном вложенном — тогда он и есть обёртка
        (string?, List<string>) unwrap(List<XElement> top)
        {
            // If the top level has no KEY1 but exactly one element whose members include KEY1,
            // that element is the wrapper and the field names come from inside it. Otherwise the
            // top-level names are used, without a wrapper.
            if (!HasKeys(top) && top.Count == 1 && members(top[0]) is { } inner && HasKeys(inner))
                return ((string?)top[0].Attribute("name"), inner.Select(e => ((string?)e.Attribute("name"))!).ToList());
            return (null, top.Select(e => (string?)e.Attribute("name")).OfType<string>().ToList());
        }

        // Operation to input message chain: the portType operation names a message, its prefix is
        // stripped, and the parts of that message describe the request.
        var portType = definition.Descendants(wsdlNs + "portType").Elements(wsdlNs + "operation")
            .FirstOrDefault(o => (string?)o.Attribute("name") == operation);
        var messageName = LocalPart((string?)portType?.Element(wsdlNs + "input")?.Attribute("message"));
        var message = definition.Descendants(wsdlNs + "message").FirstOrDefault(m => (string?)m.Attribute("name") == messageName);
        var parts = message?.Elements(wsdlNs + "part").ToList() ?? new List<XElement>();

        // RPC: в теле вызов с именем операции, в нём — части сообщения
        if (style == "rpc")
        {
            // In rpc style the namespace comes from soap:body on the binding's input when present,
            // else from the WSDL targetNamespace.
            var wrapper = operationElement?.Element(wsdlNs + "input")?.Elements().FirstOrDefault(e => is_(e, "body"));
            var request = XName.Get(operation, (string?)wrapper?.Attribute("namespace") ?? targetNamespace);

            // Each part becomes a node whose children come from its complexType, starting at depth
            // 1.
            var tree = parts.Select(p => new SoapNode((string?)p.Attribute("name") ?? "", false,
                nodes(members(find(xs + "complexType", (string?)p.Attribute("type"))), 1))).Where(n => n.Name.Length > 0).ToList();
            // Same wrapper rule as unwrap, applied to message parts: a single part without KEY1
            // whose type has members is the wrapper.
            if (!HasKeys(parts) && parts.Count == 1
                && members(find(xs + "complexType", (string?)parts[0].Attribute("type"))) is { Count: > 0 } nested)
                return new SoapService(endpoint, action, request, (string?)parts[0].Attribute("name"),
                    false, nested.Select(e => ((string?)e.Attribute("name"))!).ToList(), tree);
            return new SoapService(endpoint, action, request, null, false,
                parts.Select(p => (string?)p.Attribute("name")).OfType<string>().ToList(), tree);
        }

        // Документный вид: запрос — элемент схемы, на который ссылается часть сообщения
        var requestName = XName.Get(operation, targetNamespace);
        // The first part's element attribute names the request element. Its prefix is resolved
        // through the namespaces in scope at the part, falling back to targetNamespace when the
        // prefix is absent, at position 0 or unknown.
        var element = (string?)parts.FirstOrDefault()?.Attribute("element");
        if (element is not null)
        {
            var colon = element.IndexOf(':');
            var ids = colon <= 0 ? targetNamespace : parts[0].GetNamespaceOfPrefix(element[..colon])?.NamespaceName ?? targetNamespace;
            requestName = XName.Get(element[(colon + 1)..], ids);
        }
        // Children are qualified only when the schema whose targetNamespace equals the request
        // namespace declares elementFormDefault="qualified".
        var qualified = schemas.FirstOrDefault(s => (string?)s.Attribute("targetNamespace") == requestName.NamespaceName)
            ?.Attribute("elementFormDefault")?.Value == "qualified";
        // The element is found by local name only, so the namespace in requestName does not affect
        // the lookup.
        var top = members(find(xs + "element", requestName.LocalName));
        var (wrapperName, names) = unwrap(top);
        // Document style keeps both the flat field names and the full tree, starting at depth 0,
        // so either envelope builder can be used.
        return new SoapService(endpoint, action, requestName, wrapperName, qualified, names, nodes(top, 0));
    }

    /// <summary>Полное имя в описании записано как <c>p2:GetOrders</c> — нужно только имя без пространства имён</summary>
    private static string? LocalPart(string? qualified) => qualified?[(qualified.IndexOf(':') + 1)..];

    /// <summary>Состояние позиции по коду Росско: название, отменена ли, закрыта ли</summary>
    private static (string, bool?, bool) PartStatus(int code) => code switch
    {
        0 => ("Ждёт подтверждения", false, false),
        1 => ("Комплектуется", false, false),
        2 => ("Отгружено", false, true),
        3 => ("Готово к отгрузке", false, false),
        5 => ("Ожидаем поступление", false, false),
        6 => ("На складе филиала", false, false),
        7 => ("Нет в наличии", true, false),
        8 => ("Отменён клиентом", true, false),
        9 => ("Просрочен", true, false),
        31 => ("Ожидаем товар на складе", false, false),
        32 => ("Возврат на согласовании", true, false),
        33 => ("Товар на экспертизе", true, false),
        34 => ("Возврат отклонён", false, true),
        35 => ("Возврат частично отклонён", false, true),
        36 => ("Товар возвращён", true, false),
        >= 37 and <= 40 => ($"Возврат (код {code})", true, false),
        _ => ($"Статус {code}", null, false),
    };

    /// <summary>
    /// The first leaf named success anywhere in the document decides the outcome. An absent flag
    /// passes, "true" (any case) or "1" passes, and anything else throws with the response's
    /// message when it has one.
    /// </summary>
    private static XDocument Checked(string xml)
    {
        var document = Parsed(xml);
        var success = Value(document.Root!, "success");
        if (success is not null && !success.Equals("true", StringComparison.OrdinalIgnoreCase) && success != "1")
            throw new ServiceException("Росско: " + (Value(document.Root!, "message") is { Length: > 0 } message
                ? message : "запрос не выполнен (ключи верные?)."));
        return document;
    }

    /// <summary>
    /// Order elements are compound elements named Order or direct children of OrdersList. Only the
    /// outermost are kept, so a nested order-like element is not parsed twice, and orders without a
    /// number are dropped.
    /// </summary>
    internal static List<SupplierOrder> ParseOrders(string xml)
    {
        static bool isOrder(XElement e) => Is(e, "Order") || e.Parent is { } parent && Is(parent, "OrdersList");
        return Checked(xml).Descendants()
            .Where(e => e.HasElements && isOrder(e))
            .Where(e => !e.Ancestors().Any(isOrder))
            .Select(ParseOrder).Where(o => o.Number.Length > 0).ToList();
    }

    private static SupplierOrder ParseOrder(XElement order)
    {
        // Lines are compound elements named Part or children of parts or PartsList. The filter
        // below keeps only those with no other line element between them and the order.
        var parts = order.Descendants().Where(e => e.HasElements
            && (Is(e, "Part") || e.Parent is { } parent && (Is(parent, "parts") || Is(parent, "PartsList")))).Distinct().ToList();
        var lines = parts.Where(p => !p.Ancestors().TakeWhile(a => a != order).Any(parts.Contains))
            .Select(ParsePart).OfType<SupplierOrderLine>().ToList();
        var statuses = lines.Select(l => l.Status).OfType<string>().Distinct().ToList();
        // A non-numeric status_name or status on the order wins. Otherwise the distinct line
        // statuses are used: one gives itself, several are joined with ", ", and none gives null.
        var status = Field(order, "status_name", "status") is { } named && !int.TryParse(named, out _) ? named
            : statuses.Count == 1 ? statuses[0] : statuses.Count > 1 ? string.Join(", ", statuses) : null;
        return new SupplierOrder(Field(order, NumberNames) ?? "", SupplierParsing.Date(Field(order, DateNames)), status, lines, null, 0, 0);
    }

    /// <summary>
    /// Returns null, which the caller filters out, when the article is missing or blank or the
    /// parsed quantity is zero or less.
    /// </summary>
    private static SupplierOrderLine? ParsePart(XElement part)
    {
        var article = Field(part, "partnumber", "part_number", "article", "artikul", "number");
        if (string.IsNullOrWhiteSpace(article)) return null;

        var quantity = SupplierParsing.Quantity(Field(part, "count", "quantity", "qty")) ?? 0;
        if (quantity <= 0) return null;

        // Without a unit price the price is derived from the line sum as sum × 1000 / quantity,
        // rounded to even. A sum of 3000 with a quantity of 2000 gives 1500, and no sum gives 0.
        var price = SupplierParsing.Kopecks(Field(part, "price", "cost"))
            ?? (SupplierParsing.Kopecks(Field(part, "sum", "total_price")) is { } sum ? (long)Math.Round(sum * 1000m / quantity) : 0);
        var code = Field(part, "status");
        // Numeric codes go through PartStatus. Other text is used as the status with cancellation
        // unknown and not done, and a missing status gives null.
        var (status, cancelled, done) = int.TryParse(code, out var number) ? PartStatus(number) : (code, (bool?)null, false);
        // The display name falls back to the article when no name, title or description leaf
        // exists.
        return new SupplierOrderLine(article.Trim(), Field(part, "brand", "manufacturer", "producer")?.Trim(),
            Field(part, "name", "title", "description")?.Trim() ?? article.Trim(), quantity, price, status, cancelled, done, null);
    }

    /// <summary>
    /// Any element whose local name contains "cross" or "analog" marks an analogue section, which
    /// search parsing skips with everything under it.
    /// </summary>
    private static bool IsCrosses(XElement e) =>
        e.Name.LocalName.Contains("cross", StringComparison.OrdinalIgnoreCase) || e.Name.LocalName.Contains("analog", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A part is a compound element with an article leaf but no direct price leaf, outside any
    /// analogue section. An element with both would count as an offer instead.
    /// </summary>
    internal static List<SupplierPart> ParseSearch(string xml)
    {
        var document = Checked(xml);
        var parts = document.Descendants()
            .Where(e => e.HasElements && Field(e, "partnumber", "part_number", "article") is not null && Field(e, "price") is null)
            .Where(e => !e.AncestorsAndSelf().Any(IsCrosses)).ToList();

        var result = new List<SupplierPart>();
        foreach (var part in parts)
        {
            // Offers are compound descendants with a price leaf, excluding those under an analogue
            // section or under another part nested inside this one; the a != e test keeps the
            // offer itself from counting as a nested part.
            var offers = part.Descendants()
                .Where(e => e.HasElements && Field(e, "price") is not null)
                .Where(e => !e.AncestorsAndSelf().TakeWhile(a => a != part).Any(a => IsCrosses(a) || a != e && parts.Contains(a)))
                .Select(ParseOffer).OfType<SupplierOffer>().ToList();
            // The article is non-null because the filter above required it.
            result.Add(new SupplierPart(Field(part, "partnumber", "part_number", "article")!.Trim(),
                Field(part, "brand", "manufacturer")?.Trim(), Field(part, "name", "title", "description")?.Trim(), offers));
        }
        return result;
    }

    private static SupplierOffer? ParseOffer(XElement stock)
    {
        // Offers with a missing, unparsable, zero or negative price are skipped.
        if (SupplierParsing.Kopecks(Field(stock, "price")) is not { } price || price <= 0) return null;

        var date = Field(stock, "deliveryStart", "delivery_start", "delivery_date", "date");
        // An offer flagged extra "1" whose deliveryStart leaf is present but blank is skipped.
        if (Field(stock, "extra")?.Trim() == "1" && Field(stock, "deliveryStart") is { } start && start.Trim().Length == 0)
            return null;

        var days = Field(stock, "delivery", "delivery_days", "deliverydays", "days", "term") is { } term
            && int.TryParse(term.Trim(), out var parsed) ? parsed : (int?)null;
        // Multiplicity defaults to one unit when it is absent or not positive.
        var multiple = SupplierParsing.Quantity(Field(stock, "multiplicity", "kratnost", "min_count")) is { } m && m > 0
            ? m : Qty.FromUnits(1m);
        // Type "2" marks a defective offer; its description gets "некондиция" in front, or is just
        // that word when empty.
        var defective = Field(stock, "type")?.Trim() == "2";
        var description = Field(stock, "description", "name", "stock_name", "title")?.Trim();
        if (defective)
            description = string.IsNullOrEmpty(description) ? "некондиция" : "некондиция, " + description;

        // A missing stock id becomes an empty string; the id is what CheckoutAsync later sends as
        // "stock".
        return new SupplierOffer(Field(stock, "id", "stock_id", "stockid", "stock")?.Trim() ?? "", price,
            SupplierParsing.Quantity(Field(stock, "count", "quantity", "available", "qty")), days,
            SupplierParsing.Date(date), multiple, description, defective);
    }

    /// <summary>
    /// Items are compound elements with an id leaf and no ancestor that has one, so nested records
    /// are not counted separately. Each list keeps only the first entry for any id.
    /// </summary>
    internal static SupplierCheckoutLists ParseLists(string xml)
    {
        var document = Checked(xml);
        var kinds = new[] { "address", "requisite", "company", "payment", "deliver" };
        var lists = kinds.ToDictionary(k => k, _ => new List<SupplierChoice>());

        foreach (var item in document.Descendants().Where(e => e.HasElements && Field(e, "id") is not null))
        {
            if (item.Ancestors().Any(a => Field(a, "id") is not null)) continue;

            // The kind is taken from the element's own name, then its parent, then its
            // grandparent. For each name the first kind word it contains wins in array order, so
            // "deliveryaddress" counts as address and "companies" as company.
            var kind = item.AncestorsAndSelf().Take(3).Select(a => a.Name.LocalName.ToLowerInvariant()).ToList()
                .Select(n => kinds.FirstOrDefault(n.Contains)).FirstOrDefault(k => k is not null);
            if (kind is null) continue;
            // Company entries are merged into the requisite list.
            if (kind == "company") kind = "requisite";

            var id = Field(item, "id")!.Trim();
            // Addresses prefer a single address or name leaf over joining city, street, house and
            // office. A blank title becomes "№ " plus the id.
            var title = kind switch
            {
                "address" => Field(item, "address", "name", "title") ?? Joined(item, "city", "street", "house", "office"),
                "requisite" => Joined(item, "name", "requisite"),
                _ => Field(item, "name", "title", "text", "description"),
            };
            if (lists[kind].All(c => c.Id != id))
                lists[kind].Add(new SupplierChoice(id, string.IsNullOrWhiteSpace(title) ? "№ " + id : title.Trim()));
        }
        // Order of arguments: delivery methods, addresses, payments, requisites.
        return new SupplierCheckoutLists(lists["deliver"], lists["address"], lists["payment"], lists["requisite"]);
    }

    /// <summary>
    /// Trimmed, non-empty values are joined with ", "; only city and street present gives "city,
    /// street".
    /// </summary>
    private static string Joined(XElement item, params string[] names) =>
        string.Join(", ", names.Select(f => Field(item, f)?.Trim()).Where(v => !string.IsNullOrEmpty(v)));

    /// <summary>
    /// Uses Parsed instead of Checked so the item list is built before the success check, letting a
    /// failure message name the rejected items.
    /// </summary>
    internal static SupplierCheckoutResult ParseCheckout(string xml)
    {
        var document = Parsed(xml);
        var items = document.Descendants().Where(e => e.HasElements && Field(e, "partnumber") is not null)
            .Select(e => (Rejected: IsError(e), Item: new SupplierCheckoutItem(Field(e, "partnumber")!.Trim(), Field(e, "brand")?.Trim(),
                Field(e, "stock")?.Trim(), SupplierParsing.Quantity(Field(e, "count")), SupplierParsing.Kopecks(Field(e, "price")),
                Field(e, "message")?.Trim()))).ToList();
        // An item is rejected when its own name or its parent's contains "error".
        var rejected = items.Where(i => i.Rejected).Select(i => i.Item).ToList();
        var accepted = items.Where(i => !i.Rejected).Select(i => i.Item).ToList();
        // Each rejected item is listed as plain article plus brand, with the service's message
        // after a dash when present.
        var missing = rejected.Count == 0 ? null : "Не заказано: " + string.Join("; ", rejected.Select(r =>
            (SupplierParsing.PlainArticle(r.Article) + " " + r.Brand).Trim() + (r.Message is { Length: > 0 } m ? " — " + m : "")));

        // The message is read from the same parent as the first leaf success element.
        var successElement = document.Descendants().FirstOrDefault(e => Is(e, "success") && !e.HasElements);
        var message = successElement?.Parent is { } parent ? Field(parent, "message")?.Trim() : null;
        var success = successElement?.Value.Trim();
        // A false success throws with the message, or "заказ не принят", and the rejected items
        // joined with "; ".
        if (success is not null && !success.Equals("true", StringComparison.OrdinalIgnoreCase) && success != "1")
            throw new ServiceException("Росско: " + string.Join("; ",
                new[] { message is { Length: > 0 } ? message : "заказ не принят", missing }.OfType<string>()));

        // Order numbers are non-empty leaves named order_id, orderid, order_number or ordernumber,
        // or id/number leaves under a parent whose name contains "order"; duplicates are removed.
        var numbers = document.Descendants().Where(e => !e.HasElements && e.Value.Trim().Length > 0
                && (Is(e, "order_id") || Is(e, "orderid") || Is(e, "order_number") || Is(e, "ordernumber")
                    || (Is(e, "id") || Is(e, "number")) && e.Parent is { } p && p.Name.LocalName.Contains("order", StringComparison.OrdinalIgnoreCase)))
            .Select(e => e.Value.Trim()).Distinct().ToList();
        // Even when success is true, a response without any order number is treated as a failure.
        if (numbers.Count == 0)
            throw new ServiceException("Росско не прислал номер заказа"
                + (missing is not null ? " (" + missing + ")" : message is { Length: > 0 } ? ": " + message : "")
                + ". Проверьте заказ в кабинете Росско; подробности — в журнале обмена.");

        // Every child of each DeliveryCost element is summed in kopecks, with unparsable values
        // counted as 0.
        var delivery = document.Descendants().Where(e => Is(e, "DeliveryCost")).Elements()
            .Sum(e => SupplierParsing.Kopecks(e.Value) ?? 0);
        // The note joins the message, the rejected list and the delivery cost with ". ", skipping
        // absent parts.
        var note = string.Join(". ", new[]
        {
            message is { Length: > 0 } ? message : null, missing, delivery > 0 ? "Доставка " + Money.FormatRub(delivery) : null,
        }.OfType<string>());
        // Accepted items are passed as null when none were accepted; the rejected list is always a
        // list, possibly empty.
        return new SupplierCheckoutResult(numbers, note.Length == 0 ? null : note, accepted.Count > 0 ? accepted : null, rejected, delivery);
    }

    /// <summary>
    /// Non-XML text and any element named Fault anywhere both become ServiceException; the fault
    /// text is faultstring, or the whole Fault text when that leaf is missing.
    /// </summary>
    private static XDocument Parsed(string xml)
    {
        XDocument document;
        try { document = XDocument.Parse(xml); }
        catch (XmlException)
        {
            throw new ServiceException("Росско: ответ не похож на ответ сервиса (это не XML). Подробности — в журнале обмена.");
        }
        if (document.Descendants().FirstOrDefault(e => e.Name.LocalName == "Fault") is { } fault)
            throw new ServiceException("Росско: " + (Value(fault, "faultstring") ?? fault.Value).Trim());
        return document;
    }

    /// <summary>
    /// Case-insensitive ordinal comparison used when matching WSDL node names against value and
    /// list keys.
    /// </summary>
    private static bool Same(string one, string other) => string.Equals(one, other, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compares only the local name, ignoring namespace and case.
    /// </summary>
    private static bool Is(XElement e, string name) => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>Значение первого найденного простого поля из перечисленных</summary>
    private static string? Field(XElement parent, params string[] names)
    {
        // Names are tried in priority order against direct leaf children only. An empty leaf
        // returns "" rather than null, so the next name is not tried.
        foreach (var name in names)
            if (parent.Elements().FirstOrDefault(e => Is(e, name) && !e.HasElements) is { } field)
                return field.Value;
        return null;
    }

    /// <summary>
    /// Searches the whole subtree, root included, and returns the first leaf with that name in
    /// document order.
    /// </summary>
    private static string? Value(XElement root, string name) =>
        root.DescendantsAndSelf().FirstOrDefault(e => Is(e, name) && !e.HasElements)?.Value;

    /// <summary>Среди элементов есть поле ключа KEY1</summary>
    internal static bool HasKeys(IEnumerable<XElement> elements) =>
        elements.Any(e => string.Equals((string?)e.Attribute("name"), "KEY1", StringComparison.OrdinalIgnoreCase));

    /// <summary>Позиция лежит в разделе ошибок ответа</summary>
    internal static bool IsError(XElement item) =>
        item.AncestorsAndSelf().Take(2).Any(a => a.Name.LocalName.Contains("error", StringComparison.OrdinalIgnoreCase));
}
