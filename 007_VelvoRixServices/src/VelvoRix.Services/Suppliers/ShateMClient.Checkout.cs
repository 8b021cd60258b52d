/*
 * Places a Shate-M order. Each line's StockId is split by Offer into a price id and a location
 * code, and these are sent as one JSON order through CallAsync. ParseCheckout then matches the
 * returned order items back to the lines by price id. Every sent line that no returned item
 * matches is reported as refused.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;

namespace VelvoRix.Services.Suppliers;

/// <summary>Шате-М: оформление заказа — позиции прайс-поиска по договору, самовывозом или доставкой.</summary>
public sealed partial class ShateMClient
{
	public async Task<SupplierCheckoutResult> CheckoutAsync(SupplierApiSettings settings, SupplierOrderOptions options, SupplierPaymentMethod payment, IReadOnlyList<SupplierCheckoutLine> lines, SupplierApiLog log, CancellationToken cancel)
	{
		// Shate-M accepts only whole pieces. One fractional line stops the order before anything
		// is sent.
		var fractional = lines.FirstOrDefault(l => l.Quantity % Qty.Scale != 0);
		if (fractional is not null)
		{
			throw new ServiceException("Шате-М принимает только целое количество: " + fractional.Article + " — " + Qty.Format(fractional.Quantity) + ".");
		}
		// With no delivery choice, or with Pickup chosen, the order is a pickup, and the delivery
		// type and address are sent as null.
		var pickup = options.DeliveryId is null or Pickup;
		var order = new JsonObject
		{
			["agreementCode"] = options.RequisiteId,
			["isPickup"] = pickup,
			["deliveryType"] = pickup ? null : options.DeliveryId,
			["deliveryAddressCode"] = pickup ? null : options.AddressId,
			["contactName"] = options.ContactName,
			["contactPhone"] = options.ContactPhone,
			// API принимает заказ только с согласием с условиями поставок и политикой персональных данных
			["isAgreeWithConditions"] = true,
			["items"] = new JsonArray([.. lines.Select(l =>
			{
				var (price, location) = Offer(l.StockId);
				// Quantity goes out in whole pieces, which is the stored quantity divided by
				// Qty.Scale.
				return (JsonNode)new JsonObject { ["priceId"] = price, ["locationCode"] = location, ["quantity"] = l.Quantity / Qty.Scale };
			})]),
		};
		return ParseCheckout(await CallAsync(settings, HttpMethod.Post, "api/v1/orders", [], order.ToJsonString(), log, cancel), lines);
	}

	/// <summary>Ответ на заказ: номера созданных заказов, принятые позиции с ценой; чего нет в ответе — не принято.</summary>
	internal static SupplierCheckoutResult ParseCheckout(JsonElement answer, IReadOnlyList<SupplierCheckoutLine> lines)
	{
		// Only entries with a non-blank id count as created orders. With none, the whole reply is
		// described in the exception.
		var orders = SupplierJson.Rows(answer).Where(o => SupplierJson.Str(o, "id")?.Trim() is { Length: > 0 }).ToList();
		if (orders.Count == 0)
		{
			throw new ServiceException("Шате-М не принял заказ: " + Describe(answer, 200) + ".");
		}
		// Items from every created order are matched to lines by comparing priceId with the price
		// part of each line's StockId. Accepted quantity and price come from the reply.
		var taken = orders.SelectMany(o => SupplierJson.Property(o, "orderItems") is { } items ? SupplierJson.Rows(items) : [])
			.Select(i => (Line: lines.FirstOrDefault(l => Offer(l.StockId).Stock == SupplierJson.Str(i, "priceId")?.Trim()), Item: i))
			.Where(t => t.Line is not null)
			.Select(t => new SupplierCheckoutItem(t.Line!.Article, t.Line.Brand, t.Line.StockId,
				SupplierParsing.Quantity(SupplierJson.Str(t.Item, "quantity")), SupplierParsing.Kopecks(SupplierJson.Str(t.Item, "price")), ""))
			.ToList();
		// Lines matched by no accepted item keep their requested quantity and get no price.
		var refused = lines.Where(l => !taken.Any(t => t.Is(l)))
			.Select(l => new SupplierCheckoutItem(l.Article, l.Brand, l.StockId, l.Quantity, null, "не принята")).ToList();
		return new SupplierCheckoutResult([.. orders.Select(o => SupplierJson.Str(o, "id")!.Trim())],
			refused.Count > 0 ? $"не принято позиций: {refused.Count}" : null, taken, refused);
	}
}
