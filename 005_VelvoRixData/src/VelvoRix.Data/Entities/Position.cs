/*
 * A staff position with its access grants and pay settings. Every pay amount and percentage is
 * nullable, so each one can be left unset; amounts are Money longs and percentages are decimals.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

/// <summary>Должность сотрудника.</summary>
[Caption("Должность")]
public class Position : SoftDeletableEntity, INamed, IHasTitle
{
    [Caption("Название")] public string Name { get; set; } = "";

    [Caption("Схема оплаты")] public PayScheme PayScheme { get; set; }

    [Caption("Допуски")] public Grant Grants { get; set; }

    /// <summary>
    /// Holds a percentage as a decimal, like RevenuePercent and PartsIncomePercent.
    /// </summary>
    [Caption("% от работ")] public decimal? WorkPercent { get; set; }

    [Caption("Оклад")] [Money] public long? MonthlySalary { get; set; }

    [Caption("Как начислять оклад")] public SalaryAccrual SalaryAccrual { get; set; }

    [Caption("За смену")] [Money] public long? ShiftPay { get; set; }

    [Caption("% сверх плана")] public decimal? RevenuePercent { get; set; }

    [Caption("План выручки в месяц")] [Money] public long? RevenuePlan { get; set; }

    [Caption("% с дохода от запчастей")] public decimal? PartsIncomePercent { get; set; }

    [Caption("Минимум за смену")] [Money] public long? MinDailyPay { get; set; }

    [Caption("₽ за нормо-час")] [Money] public long? HourPay { get; set; }

    [NotMapped] public string Title => Name;
}
