namespace VelvoRix.Services.Stock;

/// <summary>Партия поступления карточки.</summary>
/// <param name="Date">Дата поступления.</param>
/// <param name="Source">Источник поступления.</param>
/// <param name="PurchasePrice">Цена закупки.</param>
/// <param name="InvoicePrice">Цена реализации.</param>
/// <param name="QuantityIn">Поступившее количество.</param>
/// <param name="QuantityLeft">Ещё не израсходованный остаток.</param>
public sealed record BatchItem(DateTime Date, string Source, long PurchasePrice, long InvoicePrice,
	long QuantityIn, long QuantityLeft)
{
	/// <summary>Документ поступления; по умолчанию совпадает с источником.</summary>
	public string? Document { get; init; } = Source;

	/// <summary>Поставщик.</summary>
	public string? Supplier { get; init; }
}

/// <summary>Движение по карточке.</summary>
/// <param name="Date">Дата операции.</param>
/// <param name="Operation">Какая операция - поступление, расход, резерв.</param>
/// <param name="Document">Документ, который двигал остаток.</param>
/// <param name="Quantity">Количество в этой операции.</param>
/// <param name="Cost">Цена закупки.</param>
public sealed record MovementItem(DateTime Date, string Operation, string? Document, long Quantity, long Cost)
{
}
