// Стенд поставщиков: API АвтоЕвро — ключ в заголовке key, ответ {"DATA": …} или {"ERROR": …}; баланс, заказы,
// способы получения, плательщики, поиск марок и предложений, заказ.
using System.Globalization;
using System.Text.Json.Nodes;
using static SupplierServer.ShateMApi;

namespace SupplierServer;

internal static class AutoEuroApi
{
    public const string Prefix = "api/v2/json/";

    public static Reply Answer(Shop shop, Call call)
    {
        if (call.Headers["key"] != shop.Password)
            return new(401, "Unauthorized", "text/plain");
        var body = JsonNode.Parse(call.Body) as JsonObject ?? [];
        return call.Path[Prefix.Length..] switch
        {
            "get_balance" => Data(new[] { new { balance = "0.00", limit = "50000.00", active = "1" } }),
            "get_deliveries" => Data(new[] { new { delivery_key = "1", delivery_name = "Самовывоз — Москва" } }),
            "get_payers" => Data(new[] { new { payer_key = "A1", payer_name = "ООО «Клиент стенда»" } }),
            "get_orders" => Data(shop.Orders.SelectMany(o => o.Lines.Select(l => new
            {
                order_id = o.Number, order_date = o.Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                code = l.Item.Article, brand = l.Item.Brand, name = l.Item.Name, amount = l.Quantity, price = l.Price, status = l.Status,
            }))),
            "search_brands" => Data(shop.Find((string?)body["code"]).DistinctBy(i => Shop.Key(i.Brand)).Select(i => new { brand = i.Brand, code = i.Article })),
            "search_items" => Data(shop.Find((string?)body["code"], (string?)body["brand"]).Select(i => new
            {
                code = i.Article, brand = i.Brand, name = i.Name, offer_key = "O" + i.Id, price = i.Price, amount = i.Stock, stock = "1",
                delivery_time = DateTime.Today.AddDays(i.Days).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), packing = 1,
            })),
            "create_order" => Place(shop, body["stock_items"]!.AsArray()),
            _ => Json(404, new { ERROR = new { message = "Нет такого метода", code = "404" } }),
        };
    }

    private static Reply Place(Shop shop, JsonArray items)
    {
        var order = shop.Place(items.Select(n => (shop.ItemById(int.Parse(((string)n!["offer_key"]!)[1..], CultureInfo.InvariantCulture)), (int)n["quantity"]!)));
        return order is null
            ? Json(200, new { ERROR = new { message = "Нет нужного количества", code = "12" } })
            : Data(new[] { new { result = "true", order_id = order.Number, result_description = "Заказ принят" } });
    }

    private static Reply Data(object data) => Json(200, new { DATA = data });
}
