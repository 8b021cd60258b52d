// Стенд поставщиков: веб-сервисы Армтека (api/ws_…, Basic-авторизация, ответ {STATUS, MESSAGES, RESP}) — сбытовые организации,
// структура покупателя, склады (KEYZAK — номер предложения), поиск по PIN, заказ (createOrder) и отчёт по позициям заказов.
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using static SupplierServer.ShateMApi;

namespace SupplierServer;

internal static class ArmtekApi
{
    public const string Prefix = "api/ws_";

    public static Reply Answer(Shop shop, Call call)
    {
        var basic = call.Headers["Authorization"] is { } header && header.StartsWith("Basic ", StringComparison.Ordinal)
            ? Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])) : "";
        if (basic != shop.Login + ":" + shop.Password)
            return Json(200, new { STATUS = "401", MESSAGES = new[] { new { TYPE = "E", TEXT = "Неверный логин или пароль" } } });
        var form = call.Method == "GET" ? call.Query : call.Form;
        return call.Path["api/".Length..] switch
        {
            "ws_user/getUserVkorgList" => Resp(new[] { new { VKORG = "4000", PROGRAM_NAME = "Армтек" } }),
            "ws_user/getUserInfo" => Resp(new { STRUCTURE = new { RG_TAB = new[] { new
            {
                KUNNR = "43000001", SNAME = "ООО «Клиент стенда»", DEFAULT = "X",
                ZA_TAB = Array.Empty<object>(), EXW_TAB = new[] { new { ID = "1", NAME = "Склад Москва" } },
            } } } }),
            "ws_user/getStoreList" => Resp(shop.Catalog.Select(i => new { KEYZAK = Zak(i), SKLNAME = "Склад " + i.Id })),
            "ws_search/search" => Resp(shop.Find(form["PIN"]).Select(i => new
            {
                PIN = i.Article, BRAND = i.Brand, NAME = i.Name, KEYZAK = Zak(i), PRICE = i.Price.ToString(CultureInfo.InvariantCulture),
                RVALUE = i.Stock.ToString(CultureInfo.InvariantCulture), RDPRF = "1", DLVDT = DateTime.Today.AddDays(i.Days).ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            })),
            "ws_order/createOrder" => Place(shop, form),
            "ws_reports/getOrderPositionsReportByDate" => Resp(new { DATA = shop.Orders.SelectMany(o => o.Lines.Select(l => new
            {
                ORDER = o.Number, ORDER_DATE = o.Date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                PIN = l.Item.Article, BRAND = l.Item.Brand, NAME = l.Item.Name, PRICE = l.Price.ToString(CultureInfo.InvariantCulture),
                KWMENG = l.Quantity.ToString(CultureInfo.InvariantCulture), KWMENG_R = (l.Delivered ? l.Quantity : 0).ToString(CultureInfo.InvariantCulture),
                KWMENG_REJ = (l.Cancelled ? l.Quantity : 0).ToString(CultureInfo.InvariantCulture), ORDER_STATUS = o.Status,
            })) }),
            _ => Json(200, new { STATUS = "404", MESSAGES = new[] { new { TYPE = "E", TEXT = "Нет такого сервиса" } } }),
        };
    }

    private static string Zak(Item item) => "Z" + item.Id;

    /// <summary>Позиции ITEMS[i][…]: заказывается то, чего хватает; по каждой — RESULT с номером заказа или ERROR_MESSAGE.</summary>
    private static Reply Place(Shop shop, NameValueCollection form)
    {
        var wanted = Enumerable.Range(0, int.MaxValue).TakeWhile(i => form[$"ITEMS[{i}][KEYZAK]"] is not null).Select(i =>
            (Zak: form[$"ITEMS[{i}][KEYZAK]"]!, Quantity: int.Parse(form[$"ITEMS[{i}][KWMENG]"] ?? "0", CultureInfo.InvariantCulture))).ToList();
        var items = wanted.Select(w => shop.Catalog.FirstOrDefault(i => Zak(i) == w.Zak)).ToList();
        var order = shop.Place(items.Select((item, i) => (item, wanted[i].Quantity)));
        return Resp(new { ITEMS = wanted.Select((w, i) => order?.Lines.FirstOrDefault(l => l.Item == items[i]) is { } line
            ? (object)new { PIN = line.Item.Article, BRAND = line.Item.Brand, KEYZAK = w.Zak, RESULT = new[] { new
            {
                VBELN = order.Number, KWMENG = line.Quantity.ToString(CultureInfo.InvariantCulture), PRICE = line.Price.ToString(CultureInfo.InvariantCulture),
            } } }
            : new { PIN = items[i]?.Article ?? "", KEYZAK = w.Zak, KWMENG = w.Quantity.ToString(CultureInfo.InvariantCulture), ERROR_MESSAGE = "Нет нужного количества" }) });
    }

    private static Reply Resp(object data) => Json(200, new { STATUS = "200", MESSAGES = Array.Empty<object>(), RESP = data });
}
