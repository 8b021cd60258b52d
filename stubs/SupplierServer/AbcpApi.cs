// Стенд поставщиков: API сайта на ABCP — вход логином и MD5 пароля, поиск марок и предложений, списки корзины,
// заказ (orders/instant), заказы (orders/, orders/list) и отмена позиции.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using static SupplierServer.ShateMApi;

namespace SupplierServer;

internal static class AbcpApi
{
    public static Reply Answer(Shop shop, Call call)
    {
        var form = call.Method == "POST" ? call.Form : call.Query;
        var hash = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(shop.Password)));
        if (form["userlogin"] != shop.Login || form["userpsw"] != hash)
            return Json(403, new { errorCode = 102, errorMessage = "Неверный логин или пароль" });
        return call.Path.TrimEnd('/') switch
        {
            "user/info" => Json(200, new { organizationName = "ООО «Клиент стенда»" }),
            "basket/shipmentMethods" => Json(200, new[] { new { id = "1", name = "Доставка" } }),
            "basket/shipmentAddresses" => Json(200, new[] { new { id = "7", name = "Москва, ул. Стендовая, 1" } }),
            "basket/shipmentOffices" or "basket/paymentMethods" => Json(200, Array.Empty<object>()),
            "basket/shipmentDates" => Json(200, new[] { new { date = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") } }),
            "search/brands" => Json(200, shop.Find(form["number"]).DistinctBy(i => Shop.Key(i.Brand))
                .Select(i => new { number = i.Article, numberFix = Shop.Key(i.Article), brand = i.Brand })),
            "search/articles" => Json(200, shop.Find(form["number"], form["brand"]).Select(i => new
            {
                number = i.Article, numberFix = Shop.Key(i.Article), brand = i.Brand, description = i.Name, price = i.Price,
                availability = i.Stock, deliveryPeriod = i.Days * 24, supplierCode = "S1", itemKey = "K" + i.Id,
            })),
            "orders" => Json(200, shop.Orders.OrderByDescending(o => o.Date)
                .Skip(int.Parse(form["skip"] ?? "0", CultureInfo.InvariantCulture)).Take(int.Parse(form["limit"] ?? "100", CultureInfo.InvariantCulture)).Select(View)),
            "orders/list" => Json(200, (form.GetValues("orders[]") ?? []).Select(shop.OrderOf).OfType<Order>().Select(View)),
            "orders/instant" => Place(shop, form),
            "orders/cancelPosition" => Cancel(shop, form["positionId"]),
            _ => Json(404, new { errorCode = 104, errorMessage = "Нет такой операции" }),
        };
    }

    private static object View(Order order) => new
    {
        number = order.Number, date = order.Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), status = order.Status,
        positions = order.Lines.Select(l => new
        {
            positionId = l.Id.ToString(CultureInfo.InvariantCulture), number = l.Item.Article, brand = l.Item.Brand,
            description = l.Item.Name, quantity = l.Quantity, price = l.Price, status = l.Status,
        }),
    };

    private static Reply Place(Shop shop, System.Collections.Specialized.NameValueCollection form)
    {
        var wanted = new List<(Item?, int)>();
        for (var i = 0; form[$"positions[{i}][itemKey]"] is { } key; i++)
            wanted.Add((shop.ItemById(int.Parse(key[1..], CultureInfo.InvariantCulture)), int.Parse(form[$"positions[{i}][quantity]"]!, CultureInfo.InvariantCulture)));
        return shop.Place(wanted) is { } order
            ? Json(200, new { status = 1, orders = new[] { View(order) } })
            : Json(200, new { status = 0, errorCode = 301, errorMessage = "Нет нужного количества", orders = Array.Empty<object>() });
    }

    private static Reply Cancel(Shop shop, string? positionId)
    {
        var line = shop.Orders.SelectMany(o => o.Lines).FirstOrDefault(l => l.Id.ToString(CultureInfo.InvariantCulture) == positionId);
        if (line is null) return Json(200, new { errorCode = 201, errorMessage = "Позиция не найдена" });
        line.Cancelled = true;
        line.Item.Stock += line.Quantity;
        return Json(200, new { message = "Позиция отменена" });
    }
}
