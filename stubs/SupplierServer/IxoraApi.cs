// Стенд поставщиков: веб-сервис Иксоры — ключ AuthCode, поиск по номеру (FindXML), заказы (GetOrdersXML), заказ (OrderXML).
using System.Globalization;
using System.Xml.Linq;

namespace SupplierServer;

internal static class IxoraApi
{
    public const string Prefix = "soap/ApiService.asmx/";

    public static Reply Answer(Shop shop, Call call)
    {
        var form = call.Method == "POST" ? call.Form : call.Query;
        if (form["AuthCode"] != shop.Password)
            return new(403, "Неверный AuthCode", "text/plain");
        return call.Path[Prefix.Length..] switch
        {
            "FindXML" => Xml(new XElement("ArrayOfDetailInfo", shop.Find(form["Number"], form["Maker"]).Select(i => new XElement("DetailInfo",
                new XElement("number", i.Article), new XElement("maker", i.Brand), new XElement("name", i.Name),
                new XElement("price", Number(i.Price)), new XElement("quantity", i.Stock), new XElement("days", i.Days),
                new XElement("orderreference", "R" + i.Id), new XElement("region", "Москва"))))),
            "GetOrdersXML" => Xml(new XElement("ArrayOfOrderInfo", shop.Orders.Select(View))),
            "OrderXML" => Place(shop, form),
            _ => Xml(new XElement("Result", new XElement("Error", "Нет такого метода")), 404),
        };
    }

    private static XElement View(Order order) => new("OrderInfo",
        new XElement("number", order.Number), new XElement("date", order.Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
        new XElement("status", order.Status),
        new XElement("Items", order.Lines.Select(l => new XElement("OrderItemInfo",
            new XElement("number", l.Item.Article), new XElement("maker", l.Item.Brand), new XElement("name", l.Item.Name),
            new XElement("quantity", l.Quantity), new XElement("price", Number(l.Price)), new XElement("status", l.Status)))));

    private static Reply Place(Shop shop, System.Collections.Specialized.NameValueCollection form)
    {
        var wanted = new List<(string Reference, Item? Item, int Quantity)>();
        for (var i = 0; form[$"OrderReference[{i}]"] is { } reference; i++)
            wanted.Add((reference, shop.ItemById(int.Parse(reference[1..], CultureInfo.InvariantCulture)), int.Parse(form[$"Quantity[{i}]"]!, CultureInfo.InvariantCulture)));
        var order = shop.Place(wanted.Select(w => (w.Item, w.Quantity)));
        return Xml(new XElement("OrderResult", order is null ? null : new XElement("OrderNumber", order.Number),
            wanted.Select(w => order?.Lines.FirstOrDefault(l => l.Item == w.Item) is { } line
                ? new XElement("OrderItemResult", new XElement("OrderReference", w.Reference), new XElement("Quantity", line.Quantity), new XElement("Price", Number(line.Price)))
                : new XElement("OrderItemResult", new XElement("OrderReference", w.Reference), new XElement("Error", "нет нужного количества")))));
    }

    private static string Number(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    private static Reply Xml(XElement root, int status = 200) => new(status, root.ToString(), "text/xml");
}
