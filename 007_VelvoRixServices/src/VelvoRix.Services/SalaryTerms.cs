/*
 * Gathers the pay terms of an employee's position into one value and turns them into a one-line
 * text for a payslip or report. The position overload copies each field and defaults the accrual
 * mode to Fixed when there is no position. The employee overload does the same, but uses the
 * employee's own hour rate when it is set. SalaryText chooses the salary wording from the accrual
 * mode, and Describe builds the text from the pay scheme.
 */
using VelvoRix.Data.Entities;

namespace VelvoRix.Services;

/// <summary>
/// Условия расчёта зарплаты (схема / % / оклад / план выручки / % с запчастей) по должности работника —
/// для расчётки и отчёта.
/// </summary>
public sealed record SalaryTerms(
    string? PositionName,
    PayScheme? Scheme,
    decimal? WorkPercent,
    long? MonthlySalary,
    decimal? RevenuePercent,
    long? RevenuePlan,
    decimal? PartsIncomePercent,
    long? MinDailyPay,
    long? HourPay = null,
    SalaryAccrual Accrual = SalaryAccrual.Fixed,
    long? ShiftPay = null)
{
    /// <summary>Условия выбранной должности.</summary>
    public static SalaryTerms Of(Position? p) => new(
        p?.Name,
        p?.PayScheme,
        p?.WorkPercent,
        p?.MonthlySalary,
        p?.RevenuePercent,
        p?.RevenuePlan,
        p?.PartsIncomePercent,
        p?.MinDailyPay,
        p?.HourPay,
        p?.SalaryAccrual ?? SalaryAccrual.Fixed,
        p?.ShiftPay);

    /// <summary>Условия должности со «своей» ставкой нормо-часа работника (если задана).</summary>
    public static SalaryTerms Of(Employee e) => Of(e.Position) with { HourPay = e.HourPay ?? e.Position?.HourPay };

    /// <summary>Способ получения оклада — для строк-показателей схемы (не зависит от начислений).</summary>
    private string SalaryText => Accrual switch
    {
        SalaryAccrual.PerShift => $"{Money.FormatRubShort(ShiftPay ?? 0)} за смену",
        SalaryAccrual.ByShifts => $"оклад {Money.FormatRubShort(MonthlySalary ?? 0)} в месяц по отработанным сменам",
        _ => $"оклад {Money.FormatRubShort(MonthlySalary ?? 0)} в месяц",
    };

    /// <summary>
    /// Every known scheme starts with the position name, and a missing amount prints as zero. The
    /// minimum-per-shift, revenue and parts clauses appear only when their value is above zero. The
    /// 0.## format drops trailing zeros, so a WorkPercent of 12.50 with MinDailyPay 0 gives "Name:
    /// 12.5 % от работ" and no minimum clause. For MasterSalary, a revenue percent without a plan
    /// prints "(план не задан)" in place of the plan. A null or unknown scheme gives one of two
    /// texts, depending on whether there is a position name.
    /// </summary>
    public string Describe() => Scheme switch
    {
        PayScheme.PercentOfWorks => $"{PositionName}: {WorkPercent ?? 0:0.##} % от работ"
                          + (MinDailyPay is > 0 ? $", не меньше {Money.FormatRubShort(MinDailyPay.Value)} за смену" : ""),
        PayScheme.PerHour =>
            $"{PositionName}: {Money.FormatRubShort(HourPay ?? 0)} за нормо-час"
            + (MinDailyPay is > 0 ? $", не меньше {Money.FormatRubShort(MinDailyPay.Value)} за смену" : ""),
        PayScheme.MasterSalary =>
            $"{PositionName}: {SalaryText}"
            + (RevenuePercent is > 0 ? $" + {RevenuePercent:0.##} % с выручки сверх плана {(RevenuePlan is long p ? Money.FormatRubShort(p) : "(план не задан)")}" : "")
            + (PartsIncomePercent is > 0 ? $" + {PartsIncomePercent:0.##} % с дохода от запчастей" : ""),
        _ => PositionName is null ? "должность не указана" : $"{PositionName}: схема оплаты не задана",
    };
}
