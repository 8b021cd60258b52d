/*
 * Defines a cash account, a named till, terminal, bank account or transfer channel that can be
 * deactivated or soft-deleted. It also defines the payment record, which belongs to one client and
 * may point to a work order and a cash account. The payment's Kind picks its title text. An
 * advance offset with no cash account gets the caption for money taken from prepayment.
 * Cancellation is kept on the row as IsCanceled together with the reason, time and employee.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

[Caption("Касса")]
public class CashAccount : SoftDeletableEntity, INamed, IHasTitle
{
   [Caption("Название")] public string Name { get; set; } = "";
   [Caption("Вид")] public CashAccountType Type { get; set; }
   [Caption("Используется")] public bool IsActive { get; set; } = true;
   [NotMapped] public string Title => Name;
}

[Caption("Оплата")]
public class Payment : EntityBase, IHasTitle
{
   [Caption("Дата")] public DateTime Date { get; set; }
   [Caption("Вид")] public PaymentKind Kind { get; set; }
   [Caption("Клиент")] public int ClientId { get; set; }
   public Client Client { get; set; } = null!;
   [Caption("Наряд")] public int? WorkOrderId { get; set; }
   public WorkOrder? WorkOrder { get; set; }
   [Caption("Касса")] public int? CashAccountId { get; set; }
   public CashAccount? CashAccount { get; set; }
   [Caption("Сумма")][Money] public long Amount { get; set; }
   [Caption("Комментарий")] public string? Comment { get; set; }
   [Caption("Удалена")] public bool IsCanceled { get; set; }

   [AuditIgnore] public int? ReceiptId { get; set; }
   [AuditIgnore] public int? RefundOfId { get; set; }

   // --- причина удаления ---
   [Caption("Причина удаления")] public string? CancelReason { get; set; }
   [Caption("Когда удалена")] public DateTime? CanceledAt { get; set; }
   [Caption("Кто удалил")] public int? CanceledById { get; set; }
   public Employee? CanceledBy { get; set; }

   /// <summary>Касса, через которую прошла оплата.</summary>
   [NotMapped] public string CashCaption => CashAccount?.Name
      ?? (Kind == PaymentKind.AdvanceOffset ? "Из предоплаты (аванса)" : "");

   /// <summary>
   /// Not persisted; it stays null unless code outside this class fills it.
   /// </summary>
   [NotMapped] public string? CheckText { get; set; }

   /// <summary>
   /// Chosen by Kind: Advance and AdvanceRefund show the date, and AdvanceOffset and Refund show
   /// the order number. An Order payment shows the order number when WorkOrderId is set; for
   /// example, 12 gives «Оплата по наряду № 12». Otherwise it shows the date.
   /// </summary>
   [NotMapped] public string Title => Kind switch
   {
      PaymentKind.Advance => $"Аванс от {Date:dd.MM.yyyy}",
      PaymentKind.AdvanceRefund => $"Возврат аванса от {Date:dd.MM.yyyy}",
      PaymentKind.AdvanceOffset => $"Зачёт аванса в наряд № {WorkOrderId}",
      PaymentKind.Refund => $"Возврат оплаты по наряду № {WorkOrderId}",
      _ => WorkOrderId == null ? $"Оплата от {Date:dd.MM.yyyy}" : $"Оплата по наряду № {WorkOrderId}"
   };
}
