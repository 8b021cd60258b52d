using VelvoRix.Data;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Orders;

/// <summary>Исполнитель работы в заказе.</summary>
public sealed record ExecutorData(int EmployeeId, decimal SharePercent, SpecialPayData? Special = null);
