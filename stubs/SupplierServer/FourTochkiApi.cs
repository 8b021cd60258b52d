// Стенд поставщиков: SOAP-сервис 4tochki (WCF/ClientService.svc) — логин и пароль в каждом вызове; Ping, склады
// (GetWarehouses), подбор шин по размеру (GetFindTyre) и дисков по присланным параметрам (GetFindDisk), предложения
// по кодам (GetGoodsPriceRestByCode): предложения одного товара по складам, срок — по складу; карточки товаров
// (GetGoodsInfo), заказ (CreateOrder), заказы за период или по номерам (GetOrderList), заказ с позициями (GetOrderInfo)
// и названия статусов (GetStatusList).
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SupplierServer;

internal static class FourTochkiApi
{
    public const string Path = "WCF/ClientService.svc";
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Tns = "Wcf.ClientService.Client.WebAPI.TS3";

    /// <summary>Статусы заказа: в работе, выдан, отменён.</summary>
    private static readonly Dictionary<int, string> Statuses = new() { [1] = "В работе", [10] = "Выдан", [11] = "Отменён" };

    /// <summary>Размер диска вида «6.5x16 5x114.3 ET45 D60.1»: ширина, диаметр, крепёж, вылет и центральное отверстие.</summary>
    private static readonly Regex DiskSize = new(@"^(?<width>[\d.]+)x(?<diameter>[\d.]+) (?<bolts_count>\d+)x(?<bolts_spacing>[\d.]+) ET(?<et>-?[\d.]+) D(?<dia>[\d.]+)$");

    public static Reply Answer(Shop shop, Call call)
    {
        var operation = XDocument.Parse(call.Body).Descendants(Soap + "Body").Elements().First();
        string? Field(string name) => operation.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        // Списки кодов и номеров заказов приходят элементами string.
        var strings = operation.Descendants().Where(e => e.Name.LocalName == "string").Select(e => e.Value).ToList();
        // Параметр диска — в пределах присланных name_min и name_max.
        bool Within(Group value) => decimal.Parse(value.Value, CultureInfo.InvariantCulture) is var v
            && (Field(value.Name + "_min") is not { } min || v >= decimal.Parse(min, CultureInfo.InvariantCulture))
            && (Field(value.Name + "_max") is not { } max || v <= decimal.Parse(max, CultureInfo.InvariantCulture));
        var known = Field("login") == shop.Login && Field("password") == shop.Password;
        var op = operation.Name.LocalName;
        if (op == "Ping") return Envelope(op, known ? "true" : "false");
        if (!known) return Envelope(op, new XElement(Tns + "error", new XElement(Tns + "code", "1"), new XElement(Tns + "comment", "Неверный логин или пароль")));
        return op switch
        {
            "GetWarehouses" => Envelope(op, new XElement(Tns + "warehouses", shop.Catalog.Select(i => new XElement(Tns + "WarehouseInfo",
                new XElement(Tns + "id", i.Id), new XElement(Tns + "name", "Склад " + i.Id), new XElement(Tns + "logisticDays", i.Days))))),
            "GetFindTyre" => Envelope(op, new XElement(Tns + "price_rest_list", Rests("TyrePriceRest",
                shop.Catalog.Where(i => i.Size == $"{Field("width_min")}/{Field("height_min")}R{Field("diameter_min")}"), new XElement(Tns + "season", "w")))),
            "GetFindDisk" => Envelope(op, new XElement(Tns + "price_rest_list", Rests("DiskPriceRest",
                shop.Catalog.Where(i => DiskSize.Match(i.Size ?? "") is { Success: true } size && size.Groups.Values.Skip(1).All(Within))))),
            "GetGoodsPriceRestByCode" => Envelope(op, new XElement(Tns + "price_rest_list", Rests("price_rest", strings.SelectMany(c => shop.Find(c))))),
            "GetGoodsInfo" => Envelope(op, new XElement(Tns + "goodsList", strings.Select(c => shop.Find(c).FirstOrDefault()).OfType<Item>()
                .Select(i => new XElement(Tns + "GoodsContainer", new XElement(Tns + "code", i.Article), new XElement(Tns + "brand", i.Brand),
                    new XElement(Tns + "name", i.Name))))),
            "CreateOrder" => Place(shop, operation),
            "GetOrderList" => Envelope(op, shop.Orders.Where(o => o.Date >= Date(Field("dStart")) && o.Date < Date(Field("dEnd"))
                    && (Field("orderNumbers") is null || strings.Contains(o.Number)))
                .Select(o => new XElement(Tns + "GetOrderListResultItem", new XElement(Tns + "orderNumber", o.Number),
                    new XElement(Tns + "createdDate", Iso(o.Date)), new XElement(Tns + "statusID", StatusOf(o))))),
            "GetOrderInfo" => shop.OrderOf(Field("orderNumber")) is { } order ? Envelope(op, new XElement(Tns + "statusKey", StatusOf(order)),
                    new XElement(Tns + "statusName", Statuses[StatusOf(order)]), new XElement(Tns + "date", Iso(order.Date)), Goods(order.Lines))
                : Envelope(op, new XElement(Tns + "error", new XElement(Tns + "code", "2"), new XElement(Tns + "comment", "Заказ не найден"))),
            "GetStatusList" => Response(op, Statuses.Select(s => new XElement(Tns + "GetStatusListResult",
                new XElement(Tns + "id", s.Key), new XElement(Tns + "name", s.Value)))),
            _ => new(500, new XElement(Soap + "Envelope", new XElement(Soap + "Body", new XElement(Soap + "Fault",
                new XElement("faultstring", "Нет операции " + op)))).ToString(), "text/xml"),
        };
    }

    /// <summary>Предложения по складам: строка на товар, в ней склады с ценой и остатком.</summary>
    private static IEnumerable<XElement> Rests(string row, IEnumerable<Item> items, params XElement[] more) => items
        .GroupBy(i => (i.Article, i.Brand)).Select(g => new XElement(Tns + row,
            new XElement(Tns + "code", g.Key.Article), new XElement(Tns + "marka", g.Key.Brand), new XElement(Tns + "model", g.First().Name),
            new XElement(Tns + "name", $"{g.Key.Brand} {g.First().Name} {g.First().Size}".TrimEnd()), more,
            new XElement(Tns + "whpr", g.Select(i => new XElement(Tns + "wh_price_rest", new XElement(Tns + "wrh", i.Id),
                new XElement(Tns + "price", i.Price.ToString(CultureInfo.InvariantCulture)), new XElement(Tns + "rest", i.Stock))))));

    /// <summary>Заказ: позиция — код на складе wrh; чего на складе не хватает — отказ с кодом 61.</summary>
    private static Reply Place(Shop shop, XElement operation)
    {
        var wanted = operation.Descendants().Where(e => e.Name.LocalName == "OrderProduct").Select(p =>
        {
            string Text(string name) => p.Elements().First(e => e.Name.LocalName == name).Value;
            var item = int.TryParse(Text("wrh"), out var id) && shop.ItemById(id) is { } i && Shop.Key(i.Article) == Shop.Key(Text("code")) ? i : null;
            return (Code: Text("code"), Wrh: Text("wrh"), Item: item, Quantity: int.Parse(Text("quantity"), CultureInfo.InvariantCulture));
        }).ToList();
        var order = shop.Place(wanted.Select(w => (w.Item, w.Quantity)));
        return Envelope("CreateOrder", new XElement(Tns + "success", order is null ? "false" : "true"),
            order is null ? new XElement(Tns + "error", new XElement(Tns + "code", "61"), new XElement(Tns + "comment", "Нет нужного количества на складе"))
                : new XElement(Tns + "orderNumber", order.Number),
            Goods(order?.Lines ?? []),
            new XElement(Tns + "productsWithError", wanted.Where(w => order?.Lines.Any(l => l.Item == w.Item) != true).Select(w =>
                new XElement(Tns + "OrderProductError", new XElement(Tns + "code", w.Code), new XElement(Tns + "wrh", w.Wrh), new XElement(Tns + "err", "61")))));
    }

    private static XElement Goods(IEnumerable<OrderLine> lines) => new(Tns + "products", lines.Select(l => new XElement(Tns + "Goods",
        new XElement(Tns + "code", l.Item.Article), new XElement(Tns + "quantity", l.Quantity),
        new XElement(Tns + "price", l.Price.ToString(CultureInfo.InvariantCulture)))));

    private static int StatusOf(Order order) => order.Lines.All(l => l.Cancelled) ? 11 : order.Lines.All(l => l.Delivered || l.Cancelled) ? 10 : 1;

    private static DateTime Date(string? text) => DateTime.Parse(text!, CultureInfo.InvariantCulture);

    private static string Iso(DateTime date) => date.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

    private static Reply Envelope(string operation, params object?[] result) => Response(operation, new XElement(Tns + (operation + "Result"), result));

    private static Reply Response(string operation, object content) => new(200, new XElement(Soap + "Envelope",
        new XAttribute(XNamespace.Xmlns + "s", Soap.NamespaceName),
        new XElement(Soap + "Body", new XElement(Tns + (operation + "Response"), content))).ToString(), "text/xml");
}
