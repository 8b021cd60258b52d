namespace VelvoRix.Services.Fleet;

using VelvoRix.Data.Entities;

/// <summary>Строка списка контрактов: договор + расчётные цифры.</summary>
public sealed record ContractRow(FleetContract Contract, string Client,
    long Debt, long Overdue, int OverdueDays, int Cars, int OpenOrders)
{
    /// <summary>Сколько ещё можно досчитать под лимит; null — лимита нет.</summary>
    public long? Left => Contract.DebtLimit is long l ? l - Debt : null;
    /// <summary>B — всего начислено (закрытые заказы).</summary>
    public long Total { get; init; }
    /// <summary>C — всего оплачено по счётчику.</summary>
    public long Paid { get; init; }
    /// <summary>Получено — все приходы, в том числе кассовые.</summary>
    public long Received { get; init; }
    /// <summary>A — остаток к оплате.</summary>
    public long Rest { get; init; }

    /// <summary>Предоплата — только кассовый приход по заказ-наряду.
    /// Предоплата строкам заказов контрактника не раздаётся, остаётся общим
    /// авансом: компания закрывает собой то, что ещё не начислено.</summary>
    public long Advance { get; init; }

    /// <summary>B после зачета предоплаты: то, что осталось начислить дальше.</summary>
    public long InWork => Rest - Debt;
}

/// <summary>Строка таблицы «закрытые заказы» карточки контракта.</summary>
public sealed record ContractOrderRow(int Id, DateTime Date, string? Car,
    WorkOrderStatus Status, DateTime? ClosedAt, long Total, long Paid,
    DateTime? Due, int? DocNumber, DateTime? DocDate, int? FleetDocumentId,
    DateTime Today)
{
    /// <summary>Долг заказа. Закрытый долг считается всегда — он начислен.
    /// Предоплата долг не гасит: она общая на контракт, её зачисляет корп,
    /// когда начислений не хватает.</summary>
    public long Debt => Status == WorkOrderStatus.Closed
        ? Math.Max(0, Total - Paid) : 0;

    /// <summary>Просроченный долг — горит красным в сводке.</summary>
    public bool IsOverdue => Debt > 0 && Due is DateTime d && d < Today;
}

/// <summary>Строка таблицы «поступления».</summary>
public sealed record ContractPaymentRow(int Id, DateTime Date, int? OrderId,
    string Cash, long Amount, string? Comment, bool IsCanceled)
{
    /// <summary>
    /// Not part of the positional constructor, so it stays false unless an object initializer sets
    /// it; with-expressions keep the source row's value.
    /// </summary>
    public bool IsReceipt { get; init; }
    /// <summary>
    /// Starts as an empty string rather than null, so a row built without setting it can still be
    /// shown or concatenated without a null check.
    /// </summary>
    public string What { get; init; } = "";
}
