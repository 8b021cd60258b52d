// Стенд поставщиков: API Автотрейда (POST на «?json», поле data = {auth_key, method, params}; ответ с code и message) —
// склады, договоры, поиск по артикулу с остатками склада 1, заказ (createDocUnconfirmedOrder, самовывоз из магазина —
// createDocRealization) и позиции заказов.
using System.Globalization;
using System.Text.Json.Nodes;
using static SupplierServer.ShateMApi;

namespace SupplierServer;

internal static class AutotradeApi
{
    private const string Storage = "1";

    public static Reply Answer(Shop shop, Call call)
    {
        var data = JsonNode.Parse(call.Form["data"] ?? "{}") as JsonObject ?? [];
        if ((string?)data["auth_key"] != shop.Password)
            return Json(200, new { code = 1001, message = "Неверный ключ авторизации" });
        var parameters = data["params"] as JsonObject ?? [];
        switch ((string?)data["method"])
        {
            case "getStoragesList":
                return Json(200, new Dictionary<string, object> { [Storage] = new { id = Storage, name = "Склад Москва", for_realization = "1", for_stocks = "1", for_delivery = "0" } });
            case "getBalance":
                return Json(200, new { code = 0, firmdefault = "C1", contracts = new { C1 = new { id = "C1", name = "Основной договор", balance = "0.00" } } });
            case "getItemsByQuery":
                var found = parameters["q"]!.AsArray().SelectMany(q => shop.Find((string?)q)).ToList();
                return found.Count == 0 ? Json(200, new { code = 6000, message = "Ничего не найдено" }) : Json(200, new
                {
                    code = 0,
                    items = found.Select(i => new
                    {
                        article = i.Article, brand_name = i.Brand, name = i.Name, price = i.Price.ToString(CultureInfo.InvariantCulture),
                        stocks = new[] { new { id = Storage, name = "Склад Москва", quantity_unpacked = i.Stock.ToString(CultureInfo.InvariantCulture), quantity_packed = "0" } },
                    }),
                });
            case "createDocUnconfirmedOrder" or "createDocRealization":
                var order = shop.Place(parameters["items"]!.AsArray().Select(n =>
                {
                    var quantity = (int?)n!["quantity_unpacked"] ?? (int?)n["quantity_packed"] ?? (int?)n["amount"] ?? 0;
                    // из одинаковых артикула и марки берётся самое дешёвое предложение, которого хватает
                    var item = shop.Find((string?)n["article"], (string?)n["brand"]).Where(i => i.Stock >= quantity).MinBy(i => i.Price);
                    return (item, quantity);
                }));
                return order is null ? Json(200, new { code = 5001, message = "Нет нужного количества" })
                    : Json(200, new { code = 0, message = "Ok", order_numbers = new[] { order.Number } });
            case "getOrdersItems":
                var lines = shop.Orders.SelectMany(o => o.Lines.Select(l => new
                {
                    order = new { number = o.Number, date = o.Date.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) },
                    article = l.Item.Article, brand = l.Item.Brand, name = l.Item.Name,
                    quantity = l.Quantity.ToString(CultureInfo.InvariantCulture), price = l.Price.ToString(CultureInfo.InvariantCulture),
                    status = new { name = l.Cancelled ? "Отменено" : l.Delivered ? "Товар выдан" : "В работе" },
                })).ToList();
                return lines.Count == 0 ? Json(200, new { code = 6003, message = "Заказов нет" })
                    : Json(200, new { code = 0, amount = lines.Count, items = new[] { lines } });
            default:
                return Json(200, new { code = 2, message = "Нет такого метода" });
        }
    }
}
