// Стенд поставщиков: WebApi Шате-М — вход по ключу (JWT), договоры, адреса, поиск карточек и цен, статусы, заказы.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SupplierServer;

internal static class ShateMApi
{
    private static readonly string[] Statuses = ["", "В работе", "Выдано", "Отказ"];

    public static Reply Answer(Shop shop, Call call)
    {
        var path = call.Path["api/v1/".Length..];
        if (path == "auth/loginbyapikey")
        {
            if (call.Form["ApiKey"] != shop.Password)
                return Json(401, new { code = "UserApiKeyIncorrect", description = "Api key is incorrect" });
            var token = Guid.NewGuid().ToString("N");
            shop.Tokens.Add(token);
            // In this stub the token stays valid in shop.Tokens for as long as the Shop lives; the
            // expires_in value it reports is never checked.
            return Json(200, new { access_token = token, expires_in = 3600 });
        }
        if (call.Headers["Authorization"] is not { } bearer || !shop.Tokens.Contains(bearer.Replace("Bearer ", "")))
            return Json(401, new { code = "Unauthorized" });
        return (call.Method, path) switch
        {
            ("GET", "customer/info") => Json(200, new { name = "ООО «Клиент стенда»" }),
            ("GET", "customer/agreements") => Json(200, new[] { new { code = "A1", description = "Основной договор", isActive = true, isEnabledPickup = true, isEnabledDelivery = true } }),
            ("GET", "delivery/addresses") => Json(200, new[] { new { code = "D1", city = "Москва", address = "ул. Стендовая, 1" } }),
            ("GET", "orderitemstatuscodes") => Json(200, Statuses.Skip(1).Select((name, i) => new { code = i + 1, name })),
            ("GET", "articles/search") => Json(200, Cards(shop.Find(call.Query["searchString"]))
                .Select(c => new { id = c.Id, code = c.Article, tradeMarkName = c.Brand, name = c.Name })),
            ("POST", "prices/search") => Json(200, Prices(shop, call.Body)),
            ("GET", "orders") => Json(200, Orders(shop, call)),
            ("POST", "orders") => Place(shop, call.Body),
            _ => Json(404, new { code = "NotFound" }),
        };
    }

    /// <summary>Карточка — артикул с маркой; её номер — номер первого предложения.</summary>
    private static IEnumerable<Item> Cards(IEnumerable<Item> items) => items.GroupBy(i => (Shop.Key(i.Article), Shop.Key(i.Brand))).Select(g => g.First());

    private static IEnumerable<object> Prices(Shop shop, string body)
    {
        var ids = JsonNode.Parse(body)!.AsArray().Select(n => (int)n!["articleId"]!).ToHashSet();
        return Cards(shop.Catalog).Where(c => ids.Contains(c.Id))
            .SelectMany(c => shop.Find(c.Article, c.Brand).Select(i => new
            {
                id = "P" + i.Id, articleId = c.Id, price = new { value = i.Price }, locationCode = "MSK",
                quantity = new { available = i.Stock, multiplicity = 1 },
                shippingDateTime = DateTime.Today.AddDays(i.Days).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            }));
    }

    private static IEnumerable<object> Orders(Shop shop, Call call)
    {
        var ids = call.Query.GetValues("Ids");
        var since = DateTime.TryParse(call.Query["StartDateTime"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var d) ? d : DateTime.MinValue;
        var size = int.TryParse(call.Query["PageSize"], out var s) ? s : 100;
        var page = int.TryParse(call.Query["Page"], out var p) ? p : 1;
        return shop.Orders.Where(o => ids is null ? o.Date.ToUniversalTime() >= since : ids.Contains(o.Number))
            .Skip((page - 1) * size).Take(size).Select(View);
    }

    private static object View(Order order) => new
    {
        id = order.Number, createDateTime = order.Date.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
        orderItems = order.Lines.Select(l => new
        {
            article = new { code = l.Item.Article, tradeMarkName = l.Item.Brand, name = l.Item.Name },
            priceId = "P" + l.Item.Id, quantity = l.Quantity, quantityShipped = l.Delivered ? l.Quantity : 0, price = l.Price, statusCode = l.Code,
        }),
    };

    private static Reply Place(Shop shop, string body)
    {
        var items = JsonNode.Parse(body)!["items"]!.AsArray();
        var order = shop.Place(items.Select(n => (shop.ItemById(int.Parse(((string)n!["priceId"]!)[1..], CultureInfo.InvariantCulture)), (int)n["quantity"]!)));
        return order is null
            ? Json(400, new { code = "OrderNotCreated", description = "Заказ не создан", messages = new[] { "Нет нужного количества на складе" } })
            : Json(200, View(order));
    }

    internal static Reply Json(int status, object value) => new(status, JsonSerializer.Serialize(value));
}
