/*
 * Edits the pay settings of a position. The constructor copies an existing Position into string
 * input fields, or uses defaults when it is null. The selected scheme and the three accrual flags
 * decide which fields the view shows. SaveAsync parses only the fields that belong to the current
 * scheme, sends null for the rest, and passes one PositionData to PositionService. _position gives
 * both the title and the Id sent on save, which is 0 for a new position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Редактор должности.
/// </summary>
public partial class PositionEditorViewModel : EditorViewModel
{
    private readonly PositionService _positions;
    private readonly Position? _position;

    public PositionEditorViewModel(PositionService positions, Position? position, bool byHours)
    {
        _positions = positions;
        _position = position;

        Grants = GrantChoice.Of(position?.Grants ?? Grant.None);

        // PerHour is listed only when byHours is set or the edited position already uses it. This
        // keeps the First lookup below from throwing for an existing hourly position when byHours
        // is false.
        Schemes = [.. Enum.GetValues<PayScheme>()
            .Where(s => s != PayScheme.PerHour || byHours || position?.PayScheme == PayScheme.PerHour)
            .Select(s => new Choice<PayScheme>(s, AuditFormatter.EnumCaption(s)))];
        Name = position?.Name ?? "";
        // A new position starts on PercentOfWorks, which is never filtered out, so First always
        // finds a match.
        SelectedScheme = Schemes.First(c => c.Value == (position?.PayScheme ?? PayScheme.PercentOfWorks));
        WorkPercent = Percent.Format(position?.WorkPercent);
        MonthlySalary = position?.MonthlySalary is { } salary ? Money.ToInput(salary) : "";
        RevenuePercent = Percent.Format(position?.RevenuePercent);
        RevenuePlan = position?.RevenuePlan is { } revenue ? Money.ToInput(revenue) : "";
        PartsIncomePercent = Percent.Format(position?.PartsIncomePercent);
        MinDailyPay = position?.MinDailyPay is { } minimum ? Money.ToInput(minimum) : "";
        HourPay = position?.HourPay is { } hourPay ? Money.ToInput(hourPay) : "";
        ShiftPay = position?.ShiftPay is { } shiftPay ? Money.ToInput(shiftPay) : "";

        // The single stored accrual becomes three mutually exclusive flags, and a new position
        // defaults to Fixed. Exactly one flag starts true, and Accrual turns them back into one
        // value on save.
        SalaryAccrual accrual = position?.SalaryAccrual ?? SalaryAccrual.Fixed;
        SalaryFixed = accrual == SalaryAccrual.Fixed;
        SalaryByShifts = accrual == SalaryAccrual.ByShifts;
        SalaryPerShift = accrual == SalaryAccrual.PerShift;
    }

    public override string Title => _position is null ? "Новая должность" : _position.Name;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMonthlySalary))]
    public partial bool SalaryFixed { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMonthlySalary))]
    public partial bool SalaryByShifts { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMonthlySalary))]
    public partial bool SalaryPerShift { get; set; }

    /// <summary>
    /// Monthly salary is hidden only for per-shift accrual, because that case pays through ShiftPay
    /// instead.
    /// </summary>
    public bool HasMonthlySalary => !SalaryPerShift;

    [ObservableProperty]
    public partial string ShiftPay { get; set; }

    /// <summary>
    /// PerShift takes precedence over ByShifts, and Fixed is the fallback when neither is set. For
    /// example, SalaryByShifts true with SalaryPerShift false gives ByShifts.
    /// </summary>
    private SalaryAccrual Accrual =>
        SalaryPerShift ? SalaryAccrual.PerShift
        : SalaryByShifts ? SalaryAccrual.ByShifts
        : SalaryAccrual.Fixed;

    public IReadOnlyList<Choice<PayScheme>> Schemes { get; }

    [ObservableProperty]
    public partial string Name { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPercentScheme), nameof(IsMasterScheme), nameof(IsHourScheme),
        nameof(HasShiftMinimum))]
    public partial Choice<PayScheme> SelectedScheme { get; set; }

    public bool IsPercentScheme => SelectedScheme.Value == PayScheme.PercentOfWorks;
    public bool IsMasterScheme => SelectedScheme.Value == PayScheme.MasterSalary;
    public bool IsHourScheme => SelectedScheme.Value == PayScheme.PerHour;

    /// <summary>
    /// Every scheme except MasterSalary has a shift minimum, which matches the MinDailyPay
    /// condition in SaveAsync.
    /// </summary>
    public bool HasShiftMinimum => !IsMasterScheme;

    [ObservableProperty]
    public partial string HourPay { get; set; }

    [ObservableProperty]
    public partial string WorkPercent { get; set; }

    /// <summary>
    /// Оклад — за месяц (<see cref="Position.MonthlySalary"/>).
    /// </summary>
    [ObservableProperty]
    public partial string MonthlySalary { get; set; }

    /// <summary>В процентах: "2" = две сотых части выручки сверх плана.</summary>
    [ObservableProperty]
    public partial string RevenuePercent { get; set; }

    [ObservableProperty]
    public partial string RevenuePlan { get; set; }

    [ObservableProperty]
    public partial string PartsIncomePercent { get; set; }

    // Минимум за смену — для всех схем, кроме мастера.
    [ObservableProperty]
    public partial string MinDailyPay { get; set; }

    /// <summary>
    /// Fields outside the chosen scheme are sent as null even if the user filled them earlier. For
    /// example, a MasterSalary position with per-shift accrual sends ShiftPay and the revenue
    /// fields, with MonthlySalary, MinDailyPay, WorkPercent and HourPay all null. A non-master
    /// scheme always saves Fixed accrual, whatever the flags show.
    /// </summary>
    protected override async Task SaveAsync()
    {
        bool master = IsMasterScheme;
        await _positions.SaveAsync(new PositionData(
            _position?.Id ?? 0,
            Name,
            SelectedScheme.Value,
            WorkPercent: IsPercentScheme ? Percent.ParseOptional(WorkPercent, "Процент от работ", 100m) : null,
            MonthlySalary: !master || SalaryPerShift ? null : Money.ParseOptional(MonthlySalary, "Оклад"),
            RevenuePercent: master ? Percent.ParseOptional(RevenuePercent, "Процент сверх плана", 100m) : null,
            PartsIncomePercent: master ? Percent.ParseOptional(PartsIncomePercent, "Процент с дохода от запчастей", 100m) : null,
            MinDailyPay: master ? null : Money.ParseOptional(MinDailyPay, "Минимум за смену"),
            RevenuePlan: master ? Money.ParseOptional(RevenuePlan, "План выручки") : null,
            HourPay: IsHourScheme ? Money.ParseOptional(HourPay, "Ставка за нормо-час") : null,
            SalaryAccrual: master ? Accrual : SalaryAccrual.Fixed,
            ShiftPay: master && SalaryPerShift ? Money.ParseOptional(ShiftPay, "Ставка за смену") : null)
        { Since = Since, Grants = GrantChoice.Ticked(Grants) });
    }

    [ObservableProperty]
    public partial DateTime? Since { get; set; }

    /// <summary>
    /// Replaced in the constructor by one choice per grant, based on the position's grants or
    /// Grant.None. Only the ticked choices are saved.
    /// </summary>
    public List<GrantChoice> Grants { get; } = [];

    /// <summary>
    /// True when editing an existing position rather than creating a new one.
    /// </summary>
    public bool IsExisting => _position is not null;
}
