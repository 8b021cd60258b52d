/*
 * A dialog for taking over a shift. The user recounts the cash in the desk, and submit passes the
 * counted amount, comment and notes to CashShiftService.OpenAsync. CashShiftState supplies the
 * desk and the open or last shift for the descriptive texts. The dialog cannot be cancelled.
 */
using System.Threading.Tasks;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

public partial class CashShiftOpenViewModel : EditorViewModel
{
    private readonly CashShiftService _shifts;
    private readonly CashShiftState _state;

    public CashShiftOpenViewModel(CashShiftService shifts, CashShiftState state)
    {
        _shifts = shifts;
        _state = state;
        // Notes start as the last shift's notes, or null when there is none.
        Notes = state.Last?.Notes;
    }

    public override string Title => "Приём смены";
    public override string SubmitCaption => "Принять смену";
    public override bool CanCancel => false;
    public override double DialogWidth => 620;

    /// <summary>Кто и когда сдал прошлую смену.</summary>
    public string PreviousText => _state?.Open is { } open
        ? $"Смена {open.Employee?.FullName} с {open.OpenedAt:dd.MM HH:mm} не сдана — она закроется вашим пересчётом."
        : _state?.Last?.ClosedAt is { } closed
            ? $"Последняя смена сдана {closed:dd.MM HH:mm}, мастер: {_state.Last.Employee?.FullName}."
            : "Это первая смена в программе.";

    public string CountLabel => "Пересчитайте наличные в кассе «" + _state.Desk?.Name + "». Сколько на самом деле, ₽ *";

    [ObservableProperty] public partial string CountedText { get; set; }
    [ObservableProperty] public partial string? Comment { get; set; }
    [ObservableProperty] public partial string? Notes { get; set; }

    /// <summary>
    /// The counted text is parsed before OpenAsync is called.
    /// </summary>
    protected override Task SaveAsync() => _shifts.OpenAsync(Money.Parse(CountedText, "Пересчитано"), Comment, Notes);
}
