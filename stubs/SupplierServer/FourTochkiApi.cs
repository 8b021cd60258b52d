// Стенд поставщиков: SOAP-сервис 4tochki (WCF/ClientService.svc) — логин и пароль в каждом вызове; Ping, склады
// (GetWarehouses) и подбор шин по размеру (GetFindTyre): предложения одного товара по складам, срок — по складу.
using System.Globalization;
using System.Xml.Linq;

namespace SupplierServer;

internal static class FourTochkiApi
{
    public const string Path = "WCF/ClientService.svc";
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Tns = "Wcf.ClientService.Client.WebAPI.TS3";

    public static Reply Answer(Shop shop, Call call)
    {
        var operation = XDocument.Parse(call.Body).Descendants(Soap + "Body").Elements().First();
        string? Field(string name) => operation.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        var known = Field("login") == shop.Login && Field("password") == shop.Password;
        var op = operation.Name.LocalName;
        if (op == "Ping") return Envelope(op, known ? "true" : "false");
        if (!known) return Envelope(op, new XElement(Tns + "error", new XElement(Tns + "code", "1"), new XElement(Tns + "comment", "Неверный логин или пароль")));
        return op switch
        {
            "GetWarehouses" => Envelope(op, new XElement(Tns + "warehouses", shop.Catalog.Select(i => new XElement(Tns + "WarehouseInfo",
                new XElement(Tns + "id", i.Id), new XElement(Tns + "name", "Склад " + i.Id), new XElement(Tns + "logisticDays", i.Days))))),
            "GetFindTyre" => Envelope(op, new XElement(Tns + "price_rest_list",
                shop.Catalog.Where(i => i.Size == $"{Field("width_min")}/{Field("height_min")}R{Field("diameter_min")}")
                    .GroupBy(i => (i.Article, i.Brand)).Select(g => new XElement(Tns + "TyrePriceRest",
                        new XElement(Tns + "code", g.Key.Article), new XElement(Tns + "marka", g.Key.Brand), new XElement(Tns + "model", g.First().Name),
                        new XElement(Tns + "name", $"{g.Key.Brand} {g.First().Name} {g.First().Size}"), new XElement(Tns + "season", "w"),
                        new XElement(Tns + "whpr", g.Select(i => new XElement(Tns + "wh_price_rest", new XElement(Tns + "wrh", i.Id),
                            new XElement(Tns + "price", i.Price.ToString(CultureInfo.InvariantCulture)), new XElement(Tns + "rest", i.Stock)))))))),
            _ => new(500, new XElement(Soap + "Envelope", new XElement(Soap + "Body", new XElement(Soap + "Fault",
                new XElement("faultstring", "Нет операции " + op)))).ToString(), "text/xml"),
        };
    }

    private static Reply Envelope(string operation, object result) => new(200, new XElement(Soap + "Envelope",
        new XAttribute(XNamespace.Xmlns + "s", Soap.NamespaceName),
        new XElement(Soap + "Body", new XElement(Tns + (operation + "Response"), new XElement(Tns + (operation + "Result"), result)))).ToString(), "text/xml");
}
