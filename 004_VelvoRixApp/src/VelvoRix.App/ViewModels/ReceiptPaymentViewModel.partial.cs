/*
 * Collects how a goods receipt was paid: cash from a chosen cash desk or cashless. The constructor
 * preselects the first desk and fills the amount with the receipt total. Hint re-reads the two
 * flags and the typed amount each time one of them changes, and warns when the cash handed over
 * differs from the total. SaveAsync turns the choice into a SupplierPaymentData in Result, or
 * throws ServiceException when the choice is incomplete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Stock;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Как оплачен приход: наличными из кассы или безналом.
///
/// Наличные списываются из выбранной кассы по указанной сумме. Если отдали другую сумму,
/// чем сумма прихода, финансы партии считаются от реально отданной суммы;
/// цена по накладной сохранится для справки.
/// </summary>
public partial class ReceiptPaymentViewModel : EditorViewModel
{
    private readonly string _supplier;
    private readonly long _total;

    /// <remarks>Первая касса выбрана сразу — её всегда можно сменить.</remarks>
    public ReceiptPaymentViewModel(string supplier, long total, List<CashAccount> cashDesks)
    {
        _supplier = supplier;
        _total = total;
        CashDesks = cashDesks;
        // FirstOrDefault leaves no desk selected when the list is empty, so a cash payment then
        // fails in SaveAsync until a desk is picked.
        _selectedDesk = cashDesks.FirstOrDefault();
        // The amount starts equal to the total, so the usual full payment needs no typing.
        _amountText = Money.ToInput(total);
    }

    public override string Title => "Как оплачен приход?";

    public override string SubmitCaption => "Провести";

    public string Summary => _supplier + " — " + Money.FormatRub(_total);

    public List<CashAccount> CashDesks { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Hint))]
    private bool _paidInCash;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Hint))]
    private bool _paidCashless;

    [ObservableProperty]
    private CashAccount? _selectedDesk;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Hint))]
    private string? _amountText;

    public string Hint
    {
        get
        {
            // Cashless is checked before cash, so this text wins whenever PaidCashless is set.
            if (PaidCashless)
                return "Кассы не меняются. Оплата безналом попадёт в журнал «Деньги» и в отчёты — для сверки приходов.";
            if (!PaidInCash)
                return "Выберите способ оплаты.";
            if (!Money.TryParse(AmountText, out var amount) || amount <= 0)
                return "Укажите сумму, которую отдали наличными.";

            // Example: total 1000 rub and 900 typed gives diff -100, so the hint says 100 rub less
            // than the receipt.
            var diff = amount - _total;
            var rounding = SupplierPaymentData.CheckRounding(_total, amount);
            // A non-null message from CheckRounding replaces the normal text.
            if (rounding != null)
                return rounding;

            var result = "Из кассы спишется " + Money.FormatRub(amount)
                       + (diff == 0 ? "" : " — на " + Money.FormatRub(Math.Abs(diff))
                                         + " " + (diff < 0 ? "меньше" : "больше") + " суммы прихода. "
                                         + "Цена партии, наценка, цена продажи и доходность посчитаются от отданной суммы; "
                                         + "цена по накладной сохранится для справки");
            return result + ". Если приход распровести — сумма вернётся в кассу.";
        }
    }

    public SupplierPaymentData? Result { get; private set; }

    protected override Task SaveAsync()
    {
        // Cash is tested first; a missing desk or an unparsable amount throws, and Money.Parse
        // gets the field label for its error.
        Result = PaidInCash
            ? new SupplierPaymentData(SupplierPaymentMethod.Cash,
                (SelectedDesk
                    ?? throw new ServiceException("Выберите кассу, из которой платите.")).Id,
                Money.Parse(AmountText, "Сумма наличными"))
            : !PaidCashless
                ? throw new ServiceException("Выберите, как оплачен приход: наличными из кассы или безналом.")
                : SupplierPaymentData.Cashless;
        return Task.CompletedTask;
    }
}
