/*
 * A part line of a work order records the product, quantity, price, a manual-price flag and cost.
 * Secured is the quantity covered by batch reservations, which are held in PartReservation rows.
 * Shortage is the remainder not yet covered.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

[Caption("Запчасть в наряде")]
public class WorkOrderPart : EntityBase, IHasTitle
{
   public int WorkOrderId { get; set; }
   public WorkOrder WorkOrder { get; set; } = null!;

   [Caption("Товар")] public int ProductId { get; set; }
   public Product Product { get; set; } = null!;

   /// <summary>
   /// 1000 equals QuantityScale.One.
   /// </summary>
   [Caption("Количество")][Quantity] public long Quantity { get; set; } = 1000;
   [Caption("Цена")][Money] public long? Price { get; set; }
   [Caption("Цена вручную")] public bool PriceIsManual { get; set; }

   [AuditIgnore] public long Secured { get; set; }
   [Caption("Себестоимость")][Money] public long? Cost { get; set; }
   [AuditIgnore] public string? MarkingCodes { get; set; }

   /// <summary>
   /// Never negative: Quantity 2500 with Secured 1000 gives 1500, and Secured 3000 gives 0.
   /// </summary>
   [NotMapped] public long Shortage => Math.Max(0, Quantity - Secured);

   public int SortOrder { get; set; }
   public List<PartReservation> Reservations { get; set; } = new();

   /// <summary>
   /// Falls back to the product id when Product is not loaded.
   /// </summary>
   [NotMapped] public string Title => $"{Product?.Name ?? $"Товар № {ProductId}"} (наряд № {WorkOrderId})";
}

/// <summary>Какие партии обеспечивают строку наряда (резерв).</summary>
public class PartReservation
{
   public int Id { get; set; }
   public int WorkOrderPartId { get; set; }
   public WorkOrderPart WorkOrderPart { get; set; } = null!;
   public int BatchId { get; set; }
   public Batch Batch { get; set; } = null!;
   public long Quantity { get; set; }
}
