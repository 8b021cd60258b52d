/*
 * Entity classes for pay terms, parts, receipts, stock batches and movements, write-offs, supplier
 * returns and inventory counts. Receipt, WriteOff, SupplierReturn and Inventory each own a Lines
 * list, and every line points back to its document and to a Product through an id plus a
 * navigation. Batch links a product to an optional supplier and an optional receipt line, and
 * SupplierReturnLine and StockMovement refer to batches. Each Title is computed from the entity's
 * own fields and is not stored.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

/// <summary>Условия оплаты сотрудника.</summary>
[Caption("Условия оплаты")]
public class PayTerms : EntityBase, IHasTitle
{
    /// <summary>
    /// A bare id with no navigation property, so the employee cannot be loaded through this class;
    /// it is excluded from audit.
    /// </summary>
    [AuditIgnore]
    public int EmployeeId { get; set; }

    /// <summary>Не проставленный — с начала учёта.</summary>
    [Caption("Действуют с")]
    public DateTime? Since { get; set; }

    /// <summary>
    /// Terms is audit-ignored while Text carries the caption; both start as empty strings, so
    /// neither is null on a new instance.
    /// </summary>
    [AuditIgnore]
    public string Terms { get; set; } = "";

    [Caption("Условия")]
    public string Text { get; set; } = "";

    /// <summary>
    /// The pattern `is { } s` binds the date only when Since is set and formats it as
    /// day.month.year; a null Since gives the fixed "from the start of accounting" wording,
    /// matching the summary on Since.
    /// </summary>
    [NotMapped] public string Title => Since is { } s ? $"Условия оплаты с {s:dd.MM.yyyy}" : "Условия оплаты с начала учёта";
}

/// <summary>Товар (запчасть).</summary>
[Caption("Товар")]
public class Product : SoftDeletableEntity, IHasTitle
{
    /// <summary>Наименование детали</summary>
    [Caption("Наименование")]
    public string Name { get; set; } = "";

    /// <summary>Артикул производителя детали</summary>
    [Caption("Артикул")]
    public string Article { get; set; } = "";

    /// <summary>
    /// ArticleKey, BrandKey and SearchText are audit-ignored strings kept beside Article and Brand;
    /// SupplierProductLink carries fields with the same two key names.
    /// </summary>
    [AuditIgnore]
    public string ArticleKey { get; set; } = "";

    [AuditIgnore]
    public string BrandKey { get; set; } = "";

    [AuditIgnore]
    public string SearchText { get; set; } = "";

    [Caption("Бренд")]
    public string? Brand { get; set; }

    /// <summary>
    /// The id is a required int, while the Unit navigation is nullable because it holds an object
    /// only when it has been loaded.
    /// </summary>
    [Caption("Ед. изм.")]
    public int UnitId { get; set; }
    public Unit? Unit { get; set; }

    /// <summary>
    /// Nullable, so a product may belong to no group.
    /// </summary>
    [Caption("Группа")]
    public int? ProductGroupId { get; set; }
    public ProductGroup? ProductGroup { get; set; }

    /// <summary>
    /// Nullable, so a product can have no manual price; when set, it is a Money amount.
    /// </summary>
    [Caption("Ручная цена")] [Money]
    public long? ManualPrice { get; set; }

    [Caption("Комментарий")]
    public string? Comment { get; set; }

    [Caption("Маркировка")]
    public MarkingKind Marking { get; set; }

    [Caption("GTIN")]
    public string? Gtin { get; set; }

    /// <summary>
    /// Blank parts are dropped before joining, so there are no doubled spaces: Article "123", Brand
    /// null and Name "Filter" give "123 Filter".
    /// </summary>
    [NotMapped] public string Title => string.Join(" ", new[] { Article, Brand, Name }.Where(s => !string.IsNullOrWhiteSpace(s)));
}

/// <summary>Приход.</summary>
[Caption("Приход")]
public class Receipt : EntityBase, IHasTitle
{
    [Caption("Дата")]
    public DateTime Date { get; set; }

    [Caption("Поставщик")]
    public int SupplierId { get; set; }
    public Supplier? Supplier { get; set; }

    [Caption("№ документа поставщика")]
    public string? SupplierDocNumber { get; set; }

    [Caption("Источник")]
    public ReceiptSource Source { get; set; }

    [Caption("№ заказа у поставщика")]
    public string? ExternalOrderId { get; set; }

    /// <summary>
    /// Both the payment method and the cash account are nullable, so a receipt can be saved before
    /// any payment is recorded.
    /// </summary>
    [Caption("Проведён")]
    public bool IsPosted { get; set; }

    [Caption("Оплата поставщику")] public SupplierPaymentMethod? PaymentMethod { get; set; }

    [Caption("Касса")]
    public int? CashAccountId { get; set; }
    public CashAccount? CashAccount { get; set; }

    [Caption("Комментарий")]
    public string? Comment { get; set; }

    [Caption("Поставка")]
    public ReceiptDelivery Delivery { get; set; }

    /// <summary>
    /// These delivery timestamps are nullable and excluded from audit, unlike the Delivery value
    /// above them.
    /// </summary>
    [AuditIgnore]
    public DateTime? OrderedAt { get; set; }

    [AuditIgnore]
    public DateTime? ExpectedDate { get; set; }

    [Caption("Оплата при заказе")]
    public SupplierPaymentMethod? PlannedPayment { get; set; }

    [AuditIgnore]
    public DateTime? DeliveredAt { get; set; }

    [AuditIgnore]
    public DateTime? DeliveryCheckedAt { get; set; }

    /// <summary>
    /// Embeds Id and Date: Id 15 gives "Приход № 15 от " followed by the date as dd.MM.yyyy.
    /// </summary>
    [NotMapped] public string Title => $"Приход № {Id} от {Date:dd.MM.yyyy}";

    /// <summary>
    /// Starts as an empty list, so code can add lines without a null check.
    /// </summary>
    public List<ReceiptLine> Lines { get; set; } = [];
}

/// <summary>Строка прихода.</summary>
public class ReceiptLine
{
    /// <summary>
    /// The class does not derive from EntityBase, so it declares its own Id and has no caption or
    /// title.
    /// </summary>
    public int Id { get; set; }

    public int ReceiptId { get; set; }
    /// <summary>
    /// `null!` only silences the nullability warning; the property stays null until it is set or
    /// loaded.
    /// </summary>
    public Receipt Receipt { get; set; } = null!;

    [Caption("Товар")]
    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;

    [Caption("Количество")] [Quantity]
    public long Quantity { get; set; }

    [Caption("Цена")] [Money]
    public long Price { get; set; }

    /// <summary>
    /// The article, brand and status are nullable strings kept on the line separately from the
    /// linked Product's own fields.
    /// </summary>
    public string? SupplierArticle { get; set; }

    public string? SupplierBrand { get; set; }

    public string? SupplierStatus { get; set; }

    /// <summary>
    /// Delivery and cancellation flags are kept per line, and ExpectedDate below can differ from
    /// the receipt's ExpectedDate.
    /// </summary>
    public bool IsDelivered { get; set; }

    public bool IsCancelled { get; set; }

    public DateTime? ExpectedDate { get; set; }

    /// <summary>
    /// A nullable quantity, so a line may carry none.
    /// </summary>
    [Quantity]
    public long? ForOrders { get; set; }
}

/// <summary>Партия товара.</summary>
public class Batch : IVersioned
{
    public int Id { get; set; }
    /// <summary>
    /// Comes from IVersioned, the only interface this class implements.
    /// </summary>
    public int Version { get; set; }

    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;

    public DateTime Date { get; set; }

    /// <summary>
    /// The purchase price and the invoice price are stored as two separate amounts.
    /// </summary>
    public long PurchasePrice { get; set; }

    public long InvoicePrice { get; set; }

    /// <summary>
    /// QuantityIn and QuantityLeft are separate fields, so a batch records both what came in and
    /// what remains.
    /// </summary>
    public long QuantityIn { get; set; }

    public long QuantityLeft { get; set; }

    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }

    /// <summary>
    /// Nullable, so a batch can exist without a receipt line, as its supplier can too.
    /// </summary>
    public int? ReceiptLineId { get; set; }
    public ReceiptLine? ReceiptLine { get; set; }
}

/// <summary>Движение склада.</summary>
public class StockMovement
{
    /// <summary>
    /// A long id, unlike the int ids of the other entities here.
    /// </summary>
    public long Id { get; set; }
    public DateTime Date { get; set; }

    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;

    /// <summary>
    /// Nullable, so a movement need not be tied to a batch.
    /// </summary>
    public int? BatchId { get; set; }
    public Batch? Batch { get; set; }

    public long Quantity { get; set; }

    public long Cost { get; set; }

    public StockMovementType Type { get; set; }

    /// <summary>
    /// DocumentType and DocumentId name the source document without a foreign key, and Document
    /// holds a separate text value.
    /// </summary>
    public StockDocumentType DocumentType { get; set; }
    public int DocumentId { get; set; }

    public int? EmployeeId { get; set; }

    public string Document { get; set; } = "";
}

/// <summary>Списание товара.</summary>
[Caption("Списание")]
public class WriteOff : EntityBase, IHasTitle
{
    [Caption("Дата")]
    public DateTime Date { get; set; }

    [Caption("Причина")]
    public string Reason { get; set; } = "";

    /// <summary>
    /// Canceling is a flag on the document, not a deletion.
    /// </summary>
    [Caption("Отменено")]
    public bool IsCanceled { get; set; }

    [NotMapped] public string Title => $"Списание № {Id} от {Date:dd.MM.yyyy}";

    public List<WriteOffLine> Lines { get; set; } = [];
}

/// <summary>Строка списания.</summary>
public class WriteOffLine
{
    public int Id { get; set; }

    public int WriteOffId { get; set; }
    public WriteOff WriteOff { get; set; } = null!;

    [Caption("Товар")]
    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;

    [Caption("Количество")] [Quantity]
    public long Quantity { get; set; }

    /// <summary>
    /// Each line stores its own cost amount.
    /// </summary>
    [Caption("Себестоимость")] [Money]
    public long Cost { get; set; }
}

/// <summary>Возврат поставщику.</summary>
[Caption("Возврат поставщику")]
public class SupplierReturn : EntityBase, IHasTitle
{
    [Caption("Дата")]
    public DateTime Date { get; set; }

    [Caption("Поставщик")]
    public int SupplierId { get; set; }
    public Supplier? Supplier { get; set; }

    [Caption("Комментарий")]
    public string? Comment { get; set; }

    [Caption("Отменён")]
    public bool IsCanceled { get; set; }

    [Caption("Кто вернул")]
    public int? EmployeeId { get; set; }
    public Employee? Employee { get; set; }

    /// <summary>
    /// The refund method and the cash account are both nullable, so a return can be saved without
    /// recording money.
    /// </summary>
    [Caption("Деньги за возврат")]
    public SupplierRefundMethod? RefundMethod { get; set; }

    [Caption("Касса")]
    public int? CashAccountId { get; set; }
    public CashAccount? CashAccount { get; set; }

    [NotMapped] public string Title => $"Возврат № {Id} от {Date:dd.MM.yyyy}";

    public List<SupplierReturnLine> Lines { get; set; } = [];
}

/// <summary>Строка возврата поставщику.</summary>
public class SupplierReturnLine
{
    public int Id { get; set; }

    public int SupplierReturnId { get; set; }
    public SupplierReturn SupplierReturn { get; set; } = null!;

    /// <summary>
    /// Unlike a receipt line, a return line requires a batch; ProductId is stored alongside it.
    /// </summary>
    [Caption("Партия")]
    public int BatchId { get; set; }
    public Batch Batch { get; set; } = null!;

    [Caption("Товар")]
    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;

    [Caption("Количество")] [Quantity]
    public long Quantity { get; set; }

    [Caption("Цена")] [Money]
    public long Price { get; set; }
}

/// <summary>Документ «Инвентаризация».</summary>
[Caption("Инвентаризация")]
public class Inventory : EntityBase, IHasTitle
{
    [Caption("Дата")]
    public DateTime Date { get; set; }

    /// <summary>
    /// Nullable, so an inventory may cover no specific group.
    /// </summary>
    [Caption("Группа товаров")]
    public int? ProductGroupId { get; set; }
    public ProductGroup? ProductGroup { get; set; }

    [Caption("Комментарий")]
    public string? Comment { get; set; }

    [Caption("Проведена")]
    public bool IsPosted { get; set; }

    [NotMapped] public string Title => $"Инвентаризация № {Id} от {Date:dd.MM.yyyy}";

    public List<InventoryLine> Lines { get; set; } = [];
}

/// <summary>Строка инвентаризации.</summary>
public class InventoryLine
{
    public int Id { get; set; }

    public int InventoryId { get; set; }
    public Inventory Inventory { get; set; } = null!;

    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;

    /// <summary>
    /// BookQuantity is always present, while ActualQuantity is nullable, so a line can exist
    /// without a counted value.
    /// </summary>
    public long BookQuantity { get; set; }

    public long? ActualQuantity { get; set; }
}
