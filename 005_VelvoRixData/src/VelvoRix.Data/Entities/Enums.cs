/*
 * Enumerations shared by the entities, covering clients, VAT, vehicles, orders, payments, fiscal
 * checks, card operations, stock, audit, jobs, messaging, salary and supplier receipts. Most
 * members carry a Caption attribute with Russian display text; AuditAction, AiJobState and
 * StockDocumentType carry none. Apart from Grant, members take implicit values in declaration
 * order starting at 0. So the first member is each enum's default, and inserting a member before
 * others renumbers every member after it.
 */
using System.ComponentModel.DataAnnotations;

namespace VelvoRix.Data.Entities;

public enum ClientType
{
   [Caption("Частное лицо")] Person,
   [Caption("Организация")] Company,
}

/// <summary>
/// Ставка НДС для чеков. УСН с освобождением и патент — без НДС.
/// </summary>
public enum VatMode
{
   /// <summary>
   /// None is 0, so a VatMode left unassigned means no VAT; the rate members are named after the
   /// percentages in their captions.
   /// </summary>
   [Caption("Без НДС (УСН с освобождением, патент, ст. 145 НК)")] None,
   [Caption("НДС 5 % (УСН, п. 8 ст. 164 НК)")] Rate5,
   [Caption("НДС 7 % (УСН, п. 8 ст. 164 НК)")] Rate7,
   [Caption("НДС 22 % (общая ставка)")] Rate22,
}

public enum VehicleKind
{
   [Caption("Легковые")] Car,
   [Caption("Грузовые")] Truck,
   [Caption("Спецтехника")] Special,
}

public enum WorkOrderStatus
{
   /// <summary>
   /// New is 0, so a new WorkOrder starts in this status unless Status is set.
   /// </summary>
   [Caption("Новый")] New,
   [Caption("Оплачен")] Paid,
   [Caption("Проведён")] Closed,
}

public enum PaymentKind
{
   [Caption("Оплата наряда")] Order,
   [Caption("Аванс")] Advance,
   [Caption("Возврат аванса")] AdvanceRefund,
   [Caption("Зачёт аванса")] AdvanceOffset,
   [Caption("Возврат оплаты")] Refund,
}

public enum CashAccountType
{
   [Caption("Наличные")] Cash,
   [Caption("Терминал (карта)")] Card,
   [Caption("Расчётный счёт")] Bank,
   [Caption("Перевод")] Transfer,
}

public enum TireSeason
{
   [Caption("летние")] Summer,
   [Caption("зимние нешипованные")] WinterNonStudded,
   [Caption("всесезонные")] AllSeason,
   [Caption("зимние шипованные")] WinterStudded,
}

public enum FiscalCheckKind
{
   [Caption("Аванс")] Advance,
   [Caption("Полный расчёт")] Full,
   [Caption("Возврат аванса")] AdvanceReturn,
   [Caption("Возврат")] Return,
}

public enum FiscalCheckState
{
   [Caption("Пробивается")] Pending,
   [Caption("Пробит")] Done,
   [Caption("Не пробит")] Failed,
   [Caption("Не нужен")] Dropped,
}

public enum CardOperationKind
{
   [Caption("Оплата картой")] Payment,
   [Caption("Возврат на карту")] Refund,
}

/// <summary>Как ответил банк.</summary>
public enum CardOperationState
{
   [Caption("Обращаюсь к терминалу")] Sending,
   [Caption("Одобрено")] Approved,
   [Caption("Отказ")] Refused,
   [Caption("Неизвестно")] Unknown,
   [Caption("Записано")] Recorded,
   [Caption("Деньги не прошли")] Dropped,
}

/// <summary>Движения склада — всё, что меняет остатки.</summary>
public enum StockMovementType
{
   [Caption("Приход")] Receipt,
   [Caption("Списание")] WriteOff,
   [Caption("Возврат поставщику")] SupplierReturn,
   [Caption("Излишек (инвентаризация)")] InventorySurplus,
   [Caption("Недостача (инвентаризация)")] InventoryShortage,
   [Caption("Отмена документа")] Reversal,
   [Caption("Продажа по наряду")] WorkOrder,
}

public enum AuditAction
{
   /// <summary>
   /// Has no Caption attributes, so display text for these actions cannot come from this enum.
   /// </summary>
   Create, Update, Delete, Restore, Login, Logout, Backup, RestoreBackup, Reopen, Cleanup, Permit
}

public enum AiJobState { Waiting, Working, Done, Failed, Cancelled }

/// <summary>
/// Each non-zero member is a distinct power of two, so grants combine bitwise: Schedule | Markup =
/// 8 + 16 = 24, and (value &amp; Markup) != 0 tests for a single grant. None = 0 means no grant and
/// is what an unset field holds.
/// </summary>
[Flags]
public enum Grant
{
   [Caption("нет")] None = 0,
   [Caption("Восстановление и очистка базы")] Base = 1,
   [Caption("Смена чужого PIN")] OtherPin = 2,
   [Caption("Должности и условия оплаты")] PayTerms = 4,
   [Caption("График смен")] Schedule = 8,
   [Caption("Шкала наценки")] Markup = 16,
   [Caption("Восстановление из корзины")] RecycleBin = 32,
   [Caption("Допуски сотрудников")] Grants = 64,
}

public enum ClientMessageKind
{
   [Caption("Запись подтверждена")] RecordConfirmed,
   [Caption("Напоминание о записи")] RecordReminder,
   [Caption("Машина готова")] CarReady,
   [Caption("Хранение шин: срок кончается")] TiresEnding,
   [Caption("Хранение шин: срок истёк")] TiresOverdue,
   [Caption("Сообщение мастера")] Free,
   [Caption("Подписка")] Welcome,
   [Caption("Просит перезвонить")] CallMe,
   [Caption("Написал")] Incoming,
}

/// <summary>
/// Incoming is 0 here but 8 in ClientMessageKind, so the two enums must not be cast into each
/// other.
/// </summary>
public enum CallDirection
{
   [Caption("Входящий")] Incoming,
   [Caption("Исходящий")] Outgoing,
}

public enum ClientMessageState
{
   [Caption("ждёт отправки")] Queued,
   [Caption("отправлено")] Sent,
   [Caption("не отправлено")] Failed,
   [Caption("не подписан")] NotSubscribed,
   [Caption("входящее")] Received,
}

/// <summary>
/// None is 0, so the default is unmarked; Piece is the only marked variant.
/// </summary>
public enum MarkingKind
{
   [Caption("Нет")] None,
   [Caption("Штучный товар с кодом")] Piece,
}

public enum ClosingDocs
{
   [Caption("УПД")] Upd,
   [Caption("Акт и накладная ТОРГ-12")] ActAndWaybill,
}

public enum DifferenceResolution
{
   [Caption("Удержано из зарплаты")] Charged,
   [Caption("Разобрались, без санкции")] Explained,
}

public enum PayScheme
{
   [Caption("Процент от работ")] PercentOfWorks,
   [Caption("Оклад + проценты (мастер)")] MasterSalary,
   [Caption("За нормо-час")] PerHour,
}

public enum PhotoKind
{
   [Caption("Панель приборов")] Dashboard,
   [Caption("Повреждение")] Damage,
}

public enum ReceiptDelivery
{
   [Caption("—")] None,
   [Caption("Ждёт поставку")] Awaiting,
   [Caption("Поступил")] Delivered,
   [Caption("Заказ отправляется")] Sending,
   [Caption("Неизвестно, принят ли заказ")] Unsure,
}

public enum ReceiptSource
{
   [Caption("Вручную")] Manual,
   [Caption("Excel")] Excel,
   [Caption("API поставщика")] Api,
}

public enum RecommendationState
{
   [Caption("Сделано у нас")] DoneHere,
   [Caption("Сделано не у нас")] DoneElsewhere,
   [Caption("Клиент отказался")] Declined,
}

public enum SalaryAccrual
{
   [Caption("Ровно за месяц")] Fixed,
   [Caption("По отработанным сменам")] ByShifts,
   [Caption("За смену")] PerShift,
}

public enum SalaryLineKind
{
   [Caption("Работы")] Works,
   [Caption("Доплата до минимума")] ShiftMinimum,
   [Caption("Оклад")] Salary,
   [Caption("% с выручки сверх плана")] RevenueBonus,
   [Caption("% с дохода от запчастей")] PartsBonus,
   [Caption("Особая оплата")] SpecialPay,
   [Caption("Удержание за недостачу")] ShortageDeduction,
}

/// <summary>
/// Has no captions. Receipt, WriteOff and SupplierReturn share the values 0, 1 and 2 with
/// StockMovementType, but after that the two differ. Value 3 is Inventory here and InventorySurplus
/// there, and WorkOrder is 4 here but 6 there. So the two enums can't be converted by casting.
/// </summary>
public enum StockDocumentType
{
   Receipt,
   WriteOff,
   SupplierReturn,
   Inventory,
   WorkOrder,
}
