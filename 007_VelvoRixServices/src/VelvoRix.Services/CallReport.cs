using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Orders;

namespace VelvoRix.Services;

/// <summary>Сведения о звонке: <see cref="Key"/> — ключ звонка, <see cref="Number"/> — номер,
/// <see cref="Ended"/> — разговор окончен.</summary>
public sealed record CallReport(string Key, CallDirection Direction, string Number,
    DateTime StartedAt, bool Answered, int DurationSeconds, bool Ended);

/// <summary>Всё, что программе известно о номере в момент звонка — входящего или исходящего.</summary>
public sealed record CallerInfo(string Number, Client? Client,
    IReadOnlyList<string> Cars,
    IReadOnlyList<WorkOrderListItem> OpenOrders,
    IReadOnlyList<Appointment> Today, IReadOnlyList<int>? CarIds = null)
{
    /// <summary>Номер не определён (пустой).</summary>
    public bool Hidden => Number.Length == 0;
}
