using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Orders;

/// <summary>Операция по карте, готовая к показу: её собственная запись и ФИО клиента.</summary>
public sealed record CardOperationRow(CardOperation Operation, string Client)
{
    public int Id => Operation.Id;
    public DateTime Date => Operation.Date;

    /// <summary>
    /// Any kind other than Payment is shown as a refund.
    /// </summary>
    public string What => Operation.Kind == CardOperationKind.Payment
        ? "Оплата картой"
        : "Возврат на карту";

    /// <summary>
    /// Kopecks as stored; the direction is given by What, not by the sign.
    /// </summary>
    public long Amount => Operation.Amount;

    /// <summary>
    /// Номер операции, который напечатал терминал.
    /// </summary>
    public string? Pc => Operation.Pc;

    /// <summary>
    /// Почему операция не прошла – её собственный текст либо, для операции
    /// в работе, признание, что терминал не ответил.
    /// </summary>
    public string? Error => Operation.Error ?? (Operation.State is CardOperationState.Sending
        ? "Программа не дождалась ответа терминала."
        : null);
}
