/*
 * Record holding one position's pay settings; start time and grants are set only through object
 * initializers.
 */
namespace VelvoRix.Services;

using VelvoRix.Data.Entities;

/// <summary>
/// When omitted, the trailing pay amounts default to null and accrual defaults to per shift.
/// </summary>
public sealed record PositionData(
    int Id,
    string Name,
    PayScheme PayScheme,
    decimal? WorkPercent,
    long? MonthlySalary,
    decimal? RevenuePercent,
    decimal? PartsIncomePercent,
    long? MinDailyPay = null,
    long? RevenuePlan = null,
    long? HourPay = null,
    SalaryAccrual SalaryAccrual = SalaryAccrual.PerShift,
    long? ShiftPay = null)
{
    public DateTime? Since { get; init; }
    public Grant? Grants { get; init; }
};
