namespace VelvoRix.Services.Stock;

/// <summary>
/// One line of a stock document.
/// </summary>
public sealed record StockLineData(int ProductId, long Quantity);

/// <summary>
/// IsPosted is true unless the caller passes false explicitly.
/// </summary>
public sealed record DocumentListItem(
    int Id, DateTime Date, string Title, string Details, long Total, bool IsCanceled, bool IsPosted = true);
