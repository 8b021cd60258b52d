/*
 * The work order header holds date, client, car, mileage, master, complaint, recommendations and
 * intake notes. It also carries discounts, status and close time, document number and date, and an
 * optional fleet contract and summary document. It owns the work lines, part lines and payments.
 * The totals, shortage flag and search text are plain stored fields with no logic here, so
 * changing lines or payments does not refresh them in this class.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

[Caption("Заказ-наряд")]
public class WorkOrder : SoftDeletableEntity, IHasTitle
{
   [Caption("Дата")] public DateTime Date { get; set; }
   [Caption("Клиент")] public int ClientId { get; set; }
   public Client Client { get; set; } = null!;
   [Caption("Автомобиль")] public int? CarId { get; set; }
   public Car? Car { get; set; }
   [Caption("Пробег, км")] public int? Mileage { get; set; }
   [Caption("Мастер")] public int? MasterId { get; set; }
   public Employee? Master { get; set; }

   [Caption("Причина обращения")] public string? Complaint { get; set; }
   [Caption("Рекомендации")] public string? Recommendations { get; set; }

   [Caption("Срок выполнения")] public DateTime? DueDate { get; set; }
   [Caption("Комплектность")] public string? Completeness { get; set; }
   [Caption("Повреждения и дефекты")] public string? Damages { get; set; }
   [Caption("Запчасти клиента")] public string? ClientParts { get; set; }

   /// <summary>
   /// Works and parts each have a percent and an optional rouble amount. This class does not decide
   /// which one applies when both are set.
   /// </summary>
   [Caption("Скидка на работы, %")] public decimal WorksDiscountPercent { get; set; } = 0;
   [Caption("Скидка на запчасти, %")] public decimal PartsDiscountPercent { get; set; } = 0;
   [Caption("Скидка на работы, ₽")][Money] public long? WorksDiscountAmount { get; set; }
   [Caption("Скидка на запчасти, ₽")][Money] public long? PartsDiscountAmount { get; set; }
   [Caption("Комментарий")] public string? Comment { get; set; }
   /// <summary>
   /// Has no initializer, so Status starts at New, member 0.
   /// </summary>
   [Caption("Статус")] public WorkOrderStatus Status { get; set; }
   [Caption("Проведён")] public DateTime? ClosedAt { get; set; }
   [Caption("Номер документов")] public int? DocNumber { get; set; }
   [Caption("Дата документов")] public DateTime? DocDate { get; set; }
   [Caption("Договор")] public int? ContractId { get; set; }
   public FleetContract? Contract { get; set; }
   [Caption("Сводный документ")] public int? FleetDocumentId { get; set; }
   public FleetDocument? FleetDocument { get; set; }

   /// <summary>
   /// Plain stored values: changing Works, Parts or Payments does not update them here.
   /// </summary>
   [AuditIgnore] public long WorksTotal { get; set; }
   [AuditIgnore] public long PartsTotal { get; set; }
   [AuditIgnore] public long DiscountTotal { get; set; }
   [AuditIgnore] public long Total { get; set; }
   [AuditIgnore] public long PaidTotal { get; set; }
   [AuditIgnore] public bool HasShortage { get; set; }
   [AuditIgnore] public string SearchText { get; set; } = "";

   public List<WorkOrderWork> Works { get; set; } = new();
   public List<WorkOrderPart> Parts { get; set; } = new();
   public List<Payment> Payments { get; set; } = new();

   [NotMapped] public string Title => $"Заказ-наряд № {Id}";
}
