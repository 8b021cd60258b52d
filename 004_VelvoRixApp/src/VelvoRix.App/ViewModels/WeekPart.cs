/*
 * One row of the working-hours editor, covering several weekdays that share hours. A new row is a
 * working row with the default open and close times as text. ToDays gives each listed day the same
 * values, parsing Open and Close with the caption plus a field label.
 */
using VelvoRix.Services.Orders;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>Одна строка редактора графика работы — сегмент недели с общими часами.</summary>
public partial class WeekPart(string caption, IReadOnlyList<DayOfWeek> days) : ObservableObject
{
    public string Caption { get; } = caption;

    public IReadOnlyList<DayOfWeek> Days { get; } = days;

    [ObservableProperty] private bool _works = true;
    [ObservableProperty] private string _open = WorkingHours.Format(WorkingHours.DefaultOpen);
    [ObservableProperty] private string _close = WorkingHours.Format(WorkingHours.DefaultClose);

    /// <summary>Раскладка сегмента по отдельным дням недели.</summary>
    public IEnumerable<DaySchedule> ToDays() => Days.Select(d => new DaySchedule(d, Works,
        WorkingHours.ParseTime(Open, Caption + ", открытие"),
        WorkingHours.ParseTime(Close, Caption + ", закрытие")));
}
