using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Stock;

/// <summary>Строка складской ведомости позиции.</summary>
public sealed record ProductStockItem(
	Product Product,
	long Stock,
	long Reserved,
	long StockValue,
	long? LastPurchasePrice,
	long? SalePrice,
	long? LastInvoicePrice = null)
{
	/// <summary>Доступно для продажи в наряд или накладную.</summary>
	public long Free => Stock - Reserved;

	/// <summary>Количество деталей карточки в ожидающих выдачи нарядах.</summary>
	public int Waiting { get; init; }

	/// <summary>Остаток строкой вместе с единицей измерения</summary>
	public string StockText => (Qty.Format(Stock) + " " + Product.Unit?.Name).Trim();

	/// <summary>Строка о резерве; <c>null</c>, если резерва нет.</summary>
	public string? ReservedText => Reserved > 0 ? Qty.Format(Reserved) + " в резерве" : null;

	/// <summary>Строка об ожидающих выдачи нарядах; <c>null</c>, если их нет.</summary>
	public string? WaitingText => Waiting > 0 ? $"ждёт наряд: {Waiting}" : null;

	/// <summary>Что ещё следует знать об остатке</summary>
	public string? StockNote => WaitingText ?? ReservedText;

	/// <summary>Бренд и группа</summary>
	public string Details => string.Join(", ", new[] { Product.Brand, Product.ProductGroup?.Name }
		.Where(s => !string.IsNullOrWhiteSpace(s)));

	/// <summary>Строка о цене из накладной, если она расходится с последней ценой закупки</summary>
	public string? InvoiceText => LastInvoicePrice is long invoice
		&& invoice != LastPurchasePrice
		? "по накладной " + Money.FormatRub(invoice)
		: null;
}
