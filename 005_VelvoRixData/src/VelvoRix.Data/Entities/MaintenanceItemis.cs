/*
 * Declares entities for maintenance schedules, recommendation outcomes, client messages, cash
 * operations and shifts, work shifts and reviews of cash differences. MaintenanceItem is the only
 * soft-deletable one here. The rest derive from EntityBase, except WorkShift, which stands alone
 * with just an Id, an employee and a date. Most records link to others through a required or
 * nullable id paired with an optional navigation property, though some keep only the id. CashShift
 * stores expected and counted amounts at opening and closing and derives the differences.
 * CashDifferenceReview records how the cash operation it points to was settled.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

/// <summary>Позиция регламента с интервалом по пробегу или сроку.</summary>
[Caption("Позиция регламента")]
public class MaintenanceItem : SoftDeletableEntity, INamed, IHasTitle
{
    /// <summary>
    /// Both intervals are nullable, so an item may have a mileage interval, a month interval, both
    /// or neither.
    /// </summary>
    [Caption("Каждые, км")]
    public int? IntervalKm { get; set; }

    [Caption("Каждые, мес.")]
    public int? IntervalMonths { get; set; }

    /// <summary>Порядок в списке.</summary>
    public int SortOrder { get; set; }

    [NotMapped]
    public string Title => Name;

    [Caption("Название")]
    public string Name { get; set; } = "";

    [Caption("Как называется в нарядах")]
    public string Keywords { get; set; } = "";

    [Caption("Используется")]
    public bool IsActive { get; set; } = true;
}

/// <summary>Отметка, что позиция регламента сделана не у нас.</summary>
[Caption("Сделано не у нас")]
public class CarMaintenanceMark : EntityBase, IHasTitle
{
    /// <summary>
    /// Both ids are required, so each mark belongs to exactly one car and one schedule item.
    /// </summary>
    [Caption("Автомобиль")] public int CarId { get; set; }
    public Car? Car { get; set; }

    [Caption("Позиция регламента")] public int MaintenanceItemId { get; set; }
    public MaintenanceItem? MaintenanceItem { get; set; }

    [Caption("Когда")]
    public DateTime Date { get; set; }

    [Caption("Пробег, км")]
    public int? Mileage { get; set; }

    [Caption("Комментарий")]
    public string? Comment { get; set; }

    /// <summary>
    /// Uses the item's name when the navigation is loaded and the generic "Позиция регламента"
    /// otherwise, then appends the date as day.month.year.
    /// </summary>
    [NotMapped]
    public string Title => $"{MaintenanceItem?.Name ?? "Позиция регламента"}" +
                           $" — сделано не у нас {Date:dd.MM.yyyy}";
}

#region Рекомендации

/// <summary>Судьба рекомендации из наряда.</summary>
[Caption("Отметка рекомендации")]
public class RecommendationMark : EntityBase, IHasTitle
{
    [Caption("Наряд")]
    public int WorkOrderId { get; set; }

    public WorkOrder? WorkOrder { get; set; }

    [Caption("Отметка")]
    public RecommendationState State { get; set; }

    /// <summary>
    /// Nullable id of the order in which the recommendation was done; only the id is kept, without
    /// a navigation property.
    /// </summary>
    [Caption("Сделано в наряде")] public int? DoneOrderId { get; set; }

    [AuditIgnore]
    public string TextKey { get; set; } = "";

    /// <summary>
    /// Built from Text and WorkOrderId, so an empty Text shows as «» in the title.
    /// </summary>
    [NotMapped]
    public string Title => $"Рекомендация «{Text}» (наряд № {WorkOrderId})";

    [Caption("Рекомендация")]
    public string Text { get; set; } = "";
}
#endregion

#region Сообщения клиентам

/// <summary>Сообщение клиенту или от клиента.</summary>
[Caption("Сообщение клиенту")]
public class ClientMessage : EntityBase, IHasTitle
{
    /// <summary>
    /// Nullable, so a message can exist without a client; nothing in this class ties it to the
    /// separate MaxUserId field.
    /// </summary>
    [Caption("Клиент")]
    public int? ClientId { get; set; }
    public Client? Client { get; set; }

    [Caption("Что")]
    public ClientMessageKind Kind { get; set; }

    [Caption("Состояние")]
    public ClientMessageState State { get; set; }

    [Caption("Текст")] public string Text { get; set; } = "";

    /// <summary>Когда отправлено.</summary>
    [Caption("Отправлено")]
    public DateTime? SentAt { get; set; }

    [Caption("Ошибка")]
    public string? Error { get; set; }

    /// <summary>
    /// Starts at 0 for a new message and is kept out of the journal.
    /// </summary>
    [AuditIgnore]
    public int Attempts { get; set; }

    /// <summary>К какому наряду.</summary>
    [Caption("Наряд")]
    public int? WorkOrderId { get; set; }

    /// <summary>К какой записи.</summary>
    [Caption("Запись")]
    public int? AppointmentId { get; set; }

    /// <summary>К какому хранению шин.</summary>
    [Caption("Хранение шин")]
    public int? TireStorageId { get; set; }

    [Caption("Разобрано")]
    public bool Handled { get; set; }

    /// <summary>ID клиента в МАКС.</summary>
    [AuditIgnore]
    public long? MaxUserId { get; set; }

    /// <summary>Входящее сообщение.</summary>
    [NotMapped]
    public bool IsIncoming => State == ClientMessageState.Received;

    /// <summary>
    /// Built from Id alone, so while Id still holds its default of 0 the title reads "Сообщение №
    /// 0".
    /// </summary>
    [NotMapped]
    public string Title => $"Сообщение № {Id}";
}
#endregion

#region Касса

/// <summary>Операция по кассе.</summary>
[Caption("Операция по кассе")]
public class CashOperation : EntityBase, IHasTitle
{
    [Caption("Дата")] public DateTime Date { get; set; }

    [Caption("Касса")]
    public int? CashAccountId { get; set; }

    public CashAccount? CashAccount { get; set; }

    [Caption("Вид")] public CashOperationKind Kind { get; set; }

    [Caption("Сумма"), Money]
    public long Amount { get; set; }

    [Caption("Приход")]
    public int? ReceiptId { get; set; }

    public Receipt? Receipt { get; set; }

    [Caption("Возврат поставщику")]
    public int? SupplierReturnId { get; set; }

    public SupplierReturn? SupplierReturn { get; set; }

    [Caption("Статья расходов")]
    public int? ExpenseCategoryId { get; set; }

    public ExpenseCategory? ExpenseCategory { get; set; }

    [Caption("Сотрудник")]
    public int? EmployeeId { get; set; }

    public Employee? Employee { get; set; }

    /// <summary>
    /// The caption names a paired operation, but only its id is kept here, with no navigation to
    /// the other row.
    /// </summary>
    [Caption("Парная операция")]
    public int? PairId { get; set; }

    [Caption("Смена кассы")]
    public int? CashShiftId { get; set; }

    public CashShift? CashShift { get; set; }

    /// <summary>Комментарий.</summary>
    [Caption("Комментарий")]
    public string? Comment { get; set; }

    /// <summary>
    /// CashOperation derives from EntityBase rather than SoftDeletableEntity, so removal is tracked
    /// here through IsCanceled together with its reason, time and employee.
    /// </summary>
    [Caption("Удалена")]
    public bool IsCanceled { get; set; }

    /// <summary>Причина удаления.</summary>
    [Caption("Причина удаления")]
    public string? CancelReason { get; set; }

    /// <summary>Когда удалена.</summary>
    [Caption("Когда удалена")]
    public DateTime? CanceledAt { get; set; }

    /// <summary>Кто удалил.</summary>
    [Caption("Кто удалил")]
    public int? CanceledById { get; set; }
    /// <summary>
    /// Second navigation to Employee besides Employee above, so the two relations are told apart by
    /// EmployeeId and CanceledById.
    /// </summary>
    public Employee? CanceledBy { get; set; }

    [NotMapped]
    public string Title => $"Операция по кассе от {Date:dd.MM.yyyy}";
}
#endregion

#region Смены

/// <summary>Смена кассы: кто принял кассу и кто её сдал.</summary>
[Caption("Смена кассы")]
public class CashShift : EntityBase, IHasTitle
{
    #region Приём

    [Caption("Мастер")] public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }

    [Caption("Касса")] public int CashAccountId { get; set; }
    public CashAccount? CashAccount { get; set; }

    /// <summary>Когда приняли кассу.</summary>
    [Caption("Принята")]
    public DateTime OpenedAt { get; set; }

    [Caption("По программе при приёме"), Money]
    public long OpeningExpected { get; set; }

    [Caption("Пересчитано при приёме"), Money]
    public long OpeningCounted { get; set; }

    #endregion

    #region Сдача

    /// <summary>Когда касса сдана.</summary>
    [Caption("Сдана")]
    public DateTime? ClosedAt { get; set; }

    /// <summary>
    /// Nullable, unlike the opening amounts, so a shift that has not been handed over yet can have
    /// no closing figures.
    /// </summary>
    [Caption("По программе при сдаче"), Money]
    public long? ClosingExpected { get; set; }

    [Caption("Пересчитано при сдаче"), Money]
    public long? ClosingCounted { get; set; }

    [Caption("Кто закрыл")]
    public int? ClosedById { get; set; }
    public Employee? ClosedBy { get; set; }

    [Caption("Комментарий")] public string? Comment { get; set; }

    [Caption("Заметки для передачи смены")]
    public string? Notes { get; set; }

    [AuditIgnore]
    public string? NotesBreakdown { get; set; }

    /// <summary>
    /// Counted minus expected. Counting 9500 against 10000 expected gives -500, so a negative value
    /// means less money was found than the program expects.
    /// </summary>
    [NotMapped] public long OpeningDifference => OpeningCounted - OpeningExpected;
    /// <summary>
    /// Null unless both closing amounts are set; counted 10200 against expected 10000 gives 200.
    /// </summary>
    [NotMapped] public long? ClosingDifference => ClosingCounted is { } c && ClosingExpected is { } e ? c - e : null;

    [NotMapped]
    public string Title => $"Смена от {OpenedAt:dd.MM.yyyy HH:mm}";

    #endregion
}

/// <summary>Рабочая смена сотрудника за день.</summary>
public class WorkShift
{
    /// <summary>
    /// No base class, so work shifts have no creation, update or version fields and no Caption
    /// attribute.
    /// </summary>
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }

    public DateTime Date { get; set; }
}

#endregion

#region Разбор расхождений

/// <summary>Разбор расхождения по кассе.</summary>
[Caption("Разбор расхождения")]
public class CashDifferenceReview : EntityBase, IHasTitle
{
    [Caption("Расхождение")]
    public int CashOperationId { get; set; }

    public CashOperation? CashOperation { get; set; }

    [Caption("Решение")]
    public DifferenceResolution Resolution { get; set; }

    /// <summary>
    /// The employee is nullable but the amount is not, so a review with no one charged still holds
    /// an amount, which is 0 by default.
    /// </summary>
    [Caption("Удержано с")]
    public int? ChargedEmployeeId { get; set; }

    public Employee? ChargedEmployee { get; set; }

    [Caption("Сумма удержания"), Money]
    public long ChargedAmount { get; set; }

    [Caption("Деньги вернули в кассу")]
    public bool MoneyReturned { get; set; }

    [Caption("Внесение")]
    public int? DepositId { get; set; }

    [Caption("Пояснение")]
    public string? Comment { get; set; }

    /// <summary>
    /// Required, so every review holds the id of the employee who resolved it.
    /// </summary>
    [Caption("Разобрал")]
    public int ResolvedById { get; set; }

    public Employee? ResolvedBy { get; set; }

    [Caption("Когда разобрано")]
    public DateTime ResolvedAt { get; set; }

    [NotMapped]
    public string Title => $"Разбор расхождения от {ResolvedAt:dd.MM.yyyy HH:mm}";
}

#endregion
