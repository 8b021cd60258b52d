/*
 * Lets the user replace the usual pay for one employee's share of a work with their own percent or
 * own sum plus a reason, or remove such a special pay. The usual pay comes from the employee's
 * scheme: an hourly rate over the share's norm hours, or the position percent over the share's
 * sum. ResultText compares the pending special pay with that usual pay as the fields change.
 * SaveAsync checks the input and leaves the outcome in Result, where null means removal.
 */
using System;
using System.Threading.Tasks;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// «Особая оплата» по одной работе: вместо обычного процента — мастер
/// указывает свой процент или свою сумму с причиной.
/// </summary>
public partial class SpecialPayEditorViewModel : EditorViewModel
{
    private readonly string _workName;
    private readonly Employee _employee;
    private readonly long _workSum;
    private readonly decimal _share;
    private readonly long _workHours;
    private bool _removing;

    public SpecialPayEditorViewModel(string workName, Employee employee, long workSum, decimal share,
        SpecialPayData? current, long workHours)
    {
        _workName = workName;
        _employee = employee;
        _workSum = workSum;
        _share = share;
        _workHours = workHours;
        HasCurrent = current is not null;
        // Filled only when the current special pay records who set it; the time is added only when
        // it is known.
        SetByText = current?.SetBy is { } by
            ? $"Выставил {by}" + (current.SetAt is { } at ? $" {at:dd.MM.yyyy HH:mm}" : "") + $": {current.Reason}"
            : "";
        // An existing amount-based pay opens in amount mode; anything else, including no current
        // pay, opens in percent mode.
        ByAmount = current?.Amount is not null;
        PercentText = current?.Percent is { } p ? Percent.Format(p) : null;
        AmountText = current?.Amount is { } a ? Money.ToInput(a) : null;
        Reason = current?.Reason;
    }

    /// <summary>
    /// Обычная (не особая) доля работы с этого сотрудника: процент по должности.
    /// </summary>
    public static decimal UsualPercent(Employee employee) =>
        employee.Position is { PayScheme: PayScheme.PercentOfWorks, WorkPercent: { } p } ? p : 0m;

    public override string Title => $"Особая оплата: {_employee.FullName}";
    public override string SubmitCaption => "Применить";

    /// <summary>Есть что снять — работа уже в особой оплате.</summary>
    public bool HasCurrent { get; }

    /// <summary>Кто выставил, когда и за что.</summary>
    public string SetByText { get; }

    /// <summary>
    /// The employee's part of the work price, rounded half away from zero: price 12345 at share 50
    /// gives 6172.5, so 6173.
    /// </summary>
    private long ShareSum => (long)Math.Round(_workSum * _share / 100m, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Часовая ставка: личная сотрудника либо по должности. Есть — «обычная»
    /// оплата работы считается по часам, а не процентом.
    /// </summary>
    private long? HourRate
    {
        get
        {
            // A missing position also gives null here, so the percent path is used instead.
            if (_employee.Position?.PayScheme != PayScheme.PerHour)
                return null;
            // The personal rate overrides the position's rate; a position without a rate gives
            // zero.
            return _employee.HourPay ?? _employee.Position.HourPay.GetValueOrDefault();
        }
    }

    /// <summary>
    /// Доля работы в нормо-часах — для «обычной» оплаты по часовой ставке.
    /// </summary>
    private long ShareHours => (long)Math.Round(_workHours * _share / 100m, MidpointRounding.AwayFromZero);

    private long Usual => HourRate is { } rate
        ? (long)Math.Round((decimal)ShareHours * rate / 1000m, MidpointRounding.AwayFromZero)
        : (long)Math.Round(ShareSum * UsualPercent(_employee) / 100m, MidpointRounding.AwayFromZero);

    public string WorkText => _workName
                              + " — цена " + Money.FormatRub(_workSum)
                              + (_share == 100m ? "" : $", доля {Percent.Format(_share)} % = {Money.FormatRub(ShareSum)}");

    public string UsualText => HourRate is { } rate
        ? $"Обычно: {NormHours.Format(ShareHours)} ч × {Money.FormatRub(rate)} ({_employee.Position?.Name}) = {Money.FormatRub(Usual)}"
        : UsualPercent(_employee) > 0
            ? $"Обычно: {Percent.Format(UsualPercent(_employee))} % ({_employee.Position?.Name}) = {Money.FormatRub(Usual)}"
            : "Обычно: по должности за работы не платится — особая оплата пойдёт сверх оклада.";

    /// <summary>Переключатели «% / сумма» — двусторонне с ByPercent.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ByPercent), nameof(ResultText))]
    public partial bool ByAmount { get; set; }

    /// <summary>
    /// Mirror of ByAmount for the second toggle; setting either one flips the other.
    /// </summary>
    public bool ByPercent { get => !ByAmount; set => ByAmount = !value; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResultText))]
    public partial string? PercentText { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResultText))]
    public partial string? AmountText { get; set; }

    [ObservableProperty]
    public partial string? Reason { get; set; }

    /// <summary>Будущая особая сумма; null, пока введённое не разобрано.</summary>
    private long? Pay
    {
        get
        {
            if (!ByAmount)
            {
                // Dots become commas and ru-RU parsing is used, so both 12.5 and 12,5 read as
                // twelve and a half.
                if (!decimal.TryParse(PercentText?.Replace('.', ',').Trim(),
                        System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), out var p))
                    return null;
                // The percent applies to the share sum, not to the full work price.
                return (long)Math.Round(ShareSum * p / 100m, MidpointRounding.AwayFromZero);
            }
            return Money.TryParse(AmountText, out var a) ? a : null;
        }
    }

    public string ResultText
    {
        get
        {
            if (Pay is not { } pay)
                return "Будет: —";
            // Example: a pay of 3000 against a usual 2469 shows 531 more than usual.
            var diff = pay - Usual;
            return "Будет: " + Money.FormatRub(pay)
                   + (diff == 0 ? " — как обычно"
                      : diff > 0 ? $" — на {Money.FormatRub(diff)} больше обычного"
                      : $" — на {Money.FormatRub(-diff)} меньше обычного");
        }
    }

    /// <summary>null — снять особую оплату; иначе — заменить.</summary>
    public SpecialPayData? Result { get; private set; }

    [RelayCommand]
    private void Remove()
    {
        // The flag sends SaveAsync down the removal branch instead of checking the fields.
        _removing = true;
        Submit();
    }

    protected override Task SaveAsync()
    {
        if (_removing)
        {
            Result = null;
            return Task.CompletedTask;
        }

        // A reason is required for both a percent and an amount.
        if (string.IsNullOrWhiteSpace(Reason))
            throw new ServiceException("Укажите причину — она будет видна при проверке зарплаты.");
        if (ByAmount)
        {
            var sum = Money.Parse(AmountText, "Своя сумма");
            // The cap is the full work price, not the employee's share.
            if (sum > _workSum)
                throw new ServiceException($"Своя сумма больше цены работы ({Money.FormatRub(_workSum)}).");
            // Only one of percent or amount is set and the other stays null; the reason is stored
            // trimmed.
            Result = new SpecialPayData(null, sum, Reason.Trim());
        }
        else
        {
            var percent = Percent.Parse(PercentText, "Свой процент", 100m);
            Result = new SpecialPayData(percent, null, Reason.Trim());
        }
        return Task.CompletedTask;
    }
}
