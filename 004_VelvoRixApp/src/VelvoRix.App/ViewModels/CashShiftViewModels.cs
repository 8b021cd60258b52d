/*
 * Two dialog models for the cash desk. CashShiftCloseViewModel closes the shift with the recounted
 * sum through CashShiftService. When a KKT service was supplied, it then optionally runs bank
 * settlement and the register's shift close. Failures from those steps are gathered into one
 * warning rather than undoing the closed shift. CashDifferenceReviewViewModel resolves a cash
 * difference: the user either charges a shortage to an employee or explains it, the two choices
 * exclude each other, and SaveAsync sends the decision to CashDifferenceService.ResolveAsync.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Kkt;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>Сдача смены: программа предлагает ожидаемый остаток — пересчитал, подтвердил.</summary>
public partial class CashShiftCloseViewModel : EditorViewModel
{
    private readonly CashShiftService _shifts;
    private readonly CashShiftState _state;
    private readonly KktService? _kkt;
    public CashShiftCloseViewModel(CashShiftService shifts, CashShiftState state, KktService? kkt = null, bool terminal = false)
    {
        _shifts = shifts;
        _state = state;
        _kkt = kkt;
        // Notes start from the currently open shift's notes, or null when no shift is open.
        Notes = state.Open?.Notes;
        // The terminal flag counts only together with a KKT service; without one it is ignored.
        HasTerminal = kkt != null && terminal;
    }

    /// <summary>Касса и эквайринг управляются отсюда же, как и при открытии.</summary>
    public bool HasRegister => _kkt != null;
    public bool HasTerminal { get; }

    [ObservableProperty] private bool _closeRegister = true;
    [ObservableProperty] private bool _settle = true;

    public override string Title => "Сдача смены";
    public override string SubmitCaption => "Сдать смену";

    public string ExpectedText => $"По программе в кассе «{_state.Desk?.Name}»: {Money.FormatRub(_state.Expected)}";
    public string OpenedText
    {
        get
        {
            var open = _state.Open;
            // With no open shift the text is empty.
            return open == null ? "" : $"Смена принята {open.OpenedAt:dd.MM HH:mm}, пересчитано {Money.FormatRub(open.OpeningCounted)}.";
        }
    }

    [ObservableProperty] private string? _countedText;
    [ObservableProperty] private string? _comment;
    [ObservableProperty] private string? _notes;

    public override double DialogWidth => 620;

    protected override async System.Threading.Tasks.Task SaveAsync()
    {
        // The shift closes first. If parsing or CloseAsync throws, no register operation runs.
        await _shifts.CloseAsync(Money.Parse(CountedText, "Пересчитано"), Comment, Notes);

        // Сначала эквайринг в банк, потом закрытие смены кассы. Сбой кассы смену уже не откатывает.
        if (_kkt == null) return;
        var problems = new List<string>();
        // Both steps are tried even if settlement fails, because Attempt turns a ServiceException
        // into a message.
        if (HasTerminal && Settle) await Attempt(_kkt.SettlementAsync);
        if (CloseRegister) await Attempt(_kkt.CloseShiftAsync);
        if (problems.Count > 0)
            Dialogs.Warning("Смена сдана, но касса ответила:\n" + string.Join("\n", problems)
                + "\n\nЗакройте смену кассы и сделайте сверку в «Деньгах».");

        // Only ServiceException is collected. Any other exception still leaves SaveAsync after the
        // shift is already closed.
        async System.Threading.Tasks.Task Attempt(Func<System.Threading.Tasks.Task> action)
        {
            try { await action(); }
            catch (ServiceException ex) { problems.Add(ex.Message); }
        }
    }
}

/// <summary>Разбор расхождения: недостача удерживается с закрепщика плашкой, излишек объясняется.</summary>
public partial class CashDifferenceReviewViewModel : EditorViewModel
{
    private readonly CashDifferenceService _differences;
    private readonly OpenDifference _difference;

    /// <param name="responsible">Тот, кто отвечал за кассу в этот день: недостача — его санкция.</param>
    public CashDifferenceReviewViewModel(CashDifferenceService differences, OpenDifference difference,
        List<Employee> employees, Employee? responsible)
    {
        _differences = differences;
        _difference = difference;
        Employees = employees;

        // Preselects the employee who handed over the cash, matched by Id. The value is null when
        // nobody is recorded or that person is missing from the list.
        ChargedEmployee = employees.FirstOrDefault(e => e.Id == difference.HandedOverBy?.Id);
        ResponsibleText = responsible == null
            ? "Ответственный за кассу не назначен — сначала назначьте его: Справочники → Сотрудники."
            : $"PIN ответственного за кассу ({responsible.FullName}) *";
        // A surplus opens with the explain choice ticked. A shortage opens with no choice, so the
        // user has to pick one.
        ByExplain = !difference.IsShortage;
    }

    public override string Title => "Разбор расхождения в кассе";
    public override string SubmitCaption => "Подтвердить";
    public override double DialogWidth => 640;

    public string Text => _difference.Text;
    public string OperationComment => _difference.Operation.Comment;
    public bool IsShortage => _difference.IsShortage;
    /// <summary>
    /// The amount is shown without its sign, so it always reads as a positive sum to deposit.
    /// </summary>
    public string ReturnedText => $"Деньги нашлись и положены в кассу — внести {Money.FormatRub(Math.Abs(_difference.Amount))}";
    public string ResponsibleText { get; }

    public List<Employee> Employees { get; }

    /// <summary>Решение: удержать или объяснить — два флажка не могут быть вместе.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ByExplain))] private bool _byCharge;
    [ObservableProperty] private Employee? _chargedEmployee;
    [ObservableProperty] private bool _moneyReturned;
    [ObservableProperty] private string? _comment;
    [ObservableProperty] private string? _pin;

    public bool ByExplain
    {
        get => _byExplain;
        set
        {
            // Ticking explain clears charge. Unticking changes nothing else, so both flags can be
            // false.
            if (SetProperty(ref _byExplain, value) && value) ByCharge = false;
        }
    }
    private bool _byExplain;

    /// <summary>
    /// Mirrors the ByExplain setter, so ticking charge clears explain.
    /// </summary>
    partial void OnByChargeChanged(bool value) { if (value) ByExplain = false; }

    /// <summary>
    /// With neither choice ticked, the ServiceException is thrown directly from SaveAsync rather
    /// than as a faulted task. The employee id is sent only when charging, and the money-returned
    /// flag counts only with the explain choice.
    /// </summary>
    protected override System.Threading.Tasks.Task SaveAsync()
        => !ByCharge && !ByExplain
            ? throw new ServiceException("Выберите решение: удержать недостачу или «Разобрались, без санкции».")
            : _differences.ResolveAsync(_difference.Operation.Id,
                ByCharge ? DifferenceResolution.Charged : DifferenceResolution.Explained,
                ByCharge ? ChargedEmployee?.Id : null, ByExplain && MoneyReturned, Comment, Pin);
}
