using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Stock;

/// <summary>
/// Документ склада, к которому относятся движения <see cref="StockLedger"/>: вид и номер документа,
/// подпись для карточки товара и сотрудник, который его провёл.
/// </summary>
public sealed record StockDocument(StockDocumentType Type, int Id, string Caption, int? EmployeeId);
