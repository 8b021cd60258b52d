// Стенд поставщиков: SOAP-сервис цен Автопитера (v2/price, пространство http://www.autopiter.ru/) — вход (Authorization)
// ставит куку сессии, без неё операции отвечают ошибкой авторизации; баланс, каталоги по номеру (FindCatalog), предложения
// каталога (GetPriceId), заказ (MakeOrderByItems), заказы за период (GetInvoiceOrderByDateTime) и их позиции (GetFullInvoiceOrder).
using System.Globalization;
using System.Xml.Linq;

namespace SupplierServer;

internal static class AutopiterApi
{
    public const string Path = "v2/price";
    private const string Session = "ASP.NET_SessionId";
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
    private static readonly XNamespace Ns = "http://www.autopiter.ru/";

    public static Reply Answer(Shop shop, Call call)
    {
        var operation = XDocument.Parse(call.Body).Descendants(Soap + "Body").Elements().First();
        string? Value(string name) => operation.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        var op = operation.Name.LocalName;
        if (op == "Authorization")
        {
            if (Value("UserID") != shop.Login || Value("Password") != shop.Password) return Envelope(op, "false");
            var token = Guid.NewGuid().ToString("N");
            shop.Tokens.Add(token);
            return Envelope(op, "true") with { Cookie = $"{Session}={token}; path=/" };
        }
        var session = call.Headers["Cookie"]?.Split(';').Select(c => c.Trim()).FirstOrDefault(c => c.StartsWith(Session + "=", StringComparison.Ordinal));
        if (session is null || !shop.Tokens.Contains(session[(Session.Length + 1)..]))
            return Fault("Пользователь не авторизован");
        return op switch
        {
            "GetBalanceDetails" => Envelope(op, E("BalanceTotal", "0.00"), E("OrderCredit", "50000.00"), E("IsBlock", "false"), E("IsManualBlock", "false")),
            "FindCatalog" => Envelope(op, shop.Find(Value("Number")).DistinctBy(i => (Shop.Key(i.Article), Shop.Key(i.Brand))).Select(i => E("SearchCatalogModel",
                E("ArticleId", i.Id), E("CatalogName", i.Brand), E("Name", i.Name), E("Number", i.Article)))),
            "GetPriceId" => Envelope(op, (int.TryParse(Value("ArticleId"), out var id) && shop.ItemById(id) is { } card ? shop.Find(card.Article, card.Brand) : [])
                .Select(i => E("PriceSearchModel", E("DetailUid", "U" + i.Id), E("Number", i.Article), E("CatalogName", i.Brand), E("Name", i.Name),
                    E("SalePrice", Number(i.Price)), E("NumberOfAvailable", i.Stock), E("MinNumberOfSales", 1), E("NumberOfDaysSupply", i.Days),
                    E("DeliveryDate", DateTime.Today.AddDays(i.Days).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)), E("Region", "Москва")))),
            "MakeOrderByItems" => Place(shop, operation),
            "GetInvoiceOrderByDateTime" => Envelope(op, shop.Orders
                .Where(o => o.Date >= DateTime.Parse(Value("DateStart")!, CultureInfo.InvariantCulture) && o.Date < DateTime.Parse(Value("DateFinish")!, CultureInfo.InvariantCulture))
                .Select(o => E("InvoiceModel", E("OrderNumber", o.Number), E("DateInvoice", Iso(o.Date))))),
            "GetFullInvoiceOrder" => Envelope(op, shop.OrderOf(Value("OrderNumber")) is { } order ? order.Lines.Select(l => E("OrderInformationItemModel",
                E("Number", l.Item.Article), E("CatalogName", l.Item.Brand), E("Name", l.Item.Name), E("OrderCount", l.Quantity), E("Price", Number(l.Price)),
                E("OrderDate", Iso(order.Date)), E("Status", E("Id", l.Cancelled ? 9 : l.Delivered ? 11 : 1), E("Name", l.Status)))) : null),
            _ => Fault("Нет операции " + op),
        };
    }

    /// <summary>Позиции ItemAddCartModel: по каждой — код ответа (0 — в заказе, 1 — нет позиции, 2 — мало на складе, 4 — другая цена).</summary>
    private static Reply Place(Shop shop, XElement operation)
    {
        var wanted = operation.Descendants().Where(e => e.Name.LocalName == "ItemAddCartModel").Select(e =>
        {
            string field(string name) => e.Elements().First(f => f.Name.LocalName == name).Value;
            var item = field("DetailUid") is { Length: > 1 } uid && int.TryParse(uid[1..], out var id) ? shop.ItemById(id) : null;
            return (Uid: field("DetailUid"), Item: item, Price: decimal.Parse(field("SalePrice"), CultureInfo.InvariantCulture), Quantity: int.Parse(field("Quantity"), CultureInfo.InvariantCulture));
        }).ToList();
        var order = shop.Place(wanted.Select(w => (w.Item?.Price == w.Price ? w.Item : null, w.Quantity)));
        return Envelope("MakeOrderByItems",
            order is null ? E("OrderNumber", new XAttribute(Xsi + "nil", "true")) : E("OrderNumber", order.Number),
            wanted.Select(w => E("ResponseCodeItemCart",
                E("Item", E("DetailUid", w.Uid), E("Number", w.Item?.Article), E("CatalogName", w.Item?.Brand), E("Quantity", w.Quantity), E("SalePrice", Number(w.Price))),
                E("ResponseCode", w.Item is null ? 1 : w.Item.Price != w.Price ? 4 : order?.Lines.Any(l => l.Item == w.Item) == true ? 0 : 2))));
    }

    private static XElement E(string name, params object?[] content) => new(Ns + name, content);

    private static string Number(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    private static string Iso(DateTime date) => date.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

    private static Reply Envelope(string op, params object?[] result) => new(200, new XElement(Soap + "Envelope",
        new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName), new XAttribute(XNamespace.Xmlns + "xsi", Xsi.NamespaceName),
        new XElement(Soap + "Body", E(op + "Response", E(op + "Result", result)))).ToString(), "text/xml");

    private static Reply Fault(string text) => new(500, new XElement(Soap + "Envelope",
        new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName), new XElement(Soap + "Body", new XElement(Soap + "Fault",
            new XElement("faultcode", "soap:Client"), new XElement("faultstring", text)))).ToString(), "text/xml");
}
