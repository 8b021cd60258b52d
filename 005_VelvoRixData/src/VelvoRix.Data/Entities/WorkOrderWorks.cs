/*
 * A labour line of a work order keeps its price-list link and list price next to the charged name,
 * quantity and price. It also has optional norm-hours and hour rate, and owns its executors. Each
 * WorkOrderExecutor has a SharePercent and may carry special pay, either its own percent or a
 * fixed amount. Special pay is recorded with a reason, who set it and when.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

[Caption("Работа в наряде")]
public class WorkOrderWork : EntityBase, IHasTitle
{
   public int WorkOrderId { get; set; }
   public WorkOrder WorkOrder { get; set; } = null!;

   [Caption("Работа из прайса")] public int? WorkId { get; set; }
   public Work? Work { get; set; }

   [Caption("Цена по прайсу")][Money] public long CatalogPrice { get; set; }
   [Caption("Работа")] public string Name { get; set; } = "";
   /// <summary>
   /// The default 1000 equals QuantityScale.One; NormHours carries the same Quantity attribute.
   /// </summary>
   [Caption("Количество")][Quantity] public long Quantity { get; set; } = 1000;
   [Caption("Цена")][Money] public long Price { get; set; }
   [Caption("Н/ч")][Quantity] public long? NormHours { get; set; }
   [Caption("Стоимость нормо-часа")][Money] public long? HourRate { get; set; }

   public int SortOrder { get; set; }
   public List<WorkOrderExecutor> Executors { get; set; } = new();

   [NotMapped] public string Title => $"{Name} (наряд № {WorkOrderId})";
}

[Caption("Исполнитель работы")]
public class WorkOrderExecutor : EntityBase, IHasTitle
{
   public int WorkOrderWorkId { get; set; }
   public WorkOrderWork WorkOrderWork { get; set; } = null!;

   [Caption("Сотрудник")] public int EmployeeId { get; set; }
   public Employee Employee { get; set; } = null!;

   /// <summary>
   /// A decimal percent, not a scaled long; nothing in this class checks that the shares of one
   /// work add up to any total.
   /// </summary>
   [Caption("Доля, %")] public decimal SharePercent { get; set; }

   [Caption("Свой процент")] public decimal? PayPercent { get; set; }
   [Caption("Своя сумма")][Money] public long? PayAmount { get; set; }
   [Caption("Причина особой оплаты")] public string? PayReason { get; set; }
   [Caption("Особую оплату поставил")] public int? PaySetById { get; set; }
   public Employee? PaySetBy { get; set; }
   [Caption("Особая оплата поставлена")] public DateTime? PaySetAt { get; set; }

   /// <summary>Поставлена особая оплата: свой процент или своя сумма.</summary>
   [NotMapped] public bool HasSpecialPay => PayPercent != null || PayAmount != null;

   /// <summary>
   /// Falls back to «Сотрудник № 7» style when Employee is not loaded. It appends « — » and the
   /// work name only when WorkOrderWork is loaded.
   /// </summary>
   [NotMapped] public string Title => (Employee?.FullName ?? $"Сотрудник № {EmployeeId}")
      + (WorkOrderWork != null ? " — " + WorkOrderWork.Name : "");
}
