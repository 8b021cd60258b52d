using System.Globalization;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Строка «сотрудник ↔ выбрали ли на эту работу».</summary>
public partial class ExecutorRow : ObservableObject
{
    /// <summary>
    /// A row that is not selected starts with no share text, so a share of 0 is never shown for it.
    /// IsSelected is set before Toggled can have a subscriber, so building a row never triggers a
    /// split.
    /// </summary>
    public ExecutorRow(Employee employee, bool selected, decimal share, SpecialPayData? special)
    {
        Employee = employee;
        IsSelected = selected;
        ShareText = selected ? Percent.Format(share) : null;
        _special = special;
    }

    public Employee Employee { get; }
    public event Action? Toggled;

    [ObservableProperty]
    private bool _isSelected;

    partial void OnIsSelectedChanged(bool value)
    {
        if (!value)
        {
            // Доля и спецоплата живут, только пока сотрудник в списке исполнителей.
            ShareText = null;
            Special = null;
        }
        // Fires on both selecting and deselecting. The editor hooks SplitEqually here, so every
        // toggle evenly redistributes the shares among the selected rows and overwrites shares
        // typed by hand.
        Toggled?.Invoke();
    }

    [ObservableProperty]
    private string? _shareText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSpecial), nameof(SpecialText))]
    private SpecialPayData? _special;

    /// <summary>Задана ли спецоплата (вместо обычных процентов с этой работы).</summary>
    public bool HasSpecial => Special is not null;

    /// <summary>Одной строкой, чем эта спецоплата отличается от обычной: сколько процентов вместо скольких,
    /// либо своя фиксированная сумма. <c>null</c>, если спецоплаты нет.</summary>
    public string? SpecialText => Special is { } sp
        ? (sp.Percent is { } pct
            ? Percent.Format(pct) + " % вместо " + Percent.Format(SpecialPayEditorViewModel.UsualPercent(Employee)) + " %"
            : sp.Amount is { } amount ? "своя сумма " + Money.FormatRub(amount) : null)
        : null;
}

/// <summary>
/// Выбор исполнителей для работы. Одноразово — нажатие кнопки «исполнители» выбранной работы; если переключить
/// «Применить ко всем другим работам», выбор придёт и в остальные работы наряда, у которых пока нет исполнителя.
/// </summary>
public partial class ExecutorsEditorViewModel : EditorViewModel
{
    private readonly string _workName;
    private readonly long _workSum;
    private readonly long _workHours;

    public ExecutorsEditorViewModel(string workName, List<Employee> employees,
        IReadOnlyList<ExecutorData> current, long workSum = 0, long workHours = 0)
    {
        _workName = workName;
        _workSum = workSum;
        _workHours = workHours;
        Rows = employees
            .Select(e =>
            {
                // Matched by employee id. An employee with no executor entry comes in unselected,
                // with share 0 and no special pay. An executor whose employee is not in the list
                // gets no row and is left out of Result.
                var c = current.FirstOrDefault(c => c.EmployeeId == e.Id);
                return new ExecutorRow(e, c is not null, c?.SharePercent ?? 0, c?.Special);
            })
            .ToList();
        // Subscribed only after all rows exist, so the selection that comes from the existing
        // executors keeps its saved shares instead of being split evenly.
        foreach (var row in Rows) row.Toggled += SplitEqually;
    }

    public bool AllowSpecialPay { get; init; } = true;

    public override string Title => "Исполнители: " + _workName;
    public override double DialogWidth => 760;
    public List<ExecutorRow> Rows { get; }

    /// <summary>Результат; для этой формы — выбор для <b>этой</b> работы.</summary>
    public List<ExecutorData> Result { get; private set; } = [];

    /// <summary>Сколько работ в нарядe ещё без исполнителей — для надписи под переключателем.</summary>
    public int OthersWithout { get; init; }
    /// <summary>Показывать ли «Применить ко всем другим работам» — когда такие работы есть.</summary>
    public bool CanApplyToOthers => OthersWithout > 0;
    public string ApplyToOthersText => $"Применить ко всем работам без исполнителя в этом наряде ({OthersWithout})";
    [ObservableProperty]
    private bool _applyToOthers;

    [RelayCommand]
    private void EditSpecial(ExecutorRow row)
    {
        // Спецоплата — часть выбора именно этого сотрудника, поэтому отметка появляется сама.
        if (!row.IsSelected) row.IsSelected = true;

        // Доля — то, от чего отсчитывается спецоплата; без доли считается 100 %.
        var share = decimal.TryParse(row.ShareText?.Replace('.', ',').Trim(),
            NumberStyles.Number, CultureInfo.GetCultureInfo("ru-RU"), out var s) && s > 0 && s <= 100 ? s : 100;
        // If the row was just ticked above, the split has already run, so the share read here is
        // the even one. A dot is accepted as the decimal separator: "33.5" is read as 33,5. Text
        // that is empty, unparsable, zero or above 100 counts as 100.
        var vm = new SpecialPayEditorViewModel(_workName, row.Employee, _workSum, share, row.Special, _workHours);
        if (VelvoRix.App.Views.EditDialog.Open(vm)) row.Special = vm.Result;
    }

    /// <summary>Делит 100 % поровну между выбранными.</summary>
    [RelayCommand]
    private void SplitEqually()
    {
        var sel = Rows.Where(r => r.IsSelected).ToList();
        if (sel.Count == 0) return;
        // Each share is rounded to two decimals and the remainder goes to the first selected row.
        // With 3 rows each gets 33,33 and the first gets 100 − 66,66 = 33,34, so the sum is
        // exactly 100.
        var each = Math.Round(100m / sel.Count, 2);
        foreach (var r in sel) r.ShareText = Percent.Format(each);
        // остаток округления — первому выбранному
        sel[0].ShareText = Percent.Format(100m - each * (sel.Count - 1));
    }

    protected override Task SaveAsync()
    {
        var selected = Rows.Where(r => r.IsSelected).ToList();
        // Один выбранный, но без явной доли = 100 %.
        if (selected.Count == 1 && string.IsNullOrWhiteSpace(selected[0].ShareText)) selected[0].ShareText = "100";
        var list = selected
            .Select(r => new ExecutorData(r.Employee.Id,
                Percent.Parse(r.ShareText, "Доля «" + r.Employee.FullName + "»"), r.Special)).ToList();
        // The check is an exact decimal comparison, so 99,99 is rejected. An empty selection skips
        // the check and saves an empty list.
        if (list.Count > 0 && list.Sum(r => r.SharePercent) != 100)
            throw new ServiceException("Доли исполнителей в сумме должны давать 100 %. Нажмите «Поровну», " +
                                       "чтобы разделить автоматически.");
        Result = list;
        return Task.CompletedTask;
    }
}
