// Стенд поставщиков: SOAP-сервисы Росско (service/v2.1/<операция>) — по GET «?wsdl» описание операции (document/literal),
// по POST ответ; ключи KEY1 и KEY2 в каждом запросе. Заказы (GetOrders, в том числе по номерам order_ids), способы
// доставки и оплаты (GetCheckoutDetails), поиск по артикулу со складами (GetSearch) и заказ (GetCheckout).
using System.Globalization;
using System.Xml.Linq;

namespace SupplierServer;

internal static class RosskoApi
{
    public const string Prefix = "service/v2.1/";
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Wsdl = "http://schemas.xmlsoap.org/wsdl/";
    private static readonly XNamespace WsdlSoap = "http://schemas.xmlsoap.org/wsdl/soap/";
    private static readonly XNamespace Xs = "http://www.w3.org/2001/XMLSchema";
    private static readonly XNamespace Ns = "http://api.rossko.ru/";

    /// <summary>Поля запроса после KEY1 и KEY2; у составного — свои поля, «*» — поле повторяется.</summary>
    private static readonly Dictionary<string, XElement[]> Requests = new()
    {
        ["GetOrders"] = [Member("limit"), Member("start_date"), Member("end_date"), Member("order_ids", Member("id*"))],
        ["GetCheckoutDetails"] = [],
        ["GetSearch"] = [Member("text"), Member("delivery_id"), Member("address_id")],
        ["GetCheckout"] = [Member("delivery", Member("delivery_id"), Member("address_id")), Member("payment", Member("payment_id"), Member("requisite_id")),
            Member("contact", Member("name"), Member("phone")), Member("delivery_parts"),
            Member("PARTS", Member("Part*", Member("partnumber"), Member("brand"), Member("stock"), Member("count")))],
    };

    public static Reply Answer(Shop shop, Call call)
    {
        var op = call.Path[Prefix.Length..];
        if (!Requests.ContainsKey(op))
            return new(404, "Нет такого сервиса", "text/plain");
        if (call.Method == "GET")
            return new(200, Description(op).ToString(), "text/xml");
        var request = XDocument.Parse(call.Body).Descendants(Soap + "Body").Elements().First();
        string? Value(string name) => request.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        if (Value("KEY1") != shop.Password || Value("KEY2") != shop.Password)
            return Result(op, E("success", "false"), E("message", "Неверная пара ключей KEY1 и KEY2"));
        return op switch
        {
            "GetOrders" => Result(op, E("success", "true"), E("OrdersList", Orders(shop, request, Value).Select(View))),
            "GetCheckoutDetails" => Result(op, E("success", "true"),
                E("DeliveryList", E("delivery", E("id", "1"), E("name", "Доставка"))),
                E("AddressList", E("address", E("id", "7"), E("address", "Москва, ул. Стендовая, 1"))),
                E("PaymentsList", E("payment", E("id", "1"), E("name", "Наличные")), E("payment", E("id", "2"), E("name", "Безналичный расчёт"))),
                E("RequisitesList", E("requisite", E("id", "A1"), E("name", "ООО «Клиент стенда»")))),
            "GetSearch" => Result(op, E("success", "true"), E("PartsList", shop.Find(Value("text"))
                .GroupBy(i => (Shop.Key(i.Article), Shop.Key(i.Brand))).Select(g => E("Part",
                    E("guid", "G" + g.First().Id), E("brand", g.First().Brand), E("partnumber", g.First().Article), E("name", g.First().Name),
                    E("stocks", g.Select(i => E("stock", E("id", "S" + i.Id), E("price", Number(i.Price)), E("count", i.Stock),
                        E("multiplicity", 1), E("type", 1), E("delivery", i.Days), E("extra", 0), E("description", "Склад " + i.Id),
                        E("deliveryStart", DateTime.Today.AddDays(i.Days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))))))))),
            _ => Place(shop, request),
        };
    }

    /// <summary>По номерам из order_ids, иначе — с start_date по end_date, не больше limit.</summary>
    private static IEnumerable<Order> Orders(Shop shop, XElement request, Func<string, string?> value)
    {
        var ids = request.Descendants().Where(e => e.Name.LocalName == "id").Select(e => e.Value.Trim()).ToList();
        if (ids.Count > 0) return shop.Orders.Where(o => ids.Contains(o.Number));
        var from = DateTime.TryParse(value("start_date"), CultureInfo.InvariantCulture, out var start) ? start : DateTime.MinValue;
        var to = DateTime.TryParse(value("end_date"), CultureInfo.InvariantCulture, out var end) ? end : DateTime.MaxValue.Date;
        return shop.Orders.Where(o => o.Date.Date >= from && o.Date.Date <= to).OrderByDescending(o => o.Date)
            .Take(int.TryParse(value("limit"), out var limit) ? limit : 100);
    }

    private static XElement View(Order order) => E("Order", E("id", order.Number),
        E("created_date", order.Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
        E("parts", order.Lines.Select(l => E("part", E("partnumber", l.Item.Article), E("brand", l.Item.Brand), E("name", l.Item.Name),
            E("count", l.Quantity), E("price", Number(l.Price)), E("status", l.Cancelled ? 8 : l.Delivered ? 2 : 1)))));

    /// <summary>Позиции PARTS/Part: заказывается то, чего хватает; остальное — в ItemsErrorList.</summary>
    private static Reply Place(Shop shop, XElement request)
    {
        var wanted = request.Descendants().Where(e => e.Name.LocalName == "Part").Select(p =>
        {
            string? field(string name) => p.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
            var id = field("stock") is { Length: > 1 } stock && int.TryParse(stock[1..], out var n) ? n : 0;
            return (Item: shop.ItemById(id), Article: field("partnumber"), Brand: field("brand"), Stock: field("stock"),
                Count: int.TryParse(field("count"), out var count) ? count : 0);
        }).ToList();
        var order = shop.Place(wanted.Select(w => (w.Item, w.Count)));
        var taken = wanted.Where(w => order?.Lines.Any(l => l.Item == w.Item) == true).ToList();
        XElement item(string name, (Item? Item, string? Article, string? Brand, string? Stock, int Count) w, params object[] more) =>
            E(name, E("partnumber", w.Article), E("brand", w.Brand), E("stock", w.Stock), E("count", w.Count), more);
        return Result("GetCheckout", E("success", order is null ? "false" : "true"), order is null ? E("message", "Заказ не создан") : null,
            E("OrderIDS", order is null ? null : E("id", order.Number)),
            E("ItemsList", taken.Select(w => item("Item", w, E("price", Number(w.Item!.Price))))),
            E("ItemsErrorList", wanted.Except(taken).Select(w => item("ItemError", w, E("message", "Нет нужного количества")))));
    }

    /// <summary>WSDL одной операции: запрос — элемент схемы, адрес — сама операция рядом с описанием.</summary>
    private static XElement Description(string op) => new(Wsdl + "definitions",
        new XAttribute("targetNamespace", Ns.NamespaceName), new XAttribute(XNamespace.Xmlns + "wsdl", Wsdl.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "soap", WsdlSoap.NamespaceName), new XAttribute(XNamespace.Xmlns + "xs", Xs.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "tns", Ns.NamespaceName),
        new XElement(Wsdl + "types", new XElement(Xs + "schema", new XAttribute("targetNamespace", Ns.NamespaceName),
            new XAttribute("elementFormDefault", "qualified"), Member(op, [Member("KEY1"), Member("KEY2"), .. Requests[op]]))),
        new XElement(Wsdl + "message", new XAttribute("name", op + "In"),
            new XElement(Wsdl + "part", new XAttribute("name", "parameters"), new XAttribute("element", "tns:" + op))),
        new XElement(Wsdl + "portType", new XAttribute("name", op + "Port"),
            new XElement(Wsdl + "operation", new XAttribute("name", op), new XElement(Wsdl + "input", new XAttribute("message", "tns:" + op + "In")))),
        new XElement(Wsdl + "binding", new XAttribute("name", op + "Binding"), new XAttribute("type", "tns:" + op + "Port"),
            new XElement(WsdlSoap + "binding", new XAttribute("style", "document"), new XAttribute("transport", "http://schemas.xmlsoap.org/soap/http")),
            new XElement(Wsdl + "operation", new XAttribute("name", op), new XElement(WsdlSoap + "operation", new XAttribute("soapAction", Ns.NamespaceName + op)))),
        new XElement(Wsdl + "service", new XAttribute("name", op), new XElement(Wsdl + "port", new XAttribute("name", op + "Port"),
            new XAttribute("binding", "tns:" + op + "Binding"), new XElement(WsdlSoap + "address", new XAttribute("location", op)))));

    private static XElement Member(string name, params XElement[] members) => new(Xs + "element",
        new XAttribute("name", name.TrimEnd('*')), name.EndsWith('*') ? new XAttribute("maxOccurs", "unbounded") : null,
        members.Length == 0 ? new XAttribute("type", "xs:string") : new XElement(Xs + "complexType", new XElement(Xs + "sequence", members)));

    private static XElement E(string name, params object?[] content) => new(Ns + name, content);

    private static string Number(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    private static Reply Result(string op, params object?[] content) => new(200, new XElement(Soap + "Envelope",
        new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName), new XAttribute(XNamespace.Xmlns + "ns1", Ns.NamespaceName),
        new XElement(Soap + "Body", E(op + "Response", E(op[3..] + "Result", content)))).ToString(), "text/xml");
}
