/*
 * Edits one payment against an order. The constructor prefills the amount with the due sum and
 * picks an account. An optional handed-over sum shows the change or the shortfall. SaveAsync
 * checks the input, records the payment through PaymentService and keeps the result in Saved. When
 * a scan view model is given, the dialog is wider and the scan's codes are passed along with the
 * payment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>Оплата по наряду: сумма и на какой счёт пришли деньги.</summary>
public partial class PaymentEditorViewModel : EditorViewModel
{
    private readonly PaymentService _payments;
    private readonly int _orderId;
    private readonly long _due;
    private readonly bool _whole;

    public PaymentEditorViewModel(
        PaymentService payments,
        int orderId,
        long due,
        List<CashAccount> cashAccounts,
        bool preferBank = false,
        bool whole = false,
        MarkingScanViewModel? scan = null)
    {
        Scan = scan;
        _payments = payments;
        _orderId = orderId;
        _due = due;
        _whole = whole;

        CashAccounts = cashAccounts;
        // With preferBank the first Bank account is taken; otherwise, or when there is none, the
        // first account is used, and an empty list leaves null so saving asks for an account.
        SelectedCash = (preferBank ? cashAccounts.FirstOrDefault(c => c.Type == CashAccountType.Bank) : null)
                       ?? cashAccounts.FirstOrDefault();
        AmountText = due > 0 ? Money.ToInput(due) : "";
        DueText = Money.FormatRub(due);
    }

    public override string Title => $"Оплата по наряду № {_orderId}";
    public override double DialogWidth => Scan is null ? 600 : 760;

    public MarkingScanViewModel? Scan { get; }

    /// <summary>Сохранённый платёж — для печати квитанции после закрытия диалога.</summary>
    public Payment? Saved { get; private set; }

    public string DueText { get; }
    public List<CashAccount> CashAccounts { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChangeCaption), nameof(ChangeText), nameof(IsShort))]
    public partial string? AmountText { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCash))]
    public partial CashAccount? SelectedCash { get; set; }

    /// <summary>Комментарий к платежу.</summary>
    [ObservableProperty]
    public partial string? Comment { get; set; }

    public bool IsCash => SelectedCash?.Type == CashAccountType.Cash;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChangeCaption), nameof(ChangeText), nameof(IsShort))]
    public partial string? ReceivedText { get; set; }

    /// <summary>
    /// Null until the handed-over sum parses and is positive and the amount parses; for example,
    /// received 5000 with amount 3200 gives 1800, and with amount 6000 gives -1000.
    /// </summary>
    private long? Change
    {
        get
        {
            if (!Money.TryParse(ReceivedText, out var received) || received <= 0 || !Money.TryParse(AmountText, out var pay))
                return null;
            return received - pay;
        }
    }

    /// <summary>
    /// A null Change compares as false, so nothing counts as short until both fields hold valid
    /// sums.
    /// </summary>
    public bool IsShort => Change < 0;
    public string ChangeCaption => IsShort ? "Не хватает" : "Сдача";
    /// <summary>
    /// The absolute value is shown, so a shortfall reads as a positive sum under the «Не хватает»
    /// caption.
    /// </summary>
    public string ChangeText => Change is { } change ? Money.FormatRub(Math.Abs(change)) : "—";

    protected override async Task SaveAsync()
    {
        var amount = Money.Parse(AmountText, "Сумма");
        // With whole set, a partial payment is refused: the amount must equal the due sum exactly.
        if (_whole && amount != _due)
            throw new ServiceException("Оплачивается сразу и полностью: " + Money.FormatRub(_due) + ".");
        var account = SelectedCash ?? throw new ServiceException("Выберите кассу.");
        Saved = await _payments.AddAsync(_orderId, amount, account.Id, Comment, Scan?.Codes());
    }
}
