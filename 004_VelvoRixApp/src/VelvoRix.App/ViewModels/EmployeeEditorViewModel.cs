using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Сотрудник: ФИО, телефон, ИНН, должность, даты найма и увольнения, на работе ли; вход в программу,
/// PIN, ответственность за кассу, своя ставка за нормо-час и полномочия.
/// </summary>
public partial class EmployeeEditorViewModel : EditorViewModel
{
    /// <summary>Выбора нет: сотрудник без должности.</summary>
    private static readonly Position NoPosition = new() { Id = 0, Name = "— не указана —" };

    private readonly EmployeeService _employees;
    private readonly Employee? _employee;
    private Grant _added, _removed;

    public EmployeeEditorViewModel(EmployeeService employees, IEnumerable<Position> positions, Employee? employee)
    {
        _employees = employees;
        _employee = employee;

        // The entry with Id 0 comes first and stands for "no position"; it is saved as null and
        // carries no grants.
        var all = new List<Position> { NoPosition };
        all.AddRange(positions);
        Positions = [.. all];

        FullName = employee?.FullName ?? "";
        Phone = employee?.Phone;
        Inn = employee?.Inn;
        // A new employee, or one whose position is not in the list, gets NoPosition.
        SelectedPosition = Positions.FirstOrDefault(p => p.Id == employee?.PositionId) ?? NoPosition;
        IsActive = employee?.IsActive ?? true;
        CanLogin = employee?.CanLogin ?? false;
        IsCashResponsible = employee?.IsCashResponsible ?? false;
        LimitedLogin = employee?.LimitedLogin ?? false;
        HourPay = employee?.HourPay is { } pay ? Money.ToInput(pay) : ""; // собственная ставка — как ввёл человек
        HiredOn = employee is null ? DateTime.Today : employee.HiredOn;
        // The default is only a starting value; SaveAsync stores LastDay only for someone not at
        // work.
        LastDay = employee?.LastDay ?? DateTime.Today; // по умолчанию — сегодня

        // Полномочия: должность + добавленное − снятое.
        _added = employee?.GrantsAdded ?? 0;
        _removed = employee?.GrantsRemoved ?? 0;
        // Effective grants are (position | added) & ~removed. For example, position A|B with C
        // added and B removed gives A|C. SelectedPosition is set above while Grants is still null,
        // so the change handler skips that first assignment.
        Grants = GrantChoice.Of(((SelectedPosition.Id == 0 ? 0 : SelectedPosition.Grants) | _added) & ~_removed);
    }

    /// <summary>Полномочия по одному флажку — для списка в вёрстке.</summary>
    public List<GrantChoice> Grants { get; }

    // Полномочия выбранной должности; без должности — никаких.
    private Grant PositionGrants =>
        SelectedPosition.Id == 0 ? 0 : SelectedPosition.Grants;

    /// <summary>Дата, с которой сотрудник на работе.</summary>
    [ObservableProperty]
    public partial DateTime? HiredOn { get; set; }

    /// <summary>Дата увольнения; сохраняется, только если сотрудник не на работе.</summary>
    [ObservableProperty]
    public partial DateTime? LastDay { get; set; }

    [ObservableProperty]
    public partial DateTime? TermsSince { get; set; }

    public bool IsExisting => _employee is not null;

    public bool IsLetGo => !IsActive;

    public override string Title => _employee?.FullName ?? "Новый сотрудник";

    /// <summary>Должности на выбор; первая — «не указана».</summary>
    public IReadOnlyList<Position> Positions { get; }

    [ObservableProperty]
    public partial string FullName { get; set; }

    [ObservableProperty]
    public partial string? Phone { get; set; }

    [ObservableProperty]
    public partial string? Inn { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHourPay), nameof(HourPayHint))]
    public partial Position SelectedPosition { get; set; }

    /// <summary>Почасовая оплата у выбранной должности.</summary>
    public bool IsHourPay => SelectedPosition.PayScheme == PayScheme.PerHour && SelectedPosition.Id != 0;

    public string HourPayHint => "Пусто — как в должности: " + Money.FormatRub(SelectedPosition.HourPay.GetValueOrDefault()) + " за нормо-час.";

    /// <summary>
    /// Своя ставка почасового сотрудника, строка ввода в рублях. Пусто — как в должности.
    /// </summary>
    [ObservableProperty]
    public partial string HourPay { get; set; }

    /// <summary>Работает ли сотрудник сейчас.</summary>
    [ObservableProperty]
    public partial bool IsActive { get; set; }

    /// <summary>
    /// Разрешён ли вход в программу.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PinHint), nameof(ShowPin))]
    public partial bool CanLogin { get; set; }

    /// <summary>
    /// Ответственный за кассу — он подтверждает разбор расхождений в кассе.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PinHint), nameof(ShowPin))]
    public partial bool IsCashResponsible { get; set; }

    /// <summary>
    /// Ограниченный вход; сохраняется, только если полный вход выключен.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PinHint), nameof(ShowPin))]
    public partial bool LimitedLogin { get; set; }

    public bool ShowPin => CanLogin || LimitedLogin || IsCashResponsible;

    public string PinHint => _employee?.PinHash is null
        ? (IsCashResponsible && !CanLogin
            ? "Задайте PIN (от 4 до 8 цифр) — им ответственный подтверждает разбор расхождений в кассе."
            : "Задайте PIN (от 4 до 8 цифр) — по нему мастер входит в программу.")
        : "PIN задан. Заполните поля, только если нужно его сменить.";

    /// <summary>
    /// PIN — строка формы; уходит в <see cref="EmployeeData"/>, только если PIN здесь нужен.
    /// </summary>
    public string Pin { get; set; } = "";

    /// <summary>Повтор введённого PIN — ловит опечатку.</summary>
    public string PinRepeat { get; set; } = "";

    protected override async Task SaveAsync()
    {
        // The PIN pair is checked only when the PIN fields are shown.
        if (ShowPin && Pin != PinRepeat)
            throw new ServiceException("PIN и повтор PIN не совпадают.");

        // Смена ответственного за кассу или его PIN подтверждается PIN нынешнего ответственного;
        // кто ответственный сейчас — спрошено у БД.
        var responsible = await _employees.ResponsibleAsync();
        bool assumes = IsCashResponsible && IsActive, isResponsible = responsible is { } r && r.Id == _employee?.Id;
        string? pin = null;
        // Confirmation is needed when someone else is responsible and this employee takes over,
        // when the current responsible gives up the role or leaves, or when they change their own
        // PIN. In each case responsible is non-null. With nobody responsible, taking over needs no
        // confirmation.
        if (assumes && !isResponsible && responsible is not null || !assumes && isResponsible || isResponsible && !string.IsNullOrEmpty(Pin))
        {
            var prompt = new PinPromptViewModel(responsible!.FullName);
            if (!Views.EditDialog.Open(prompt))
                throw new OperationCanceledException();
            pin = prompt.Pin;
        }

        // Values are saved only when they apply: the PIN only when PIN fields are shown, limited
        // login only without full login, a personal rate only for a per-hour position, and LastDay
        // only when inactive. Grants are stored as the difference from the position: added is
        // ticked minus position, removed is position minus ticked.
        await _employees.SaveAsync(new EmployeeData(_employee?.Id ?? 0, FullName, Phone, SelectedPosition.Id == 0 ? null : SelectedPosition.Id,
            IsActive, CanLogin, ShowPin ? Pin : null, IsCashResponsible, pin, LimitedLogin && !CanLogin,
            IsHourPay ? Money.ParseOptional(HourPay, "Своя ставка за нормо-час") : null)
        { Inn = Inn ?? "", HiredOn = HiredOn, LastDay = IsActive ? null : LastDay,
          TermsSince = TermsSince, GrantsAdded = GrantChoice.Ticked(Grants) & ~PositionGrants, GrantsRemoved = PositionGrants & ~GrantChoice.Ticked(Grants) });
    }

    /// <summary>
    /// Должность поменялась — отмеченные полномочия пересчитываются относительно новой должности:
    /// сверх неё — добавленное, недостающее — снятое.
    /// </summary>
    partial void OnSelectedPositionChanged(Position value)
    {
        // Grants is null only during construction, before the list is built.
        if (Grants is null)
            return; // вызов из конструктора — до сборки списка

        // The ticked boxes are kept, and only added and removed are recomputed against the new
        // position, so the resulting state equals what was ticked. For example, ticked A|C with
        // new position A|B gives added C and removed B, and the boxes still show A|C.
        var ticked = GrantChoice.Ticked(Grants);
        var newAdded = ticked & ~PositionGrants;
        var newRemoved = PositionGrants & ~ticked;

        _added = newAdded;
        _removed = newRemoved;
        var state = (PositionGrants | _added) & ~_removed;
        foreach (var grant in Grants)
            grant.IsChecked = state.HasFlag(grant.Grant);
    }

    partial void OnIsActiveChanged(bool value) => OnPropertyChanged(nameof(IsLetGo));

    partial void OnCanLoginChanged(bool value)
    {
        // Full and limited login are exclusive; turning on full login clears limited login.
        if (value)
            LimitedLogin = false;
    }
}

/// <summary>
/// Подтверждение смены ответственного за кассу: PIN нынешнего ответственного.
/// </summary>
public partial class PinPromptViewModel : EditorViewModel
{
    private readonly string? _title, _text;
    private readonly string _responsible;

    public PinPromptViewModel(string responsible, string? title = null, string? text = null)
    {
        _responsible = responsible;
        _title = title;
        _text = text;
    }

    public override string Title => _title ?? "PIN ответственного за кассу";

    public string Text => _text
        ?? $"Это меняет ответственного за кассу — подтвердите PIN нынешнего ответственного: {_responsible}.";

    [ObservableProperty]
    public partial string? Pin { get; set; }

    /// <summary>
    /// The prompt only requires a non-blank PIN; the PIN is passed on with the employee data.
    /// </summary>
    protected override Task SaveAsync()
    {
        // Здесь лишь проверка, что поле заполнено.
        return string.IsNullOrWhiteSpace(Pin) ? throw new ServiceException("Введите PIN.") : Task.CompletedTask;
    }

    /// <inheritdoc cref="EditorViewModel.SubmitCaption"/>
    public override string SubmitCaption => "Подтвердить";

    /// <inheritdoc cref="EditorViewModel.DialogWidth"/>
    public override double DialogWidth => 460;
}
