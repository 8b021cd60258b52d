/*
 * Dialog model for offsetting a client's advance against one work order. It keeps the client
 * balance and the amount due on the order, pre-fills the amount from both, and on save sends the
 * order id and parsed amount to PaymentService.OffsetAdvanceAsync. When a marking scanner is
 * attached, its codes go with the call.
 */
using VelvoRix.App.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;

namespace VelvoRix.App.ViewModels;

/// <summary>Зачёт аванса в этот наряд — только часть: остальное пойдёт другим нарядам или уйдёт на возврат.</summary>
public partial class AdvanceOffsetEditorViewModel : EditorViewModel
{
    private PaymentService _payments;
    private int _orderId;
    private long _balance;
    private long _due;

    /// <summary>Сканер маркировки: его коды уходят вместе с зачётом.</summary>
    public MarkingScanViewModel? Scan { get; }
    /// <summary>
    /// The dialog widens from 560 to 760 only when a scanner is attached, to make room for it.
    /// </summary>
    public override double DialogWidth => Scan == null ? 560 : 760;

    public AdvanceOffsetEditorViewModel(PaymentService payments, int orderId, long balance, long due, MarkingScanViewModel? scan = null)
    {
        _payments = payments;
        _orderId = orderId;
        _balance = balance;
        _due = due;
        Scan = scan;
        // The pre-fill is the smaller of balance and due, floored at zero. Balance 5000 with due
        // 3200 gives 3200, and a negative due gives 0.
        _amountText = Money.ToInput(Math.Max(0L, Math.Min(_balance, _due)));
    }

    /// <summary>Проведённый платёж.</summary>
    public Payment? Saved { get; private set; }

    public override string Title => $"Зачёт аванса в наряд № {_orderId}";
    public override string SubmitCaption => "Зачесть";
    public string BalanceText => "На балансе клиента: " + Money.FormatRub(_balance);
    public string DueText => "К оплате по наряду: " + Money.FormatRub(_due);

    [ObservableProperty] private string _amountText;

    protected override async System.Threading.Tasks.Task SaveAsync()
    {
        // Without a scanner, null is passed instead of codes.
        Saved = await _payments.OffsetAdvanceAsync(_orderId, Money.Parse(AmountText, "Сумма"),
            Scan?.Codes());
    }
}
