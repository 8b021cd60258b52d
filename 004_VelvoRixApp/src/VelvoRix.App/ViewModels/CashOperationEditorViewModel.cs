/*
 * A dialog view model that records a cash deposit, service expense, withdrawal or transfer between
 * cash accounts. The Mode property drives every caption, hint and visibility flag, and all of them
 * are computed on read. When Mode changes, one change notification refreshes them all and clears
 * the last error. On submit, SaveAsync checks that an account is selected and parses the amount.
 * It then calls the MoneyService method for the current mode and throws a ServiceException for the
 * first missing choice.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

public partial class CashOperationEditorViewModel : EditorViewModel
{
    private readonly MoneyService _money;
    /// <summary>
    /// Placeholder put first in Employees and selected by default; it is built without an Id, and
    /// SaveAsync only sends an employee whose Id is above zero.
    /// </summary>
    private static readonly Employee Nobody = new() { FullName = "не указан" };

    public CashOperationEditorViewModel(
        MoneyService money,
        CashOperationMode mode,
        List<CashAccount> accounts,
        List<ExpenseCategory> categories,
        List<Employee> employees)
    {
        _money = money;
        Mode = mode;
        // Deposit is left out, so a deposit editor shows no mode picker and SelectedMode reads
        // null for it.
        Modes = new[]
        {
            new Choice<CashOperationMode>(CashOperationMode.Expense, "Расход сервиса"),
            new Choice<CashOperationMode>(CashOperationMode.Withdrawal, "Владельцу или в банк"),
            new Choice<CashOperationMode>(CashOperationMode.Transfer, "В другую кассу")
        };
        Accounts = accounts;
        Categories = categories;
        Employees = [Nobody, .. employees];

        // Defaults to the first Cash-type account, or else the first account of any type; with an
        // empty list it stays null and SaveAsync reports that no account is chosen.
        SelectedAccount = accounts.FirstOrDefault(a => a.Type == CashAccountType.Cash) ?? accounts.FirstOrDefault();
        // May be null when there is no Bank account; only Transfer mode needs it, and it is
        // checked at save time.
        TargetAccount = accounts.FirstOrDefault(a => a.Type == CashAccountType.Bank);
        SelectedEmployee = Nobody;
    }

    /// <summary>Приходы ходят через свой мастер; здесь — расход, вывод и перемещение.</summary>
    [ObservableProperty] public partial CashOperationMode Mode { get; set; }

    public IReadOnlyList<Choice<CashOperationMode>> Modes { get; }

    public bool HasModes => Mode != CashOperationMode.Deposit;

    public Choice<CashOperationMode>? SelectedMode
    {
        get => Modes.FirstOrDefault(m => m.Value == Mode);
        // Ignores null and, through HasModes, any change while the editor is in Deposit mode, so a
        // deposit cannot be turned into another operation here.
        set { if (value != null && HasModes) Mode = value.Value; }
    }

    public override double DialogWidth => 660;
    public override string Title => Mode == CashOperationMode.Deposit ? "Приход" : "Расход";
    public override string TitleBadge => Mode switch
    {
        CashOperationMode.Deposit => "внесение",
        CashOperationMode.Withdrawal => "прибыль не меняет",
        CashOperationMode.Expense => "уменьшает прибыль",
        _ => "перемещение"
    };
    public override object TitleTone => Mode switch
    {
        CashOperationMode.Deposit => "Green",
        CashOperationMode.Withdrawal => "Grey",
        CashOperationMode.Expense => "Red",
        _ => "Blue"
    };
    /// <summary>
    /// The default arm is the Expense case, since the other three modes are named.
    /// </summary>
    public override string SubmitCaption => Mode switch
    {
        CashOperationMode.Deposit => "Внести",
        CashOperationMode.Withdrawal => "Выдать",
        CashOperationMode.Transfer => "Переместить",
        _ => "Сохранить"
    };

    public string Hint => Mode switch
    {
        CashOperationMode.Deposit => "Начальный остаток при начале работы с программой или деньги, которые положили в кассу (размен). Оплаты по нарядам сюда не вносят — они приходят сами из нарядов.",
        CashOperationMode.Withdrawal => "Деньги забрали из кассы не на расходы сервиса: выдали владельцу, инкассация. В отчётах прибыль от этого не уменьшается.",
        CashOperationMode.Expense => "Аренда, расходники и прочее — по статье. Зарплату выдают в «Зарплате», поставщикам платят при проведении прихода.",
        _ => "Например, сдали наличные на расчётный счёт: из одной кассы уйдёт, в другую придёт. Ни приходом, ни расходом не считается."
    };

    public string AccountCaption => Mode switch
    {
        CashOperationMode.Deposit => "В кассу *",
        CashOperationMode.Transfer => "Из кассы *",
        _ => "Касса *"
    };
    public bool IsExpense => Mode == CashOperationMode.Expense;
    public bool IsTransfer => Mode == CashOperationMode.Transfer;
    public string CommentCaption => Mode == CashOperationMode.Withdrawal ? "Кому и зачем *" : "Комментарий";

    public List<CashAccount> Accounts { get; }
    public List<ExpenseCategory> Categories { get; }
    public List<Employee> Employees { get; }

    [ObservableProperty] public partial CashAccount? SelectedAccount { get; set; }
    [ObservableProperty] public partial CashAccount? TargetAccount { get; set; }
    [ObservableProperty] public partial ExpenseCategory? SelectedCategory { get; set; }
    [ObservableProperty] public partial Employee? SelectedEmployee { get; set; }
    [ObservableProperty] public partial string AmountText { get; set; } = "";
    [ObservableProperty] public partial string? Comment { get; set; } = "";

    protected override async Task SaveAsync()
    {
        // Checks run in a fixed order (account, amount, then the mode's own choice), so the user
        // sees the message for the first missing field only.
        var account = SelectedAccount ?? throw new ServiceException("Выберите кассу.");
        var amount = Money.Parse(AmountText, "Сумма");

        if (Mode == CashOperationMode.Withdrawal)
            await _money.WithdrawAsync(account.Id, amount, Comment);
        else if (Mode == CashOperationMode.Expense)
            await _money.ExpenseAsync(account.Id, (SelectedCategory ?? throw new ServiceException("Выберите статью расхода.")).Id,
                amount, SelectedEmployee is { Id: > 0 } emp ? emp.Id : null, Comment);
        else if (Mode == CashOperationMode.Deposit)
            await _money.DepositAsync(account.Id, amount, Comment);
        else
            await _money.TransferAsync(account.Id, (TargetAccount ?? throw new ServiceException("Выберите кассу, куда перемещаете.")).Id,
                amount, Comment);
    }

    partial void OnModeChanged(CashOperationMode value)
    {
        Error = null;
        // An empty property name tells bindings that every property changed, which refreshes
        // Title, Hint, the captions, the flags and SelectedMode, none of which raise their own
        // notifications.
        OnPropertyChanged(string.Empty);
    }
}
