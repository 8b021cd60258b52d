// Стенд поставщиков: веб-сервис Форум-Авто (v2/…, логин и пароль в адресе) — clientinfo, поиск предложений (listgoods),
// заказы (listorders, по did — один), заказ позиции (addgoodstoorder), её снятие (addgoodstoorder с eid и num=0);
// отказ — {"errors":[{FaultCode, FaultString}]}.
using System.Globalization;
using static SupplierServer.ShateMApi;

namespace SupplierServer;

internal static class ForumAutoApi
{
    public const string Prefix = "v2/";

    public static Reply Answer(Shop shop, Call call)
    {
        if (call.Query["login"] != shop.Login || call.Query["pass"] != shop.Password)
            return Error(10, "Неверный логин или пароль");
        switch (call.Path[Prefix.Length..])
        {
            case "clientinfo":
                return Json(200, new[] { new { name = "Клиент", value = "ООО «Клиент стенда»" } });
            case "listgoods":
                var found = shop.Find(call.Query["art"]);
                return found.Count == 0 ? Error(27, "Нет совпадений") : Json(200, found.Select(i => new
                {
                    gid = i.Id.ToString(CultureInfo.InvariantCulture), art = i.Article, brand = i.Brand, name = i.Name,
                    price = i.Price, d_deliv = i.Days, num = i.Stock, kr = 1, whse = "МСК",
                }));
            case "listorders":
                if (call.Query["did"] is { } did)
                    return shop.OrderOf(did) is { } one ? Json(200, View(one)) : Error(21, "Заказ не найден");
                return shop.Orders.Count == 0 ? Error(26, "Нет активных заказов") : Json(200, shop.Orders.Select(View));
            case "addgoodstoorder" when call.Query["eid"] is not null:
                return Remove(shop, call);
            case "addgoodstoorder":
                var item = int.TryParse(call.Query["tid"], out var tid) ? shop.ItemById(tid) : null;
                return shop.Place([(item, int.Parse(call.Query["num"] ?? "0", CultureInfo.InvariantCulture))]) is { } order
                    ? Json(200, View(order)) : Error(30, "Нет нужного количества");
            default:
                return Error(0, "Нет такого метода");
        }
    }

    private static object View(Order order) => new
    {
        did = order.Number, dtc = order.Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        statusId = order.Lines.All(l => l.Delivered) ? 100 : order.Lines.All(l => l.Cancelled) ? 0 : 10, status = order.Status,
        arTovs = order.Lines.Select(l => new
        {
            gid = l.Item.Id.ToString(CultureInfo.InvariantCulture), nr = l.Item.Article, brand = l.Item.Brand, tovname = l.Item.Name,
            eid = l.Id.ToString(CultureInfo.InvariantCulture), k1 = l.Cancelled ? 0 : l.Quantity, price = l.Price,
        }),
    };

    /// <summary>Позиция заказа (eid из listorders, tid — её gid) снимается целиком: num = 0, остаток возвращается на склад.</summary>
    private static Reply Remove(Shop shop, Call call)
    {
        if (call.Query["num"] != "0") return Error(31, "Позицию можно только убрать: num = 0");
        var (order, line) = shop.Orders.SelectMany(o => o.Lines, (o, l) => (o, l)).FirstOrDefault(p => p.l.Id.ToString(CultureInfo.InvariantCulture) == call.Query["eid"]
            && p.l.Item.Id.ToString(CultureInfo.InvariantCulture) == call.Query["tid"]);
        if (line is null) return Error(22, "Позиция не найдена");
        if (!line.Cancelled) line.Item.Stock += line.Quantity;
        line.Cancelled = true;
        return Json(200, View(order));
    }

    private static Reply Error(int code, string text) => Json(200, new { errors = new[] { new { FaultCode = code, FaultString = text } } });
}
