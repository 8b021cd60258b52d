/*
 * Accepts a non-cash payment against one contract row. The constructor preselects the first bank
 * account, or else the first account of any type, and prefills the amount with the outstanding
 * debt. SaveAsync parses the amount, requires an account and passes both to FleetService.PayAsync.
 * It then keeps the outcome in Result.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Fleet;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Принять безналичную оплату от автопарка: сума и дата — как в банковской выписке.
/// </summary>
public partial class FleetPaymentViewModel : EditorViewModel
{
    private readonly FleetService _fleet;
    private readonly ContractRow _row;

    public FleetPaymentViewModel(FleetService fleet, ContractRow row, List<CashAccount> cash, DateTime today)
    {
        _fleet = fleet;
        _row = row;
        CashAccounts = cash;
        // Null when the list is empty, which SaveAsync then rejects.
        SelectedCash = cash.FirstOrDefault(c => c.Type == CashAccountType.Bank) ?? cash.FirstOrDefault();

        // Prefill is debt minus advance, floored at zero: debt 5000 with advance 2000 gives 3000,
        // while advance 6000 gives 0 and an empty field.
        var debt = Math.Max(0, row.Debt - row.Advance);
        Amount = debt > 0 ? Money.ToInput(debt) : "";
        Date = today;
    }

    public override string Title => "Оплата по безналу: " + _row.Client;
    public override string SubmitCaption => "Принять";
    /// <summary>
    /// The in-work and advance parts appear only when those amounts are positive.
    /// </summary>
    public string DebtText => $"Договор № {_row.Contract.Number}: долг по проведённым нарядам {Money.FormatRub(_row.Debt)}"
                              + (_row.InWork > 0 ? $", в работе ещё {Money.FormatRub(_row.InWork)}" : "")
                              + (_row.Advance > 0 ? $", предоплата {Money.FormatRub(_row.Advance)}" : "")
                              + ". Платёжка закроет долг (сначала старые наряды); что сверх — предоплата фирмы, она ляжет на её следующие наряды при проведении.";

    public List<CashAccount> CashAccounts { get; }
    [ObservableProperty] private CashAccount? selectedCash;
    [ObservableProperty] private string? amount;
    [ObservableProperty] private DateTime? date;
    [ObservableProperty] private string? document;

    public FleetPayResult? Result { get; private set; }

    protected override async Task SaveAsync()
    {
        // Parsed before the account check, so an invalid amount is reported first.
        var amountKopecks = Money.Parse(Amount, "Сумма");
        if (SelectedCash is null) throw new ServiceException("Выберите кассу — обычно «Расчётный счёт».");
        // An empty date is sent as today.
        Result = await _fleet.PayAsync(_row.Contract.Id, amountKopecks, SelectedCash.Id,
            Date ?? DateTime.Today, Document);
    }
}
