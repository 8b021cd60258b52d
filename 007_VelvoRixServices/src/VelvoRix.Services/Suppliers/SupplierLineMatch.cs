using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Suppliers;

/// <summary>Строка заказа с найденным товаром, если он есть.</summary>
public sealed record SupplierLineMatch(SupplierOrderLine Line, Product? Product);

/// <summary>Заказ и вычисленные для него строки.</summary>
public sealed record SupplierOrderView(
    SupplierOrder Order,
    int? ReceiptId,
    IReadOnlyList<SupplierLineMatch> Lines);

/// <summary>Разбор заказа: заголовок и строки.</summary>
public sealed record SupplierOrderImport(
    SupplierOrder Order,
    IReadOnlyList<SupplierLineImport> Lines);

/// <summary>Строка, для которой уже выполнен поиск товара.</summary>
public sealed record SupplierLineImport(SupplierOrderLine Line, int? ProductId);
