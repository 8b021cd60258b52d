// Стенд поставщиков: веб-сервисы Армтека (api/ws_…, Basic-авторизация, ответ {STATUS, MESSAGES, RESP}) — сбытовые организации,
// структура покупателя, склады (KEYZAK — номер предложения), поиск по PIN, заказ (createOrder), заказ по номеру (getOrder),
// отклонение позиции (editOrder с KWMENG = 0) и отчёт по позициям заказов.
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
            "ws_order/getOrder" => shop.OrderOf(form["ORDER"]) is { } order ? Resp(View(order)) : Error($"Заказ {form["ORDER"]} не найден"),
            "ws_order/editOrder" => Edit(shop, form),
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

    /// <summary>Номер позиции в заказе, как в SAP: 000010, 000020…</summary>
    private static string Posnr(int index) => ((index + 1) * 10).ToString("000000", CultureInfo.InvariantCulture);

    /// <summary>Заказ с позициями (ITEMS) и справочником причин отклонения (ABGRU_ITEMS).</summary>
    private static object View(Order order) => new
    {
        HEADER = new { ORDER = order.Number, ORDER_STATUS = order.Status },
        ITEMS = order.Lines.Select((l, i) => new
        {
            POSNR = Posnr(i), PIN = l.Item.Article, BRAND = l.Item.Brand, NAME = l.Item.Name, PRICE = l.Price.ToString(CultureInfo.InvariantCulture),
            KWMENG = l.Quantity.ToString(CultureInfo.InvariantCulture), KWMENG_REJ = (l.Cancelled ? l.Quantity : 0).ToString(CultureInfo.InvariantCulture),
            STATUS = l.Cancelled ? "Позиция полностью отклонена" : l.Status,
        }),
        ABGRU_ITEMS = new[] { new { ABGRU = "Z1", BEZEI = "Отказ клиента", DEFAULT = "X" }, new { ABGRU = "Z2", BEZEI = "Ошибка в заказе", DEFAULT = "" } },
    };

    /// <summary>POSITION_INPUT[i][…]: позиция отклоняется целиком (KWMENG = 0 с причиной ABGRU), остаток возвращается на склад.</summary>
    private static Reply Edit(Shop shop, NameValueCollection form)
    {
        if (shop.OrderOf(form["ORDER"]) is not { } order) return Error($"Заказ {form["ORDER"]} не найден");
        for (var i = 0; form[$"POSITION_INPUT[{i}][POSNR]"] is { } posnr; i++)
        {
            var index = Enumerable.Range(0, order.Lines.Count).Where(n => Posnr(n) == posnr).DefaultIfEmpty(-1).First();
            if (index < 0) return Error($"Позиции {posnr} в заказе {order.Number} нет");
            if (form[$"POSITION_INPUT[{i}][KWMENG]"] != "0" || string.IsNullOrEmpty(form[$"POSITION_INPUT[{i}][ABGRU]"]))
                return Error("Позицию можно только отклонить: KWMENG = 0 и причина ABGRU");
            var line = order.Lines[index];
            if (!line.Cancelled) line.Item.Stock += line.Quantity;
            line.Cancelled = true;
        }
        return Resp(new { ORDER = order.Number });
    }

    private static Reply Error(string text) => Json(200, new { STATUS = "200", MESSAGES = new[] { new { TYPE = "E", TEXT = text } }, RESP = new { } });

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
