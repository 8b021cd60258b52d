using VelvoRix.Data.Entities;
using VelvoRix.Data.Postgres;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Stock;

/// <summary>Одна строка партии при возврате товара поставщику.</summary>
public sealed record ReturnLineData(int BatchId, long Quantity);

/// <summary>
/// Параметры проведения возврата поставщику (ветка «возврат оплаты будет»).
///
/// <para>Если <see cref="Method"/> = <see cref="SupplierRefundMethod.OnAccount"/>,
/// поля <see cref="CashAccountId"/> и <see cref="Amount"/> игнорируются —
/// сумма на счёт не попадает (зачтена в возврат долга);</para>
///
/// <para>Если <see cref="Method"/> = Card/Cash — деньги возвращаются в выбранную
/// кассу суммой <paramref name="Amount"/> (в копейках).</para>
/// </summary>
public sealed record SupplierRefundData(
    SupplierRefundMethod Method,
    int? CashAccountId,
    long? Amount = null)
{
    public static SupplierRefundData OnAccount { get; } =
        new(SupplierRefundMethod.OnAccount, CashAccountId: null);
}
