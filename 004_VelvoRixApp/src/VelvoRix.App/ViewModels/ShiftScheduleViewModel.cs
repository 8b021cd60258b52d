/*
 * Display models for a shift schedule grid: a header record per day, a cell per employee and day,
 * and a row per employee holding its cells. Changing a cell's IsWorking refreshes that cell's
 * ToolTip, but the row's day count only updates when Refresh is called.
 */
using VelvoRix.Data.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows;
using Microsoft.Win32;

namespace VelvoRix.App.ViewModels;

public sealed record ShiftDayHeader(string Number, string Weekday,
    bool IsServiceOff, bool IsToday, bool IsWeekStart = false,
    bool IsPast = false, string OnShift = "");

/// <summary>Одна ячейка графика: день × сотрудник.</summary>
public partial class ShiftCell : ObservableObject
{
    public bool IsPast { get; }
    public ShiftCell(int employeeId, DateTime date, bool isWorking, bool isServiceOff, bool isToday, bool isPast = false) { IsPast = isPast; EmployeeId = employeeId; Date = date; IsServiceOff = isServiceOff; IsToday = isToday; IsWorking = isWorking; }
    public int EmployeeId { get; }
    public DateTime Date { get; }
    public bool IsServiceOff { get; }
    public bool IsToday { get; }

    [ObservableProperty]
    private bool _isWorking;

    /// <summary>
    /// ToolTip is computed from IsWorking, so without this hook bound views would keep the old
    /// text.
    /// </summary>
    partial void OnIsWorkingChanged(bool value) => OnPropertyChanged(nameof(ToolTip));

    public string ToolTip => $"{Date:dddd, d MMMM}: {(IsWorking ? "работает" : "выходной")}";
}

/// <summary>Строка таблицы графика — сотрудник с ячейками по дням.</summary>
public partial class ShiftRow(Employee employee, List<ShiftCell> cells) : ObservableObject
{
    public Employee Employee { get; } = employee;
    /// <summary>
    /// Gives an empty string when the employee has no position.
    /// </summary>
    public string Position => Employee.Position?.Name ?? "";
    public List<ShiftCell> Cells { get; } = cells;
    /// <summary>
    /// Recounted on each read, e.g. three working cells out of seven gives "3 дн.".
    /// </summary>
    public string CountText => $"{Cells.Count(c => c.IsWorking)} дн.";
    /// <summary>
    /// The row does not watch its cells, so callers must call this after toggling one.
    /// </summary>
    public void Refresh() => OnPropertyChanged(nameof(CountText));
}
