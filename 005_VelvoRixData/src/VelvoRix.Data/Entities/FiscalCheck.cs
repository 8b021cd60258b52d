// ReSharper disable ClassNeverInstantiated.Global

using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

/// <summary>Чек фискального регистратора, пробитый программой.</summary>
[Caption("Чек")]
public class FiscalCheck : EntityBase, IHasTitle
{
    /// <summary>Когда пробит чек.</summary>
    [Caption("Дата")] public DateTime Date { get; set; }

    /// <summary>За какую оплату пробит.</summary>
    [Caption("Оплата")]
    public int PaymentId { get; set; }

    /// <summary>
    /// Navigation for PaymentId; it stays null unless the payment is loaded with the check.
    /// </summary>
    public Payment? Payment { get; set; }

    [Caption("Вид")] public FiscalCheckKind Kind { get; set; }

    [Caption("Состояние")] public FiscalCheckState State { get; set; }

    /// <summary>Какой чек возвращает этот.</summary>
    [AuditIgnore] public int? ReturnOfId { get; set; }

    #region Суммы

    /// <summary>Сумма чека.</summary>
    [Caption("Сумма"), Money]
    public long Amount { get; set; }

    /// <summary>Наличными по чеку.</summary>
    [Caption("Наличными"), Money]
    public long Cash { get; set; }

    /// <summary>Безналом по чеку.</summary>
    [Caption("Безналичными"), Money]
    public long Electronic { get; set; }

    /// <summary>Зачёт предоплаты по чеку.</summary>
    [Caption("Зачёт предоплаты"), Money]
    public long Prepaid { get; set; }

    #endregion

    #region По состоянию из ККТ

    /// <summary>Номер чека в ККТ.</summary>
    [Caption("Номер чека")]
    public int? Number { get; set; }

    [Caption("Смена")] public int? Session { get; set; }

    /// <summary>Ссылка на чек.</summary>
    [AuditIgnore] public string? Url { get; set; }

    #endregion

    [AuditIgnore]
    public string? CardId { get; set; }

    [Caption("Ошибка")]
    public string? Error { get; set; }

    /// <summary>Кто пробил чек.</summary>
    [Caption("Кассир")]
    public int? EmployeeId { get; set; }

    public Employee? Employee { get; set; }

    /// <summary>
    /// Unmapped, so the flag lives only on the object in memory and is false again whenever the
    /// check is read back from the database.
    /// </summary>
    [NotMapped] public bool OutcomeUnknown { get; set; }

    /// <summary>
    /// With a Number, for example 15 in session 3, the title reads "Чек № 15 (смена 3)", and a null
    /// Session leaves nothing after "смена". Without a Number it names the payment instead, for
    /// example "Чек к оплате № 7".
    /// </summary>
    [NotMapped] public string Title => Number is int n ? $"Чек № {n} (смена {Session})" : $"Чек к оплате № {PaymentId}";

    /// <summary>С какого компьютера пробит.</summary>
    [Caption("Компьютер")] public string Pc { get; set; } = "";

    /// <summary>
    /// Non-null and empty by default, and kept out of the journal by AuditIgnore like the other raw
    /// fields here.
    /// </summary>
    [AuditIgnore]
    public string Request { get; set; } = "";

    [AuditIgnore] public string IdCommand { get; set; } = "";
}

#region Эквайринг

/// <summary>Операция по терминалу эквайринга.</summary>
[Caption("Операция терминала")]
public class CardOperation : EntityBase, IHasTitle
{
    /// <summary>Когда выполнена.</summary>
    [Caption("Дата")] public DateTime Date { get; set; }

    [Caption("Вид")] public CardOperationKind Kind { get; set; }

    [Caption("Состояние")] public CardOperationState State { get; set; }

    [Caption("Сумма"), Money]
    public long Amount { get; set; }

    [AuditIgnore]
    public string? CardId { get; set; }

    /// <summary>Квитанция терминала.</summary>
    [AuditIgnore] public string? Slip { get; set; }

    [Caption("Ошибка")]
    public string? Error { get; set; }

    [AuditIgnore] public PaymentKind For { get; set; }

    /// <summary>
    /// Required, unlike WorkOrderId and PaymentId, so every card operation holds a client id even
    /// when no order or payment is linked.
    /// </summary>
    [AuditIgnore] public int ClientId { get; set; }

    [AuditIgnore]
    public int? WorkOrderId { get; set; }

    [AuditIgnore]
    public int CashAccountId { get; set; }

    [AuditIgnore] public string? Comment { get; set; }

    [AuditIgnore]
    public int? ReturnOfPaymentId { get; set; }

    #region Для чека

    [AuditIgnore]
    public bool Cancels { get; set; }

    [AuditIgnore]
    public string? Reason { get; set; }

    /// <summary>
    /// Nullable, so a card operation can carry no check kind at all. The Check* fields in this
    /// region use the same names as FiscalCheck's Kind, Amount, Cash, Electronic and Prepaid.
    /// </summary>
    [AuditIgnore]
    public FiscalCheckKind? CheckKind { get; set; }

    [AuditIgnore]
    public string? CheckRequest { get; set; }

    [AuditIgnore] public long CheckAmount { get; set; }
    [AuditIgnore] public long CheckCash { get; set; }
    [AuditIgnore] public long CheckElectronic { get; set; }
    [AuditIgnore] public long CheckPrepaid { get; set; }

    /// <summary>
    /// Only the id is kept, with no navigation property; ReturnOfPaymentId and PaymentId are stored
    /// the same way.
    /// </summary>
    [AuditIgnore]
    public int? ReturnOfCheckId { get; set; }

    #endregion

    [AuditIgnore]
    public int? PaymentId { get; set; }

    /// <summary>Кто провёл операцию.</summary>
    [AuditIgnore]
    public int? EmployeeId { get; set; }

    /// <summary>С какого компьютера.</summary>
    [Caption("Компьютер")]
    public string Pc { get; set; } = "";

    [AuditIgnore]
    public string IdCommand { get; set; } = "";

    /// <summary>
    /// Every Kind except Payment is titled "Возврат на карту". The date follows as day.month.year
    /// hours:minutes.
    /// </summary>
    [NotMapped]
    public string Title => $"{(Kind == CardOperationKind.Payment ? "Оплата картой" : "Возврат на карту")}" +
                           $" от {Date:dd.MM.yyyy HH:mm}";
}
#endregion
