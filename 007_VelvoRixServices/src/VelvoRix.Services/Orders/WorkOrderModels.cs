/*
 * Plain records carry a work order for saving, with its work and part lines, optional intake
 * details and discounts, plus a filter describing which work orders to list.
 */
using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Orders;

/// <summary>
/// Данные заказ-наряда для сохранения.
/// </summary>
public sealed record WorkOrderData(int Id, DateTime Date, int ClientId, int? CarId, int? Mileage, string Complaint, string? Recommendations, decimal WorksDiscountPercent, decimal PartsDiscountPercent, string? Comment, IReadOnlyList<WorkLineData> Works, IReadOnlyList<PartLineData> Parts)
{
 /// <summary>
 /// These init-only properties are outside the positional constructor, so callers may set them in
 /// an object initializer or leave them null.
 /// </summary>
 public IntakeData? Intake { get; init; }
 public long? WorksDiscountAmount { get; init; }
 public long? PartsDiscountAmount { get; init; }
 public int? Version { get; init; }
}

public sealed record IntakeData(DateTime? DueDate, string? Completeness, string? Damages, string? ClientParts);

/// <summary>
/// Only From and To are required; every other criterion defaults to null or false.
/// </summary>
public sealed record WorkOrderFilter(DateTime From, DateTime To, WorkOrderStatus? Status = null, bool OnlyOpen = false, string? Search = null, int? ClientId = null, int? CarId = null, IReadOnlyCollection<int>? Ids = null);
