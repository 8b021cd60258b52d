using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Orders;

/// <summary>
/// Сводка по заказам одного клиента.
/// </summary>
public sealed record ClientAccount(int Orders, long Total, long Paid, long Rest);
