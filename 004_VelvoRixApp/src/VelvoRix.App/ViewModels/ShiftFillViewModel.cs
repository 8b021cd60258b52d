/*
 * Collects a period and a fill mode for one employee's schedule and passes them to
 * ShiftService.FillAsync on submit. SaveAsync checks both dates, then picks the mode. With ByCycle
 * it parses the work and rest day counts and sends Cycle. Otherwise Clear chooses Remove over
 * ServiceDays, and fixed counts of 2 and 2 are sent.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>Заполнение графика работы сотрудника за период: циклом или по дням работы сервиса.</summary>
public partial class ShiftFillViewModel : EditorViewModel
{
    private readonly ShiftService shifts;
    private readonly Employee employee;

    public ShiftFillViewModel(ShiftService shifts, Employee employee, DateTime from, DateTime to)
    {
        this.shifts = shifts;
        this.employee = employee;
        From = from;
        To = to;
        // Starts in service-days mode; the cycle fields are prefilled with 2 and 2 for when the
        // user switches to cycle mode.
        ByServiceDays = true;
        WorkDaysText = "2";
        OffDaysText = "2";
    }

    public override string Title => "График: " + employee.FullName;
    public override string SubmitCaption => "Заполнить";

    [ObservableProperty]
    private DateTime? from;

    [ObservableProperty]
    private DateTime? to;

    [ObservableProperty]
    private bool byServiceDays;

    [ObservableProperty]
    private bool byCycle;

    [ObservableProperty]
    private bool clear = false;

    [ObservableProperty]
    private string? workDaysText;

    [ObservableProperty]
    private string? offDaysText;

    protected override Task SaveAsync()
    {
        // The pattern both rejects an empty date and unwraps the nullable into a local for the
        // call below.
        if (From is not DateTime from) throw new ServiceException("Укажите начало периода.");
        if (To is not DateTime to) throw new ServiceException("Укажите конец периода.");

        if (ByCycle)
        {
            // Both counts must parse as integers after trimming, so " 3 " gives 3, while "3.5" or
            // null text throws.
            if (!int.TryParse(WorkDaysText?.Trim(), out var work)
                || !int.TryParse(OffDaysText?.Trim(), out var off))
            {
                throw new ServiceException("Цикл — числа: сколько дней работает и сколько отдыхает.");
            }

            return shifts.FillAsync(employee.Id, from, to, ShiftFill.Cycle, work, off);
        }

        // ByCycle is checked first, so Clear matters only outside cycle mode.
        return shifts.FillAsync(
            employee.Id, from, to, Clear ? ShiftFill.Remove : ShiftFill.ServiceDays, 2, 2);
    }
}
