using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Maintenance;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>Строка-работа в «сделано не у нас»: галка, дата и пробег, куда человек вписал, сделав.</summary>
public sealed partial class DoneElsewhereLine : ObservableObject
{
    private readonly DoneElsewhereEditorViewModel _editor;

    /// <summary>
    /// Set while Put writes Date and MileageText, so the change handlers don't take the fill for a
    /// user edit, clear the mileage or move the carry-over.
    /// </summary>
    private bool _filling;

    /// <summary>Дата, которой проставлен пробег <see cref="MileageText"/> сам;
    /// пробег сбрасывается, когда дату меняют на другую. null — в строке свой пробег.</summary>
    private DateTime? _autoKmFor;

    public DoneElsewhereLine(DoneElsewhereEditorViewModel editor, MaintenanceRow row)
    {
        _editor = editor;
        Row = row;
    }

    public MaintenanceRow Row { get; }

    public string Name => Row.Item.Name;
    public string Detail => MaintenanceSchedule.DetailText(Row);

    [ObservableProperty] private bool isChecked;

    [ObservableProperty] private DateTime? date;

    [ObservableProperty] private string mileageText = "";

    /// <summary>Подставить дату и расчётный пробег, оставшись галкой.</summary>
    internal void Put(DateTime? date, string km)
    {
        _filling = true;
        Date = date;
        MileageText = km;
        // Only a non-empty mileage is tied to its date; an empty one has nothing to reset when the
        // date changes.
        _autoKmFor = date is not null && km.Length > 0 ? date.Value.Date : null;
        _filling = false;
    }

    /// <summary>Километры из поля: только цифры, пусто — не записывать.</summary>
    internal int? Mileage()
    {
        // Non-digits are dropped, so "12 345 km" reads as 12345; a number above int.MaxValue fails
        // TryParse and stops the save with the message.
        var digits = new string(MileageText.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 0) return null;
        if (!int.TryParse(digits, out var km))
            throw new ServiceException($"«{Name}»: пробег — число километров.");
        return km;
    }

    /// <summary>Отметили — сразу берём последнюю дату и пробег из поседних.</summary>
    partial void OnIsCheckedChanged(bool value)
    {
        // Unchecking keeps the date and mileage, and re-checking a line that still has a date
        // doesn't overwrite it.
        if (value && Date is null)
            _editor.Fill(this);
    }

    /// <summary>Дату ввели сами: галка встала, и следующие берут эту дату, а не последнюю.</summary>
    partial void OnDateChanged(DateTime? value)
    {
        if (_filling) return;

        // Пробег был посчитан на старую дату — на новой он другой (работа могла истечь по годам).
        if (_autoKmFor is { } autoKmFor && (value is null || value.Value.Date != autoKmFor))
            Put(value, "");

        // Clearing the date neither unchecks the line nor makes it the carry-over source.
        if (value is null) return;
        // Date is already set here, so checking the box doesn't run Fill.
        IsChecked = true;
        _editor.Edited(this);
    }

    partial void OnMileageTextChanged(string value)
    {
        if (_filling) return;

        _autoKmFor = null;
        if (value.Length == 0) return;
        IsChecked = true;
        _editor.Edited(this);
    }
}

/// <summary>«Сделано не у нас»: список работ с галочкой, датой и пробегом
/// в один заход. Новую строку подставляют по «заносу»: последняя отмеченная строка, а без неё —
/// сегодняшнее число и пробег машины.</summary>
public partial class DoneElsewhereEditorViewModel : EditorViewModel
{
    private readonly CarHistoryService _history;
    private readonly int _carId;
    private readonly int? _mileageNow;

    /// <summary>Строка, из который брали последнее — только её дата и пробег едут в новую строку
    /// дальше; строку, стёртую галкой, заносу больше не двигают.</summary>
    private DoneElsewhereLine? _last;

    public DoneElsewhereEditorViewModel(CarHistoryService history, int carId,
        IReadOnlyList<MaintenanceRow> rows, int? mileage)
    {
        _history = history;
        _carId = carId;
        _mileageNow = mileage;
        Lines = rows.Select(r => new DoneElsewhereLine(this, r)).ToList();
    }

    public override string Title => "Сделано не у нас";
    public override string SubmitCaption => "Отметить";
    public override double DialogWidth => 700;

    public IReadOnlyList<DoneElsewhereLine> Lines { get; }

    [ObservableProperty] private string? comment;

    /// <summary>Отметили строчку: её поля — последние из тех, куда вписывали.</summary>
    internal void Fill(DoneElsewhereLine line)
    {
        var last = _last;
        // An unchecked or undated last line isn't copied, and a line never copies itself; both
        // fall back to today and the car's current mileage.
        if (last is { IsChecked: true, Date: { } date } && !ReferenceEquals(last, line))
            line.Put(date, last.MileageText);
        else
            line.Put(DateTime.Today, _mileageNow?.ToString() ?? "");
        // The fallback fill also becomes the source for the next line.
        _last = line;
    }

    /// <summary>Дату или пробег в строке ввели сами.</summary>
    internal void Edited(DoneElsewhereLine line) => _last = line;

    protected override async Task SaveAsync()
    {
        var items = new List<DoneElsewhere>();
        foreach (var line in Lines.Where(l => l.IsChecked))
        {
            if (line.Date is not { } date)
                throw new ServiceException($"Укажите, когда сделали «{line.Name}».");
            // Only the day counts: any time today passes, tomorrow fails.
            if (date.Date > DateTime.Today)
                throw new ServiceException($"«{line.Name}»: дата — не позже сегодняшней.");
            // Mileage() can throw, so one bad line aborts the whole save before anything is sent.
            items.Add(new DoneElsewhere(line.Row.Item.Id, date, line.Mileage()));
        }
        if (items.Count == 0)
            throw new ServiceException("Поставьте галочку у того, что сделали не у нас.");

        await _history.MarkDoneElsewhereAsync(_carId, items, Comment);
    }
}
