/*
 * Holds a period record that shows itself by its caption, and an editor for paying an employee
 * from a cash desk. The constructor picks a default desk, fills the amount with any positive debt
 * and builds the debt message. OverHint is recomputed whenever AmountText changes. SaveAsync needs
 * a selected desk, parses the amount and hands the payment to MoneyService.PaySalaryAsync.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VelvoRix.Data.Entities;
using VelvoRix.Services;

namespace VelvoRix.App.ViewModels;

/// <summary>Период для «Выплат по периодам»: полуменный и т. п.</summary>
public sealed record SalaryPart(DateTime From, DateTime To, string Caption, string Tip)
{
    /// <summary>
    /// Anything that displays the record through ToString shows only Caption.
    /// </summary>
    public override string ToString() => Caption;
}

/// <summary>Выдача/аванс по сотруднику — из его карточки.</summary>
public partial class SalaryPayoutEditorViewModel : EditorViewModel
{
    private readonly MoneyService _money;
    private readonly Employee _employee;
    /// <summary>
    /// A positive value is what is owed to the employee, and a negative one is how much was
    /// overpaid.
    /// </summary>
    private readonly long _debt;
    private readonly bool _overpay;

    [ObservableProperty] private bool isAdvance;
    [ObservableProperty] private bool isSalary = true;

    public SalaryPayoutEditorViewModel(MoneyService money, Employee employee, List<CashAccount> desks, long debt, bool overpay = true)
    {
        _money = money; _employee = employee; _debt = debt; _overpay = overpay;
        Desks = desks;
        // Сотруднику — из рабочей кассы, если она есть: с личной он денег не снимает.
        SelectedDesk = desks.FirstOrDefault(d => d.Type == CashAccountType.Cash) ?? desks.FirstOrDefault();
        // A debt of zero or less leaves the field empty instead of prefilling it.
        AmountText = debt > 0 ? Money.ToInput(debt) : "";
        DebtText = debt >= 0 ? $"Долг перед сотрудником сейчас: {Money.FormatRub(debt)}" : $"Сотрудник получил больше начисленного на {Money.FormatRub(-debt)}";
    }

    public override string Title => $"Выплата: {_employee.FullName}";
    public override string SubmitCaption => "Выплатить";
    public string DebtText { get; }
    public List<CashAccount> Desks { get; }

    [ObservableProperty] private CashAccount? selectedDesk;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(OverHint))] private string? amountText;

    [ObservableProperty] private string? comment;

    /// <summary>Больше долга — всё равно выдаём, если должности это разрешено.</summary>
    public string? OverHint
    {
        get
        {
            // Text that cannot be parsed shows no hint.
            if (!Money.TryParse(AmountText, out var a)) return null;
            // Overpayment counts as zero debt. With a debt of 1000 and an amount of 1500, the hint
            // names 500. With a debt of -300, the whole amount counts as excess.
            var d = Math.Max(0, _debt);
            if (a <= d) return null;
            return _overpay
                ? $"Больше долга перед сотрудником на {Money.FormatRub(a - d)} — эту сумму он отработает: она уменьшится из следующих начислений."
                : $"Больше долга перед сотрудником на {Money.FormatRub(a - d)} — так выдать нельзя: Справочники → «Должности».";
        }
    }

    /// <summary>
    /// The arguments are evaluated left to right, so a missing desk is reported before the amount
    /// is parsed.
    /// </summary>
    protected override Task SaveAsync() => _money.PaySalaryAsync(_employee.Id,
        (SelectedDesk ?? throw new ServiceException("Выберите кассу.")).Id,
        Money.Parse(AmountText, "Сумма"), IsAdvance, Comment);
}
