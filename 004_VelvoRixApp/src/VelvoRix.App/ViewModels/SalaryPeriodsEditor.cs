/*
 * A view model for a salary settings form. The form splits each month into two parts or one
 * monthly cycle, and it chooses between counting by service month or by calendar month. Load fills
 * the observable fields from a SalaryPeriods, and each later field change calls Refresh, which
 * re-raises the derived texts. ToPeriods turns the current choices into a validated SalaryPeriods.
 * Preview uses that result with today's date to caption the current and previous parts, or it
 * shows the ServiceException message if validation fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>День месяца в выпадающем списке; 0 — последнее число.</summary>
public sealed record MonthDay(int Value, string Caption)
{
    public override string ToString() => Caption;
}

/// <summary>Редактор разбивки месяца на части и месяца сервиса; логика выбора чисел и подписей.</summary>
public partial class SalaryPeriodsEditor : ObservableObject
{
    /// <summary>
    /// Date only, with the time of day dropped. Preview uses it to find which part contains today.
    /// </summary>
    private readonly DateTime _today;
    /// <summary>
    /// While this is true, Refresh does nothing. This stops each assignment in Load from re-raising
    /// every derived property.
    /// </summary>
    private bool _loading;

    public SalaryPeriodsEditor(DateTime today)
    {
        _today = today.Date;
        StartDays = Enumerable.Range(1, 28).Select(d => new MonthDay(d, $"{d}")).ToList();
        var ends = new List<MonthDay>();
        ends.AddRange(Enumerable.Range(1, 27).Select(d => new MonthDay(d, $"{d}")));
        // Value 0 means the last day, so EndDays has 28 entries and index 27 (EndDays[^1]) is
        // "последнее".
        ends.Add(new MonthDay(0, "последнее"));
        EndDays = ends.AsReadOnly();
        Load(SalaryPeriods.Default);
    }

    /// <summary>Числа в списках «с какого».</summary>
    public IReadOnlyList<MonthDay> StartDays { get; }
    /// <summary>Числа в списках «по какое».</summary>
    public IReadOnlyList<MonthDay> EndDays { get; }

    [ObservableProperty]
    private bool _twoParts;

    [ObservableProperty]
    private bool _monthly;

    [ObservableProperty]
    private MonthDay _start = null!;

    [ObservableProperty]
    private MonthDay _firstEnd = null!;

    [ObservableProperty]
    private MonthDay _monthlyStart = null!;

    [ObservableProperty]
    private bool _byServiceMonth;

    [ObservableProperty]
    private bool _byCalendarMonth;

    private void Refresh()
    {
        if (_loading)
        {
            return;
        }
        OnPropertyChanged(nameof(SecondPartText));
        OnPropertyChanged(nameof(Preview));
        OnPropertyChanged(nameof(AsksMonth));
        OnPropertyChanged(nameof(ServiceMonthCaption));
        OnPropertyChanged(nameof(ServiceMonthText));
    }

    /// <summary>
    /// In two-part mode the cycle starts on Start, and in monthly mode it starts on MonthlyStart.
    /// </summary>
    private int CycleStart => Monthly ? MonthlyStart.Value : Start.Value;

    public string SecondPartText
    {
        get
        {
            // The first part covers the whole month when it ends the day before Start (for example
            // Start 10 and FirstEnd 9), or when Start is 1 and FirstEnd is the last day.
            if (FirstEnd.Value == Start.Value - 1 || (FirstEnd.Value == 0 && Start.Value == 1))
            {
                return "Первая часть занимает весь месяц — выберите «Раз в месяц» или другой конец.";
            }
            var from = FirstEnd.Value == 0 ? 1 : FirstEnd.Value + 1;
            var to = Start.Value == 1 ? "последнее число" : $"{Start.Value - 1} число";
            // For example, Start 5 and FirstEnd 20 give from 21 to 4. Since 4 < 21, the second
            // part ends in the following month.
            var next = Start.Value != 1 && Start.Value - 1 < from ? " следующего месяца" : "";
            return $"Вторая часть — с {from} по {to}{next}";
        }
    }

    /// <summary>Спрашивать месяц только когда он не назван числами — иначе вопрос ложный.</summary>
    public bool AsksMonth => CycleStart != 1;

    public string ServiceMonthCaption => $"за месяц сервиса — с {CycleStart}-го по {CycleStart - 1}-е следующего месяца";

    public string ServiceMonthText => $"с {CycleStart}-го по {CycleStart - 1}-е следующего месяца";

    public string Preview
    {
        get
        {
            try
            {
                var periods = ToPeriods();
                var current = periods.PartOf(_today);
                var previous = periods.Step(current, -1);
                return $"В «Зарплате» будут кнопки «{SalaryPeriods.Caption(previous.Item1, previous.Item2, _today)}» и " +
                       $"«{SalaryPeriods.Caption(current.Item1, current.Item2, _today)}».";
            }
            catch (ServiceException ex)
            {
                return ex.Message;
            }
        }
    }

    public void Load(SalaryPeriods periods)
    {
        _loading = true;
        TwoParts = !periods.Monthly;
        Monthly = periods.Monthly;
        // In monthly mode the two-part Start resets to day 1 (index 0).
        Start = StartDays[(periods.Monthly ? 1 : periods.Start) - 1];
        // In monthly mode FirstEnd defaults to day 15 (index 14), and a null FirstEnd maps to
        // "last day". A value outside 1..27 makes the indexing throw.
        FirstEnd = periods.Monthly ? EndDays[14] : (periods.FirstEnd is { } end ? EndDays[end - 1] : EndDays[^1]);
        // periods.Start must be within 1..28, or the indexing throws.
        MonthlyStart = StartDays[periods.Start - 1];
        ByServiceMonth = periods.ByServiceMonth;
        ByCalendarMonth = !periods.ByServiceMonth;
        _loading = false;
        Refresh();
    }

    public SalaryPeriods ToPeriods()
    {
        // The third argument is the start of the second part. For example, FirstEnd 0 gives 1 and
        // FirstEnd 20 gives 21. In monthly mode the third argument just repeats the start.
        var periods = Monthly
            ? new SalaryPeriods(true, MonthlyStart.Value, MonthlyStart.Value, ByServiceMonth)
            : new SalaryPeriods(false, Start.Value, FirstEnd.Value == 0 ? 1 : FirstEnd.Value + 1, ByServiceMonth);
        periods.Validate();
        return periods;
    }

    partial void OnTwoPartsChanged(bool value) => Refresh();

    partial void OnMonthlyChanged(bool value) => Refresh();

    partial void OnStartChanged(MonthDay value) => Refresh();

    partial void OnFirstEndChanged(MonthDay value) => Refresh();

    partial void OnMonthlyStartChanged(MonthDay value) => Refresh();

    partial void OnByServiceMonthChanged(bool value) => Refresh();
}
