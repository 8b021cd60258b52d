/*
 * Dialog model for refunding a client's advance from a chosen cash desk. The constructor picks a
 * default desk and pre-fills the amount from the balance. SaveAsync passes the client id, the
 * parsed amount, the desk and the comment to PaymentService.RefundAdvanceAsync and keeps the
 * returned payment in Saved.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

public partial class AdvanceEditorViewModel : EditorViewModel
{
    private readonly PaymentService _payments;
    private readonly Client _client;

    public AdvanceEditorViewModel(PaymentService payments, Client client, List<CashAccount> desks, long balance)
    {
        _payments = payments;
        _client = client;
        Desks = desks;
        // Prefers the first desk of type Cash and falls back to the first desk of any type, so
        // SelectedDesk is null only when the list is empty.
        SelectedDesk = desks.FirstOrDefault(d => d.Type == CashAccountType.Cash) ?? desks.FirstOrDefault();
        BalanceText = "На балансе клиента: " + Money.FormatRub(balance);
        // Only a positive balance pre-fills the amount. With a zero or negative balance the field
        // stays empty.
        if (balance > 0) AmountText = Money.ToInput(balance);
    }

    public override string Title => $"Возврат аванса: {_client.Name}";
    public override string SubmitCaption => "Вернуть";

    public string BalanceText { get; }
    public string Hint => "Деньги уйдут из кассы, баланс клиента уменьшится.";
    public List<CashAccount> Desks { get; }

    [ObservableProperty] private CashAccount? _selectedDesk;
    [ObservableProperty] private string _amountText = "";
    [ObservableProperty] private string? _comment;

    public Payment? Saved { get; private set; }

    protected override async System.Threading.Tasks.Task SaveAsync()
    {
        // With no desk chosen the save stops with a ServiceException before any payment call.
        var desk = SelectedDesk ?? throw new ServiceException("Выберите кассу.");
        Saved = await _payments.RefundAdvanceAsync(_client.Id, Money.Parse(AmountText, "Сумма"), desk.Id, Comment);
    }
}
