/*
 * Lists the fiscal checks still pending on the register and the card operations the terminal has
 * not settled, and lets the user resolve each one. LoadAsync fills both lists and selects the
 * first item in each. Every settle or print action writes a result to Status and then calls
 * LoadAsync again, so the lists and selections are rebuilt from the services. The dialog has no
 * cancel and saves nothing on submit.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Kkt;
using VelvoRix.Services.Orders;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Чеки, которые не пробились и висят на кассе, и незавершённые операции по карте.
/// </summary>
public sealed partial class UnprintedChecksViewModel : EditorViewModel
{
    private readonly KktService _kkt;
    private readonly PaymentService _payments;

    [ObservableProperty]
    private List<FiscalCheck> _checks = [];

    [ObservableProperty]
    private List<CardOperationRow> _cards = [];

    public UnprintedChecksViewModel(KktService kkt, PaymentService payments)
    {
        _kkt = kkt;
        _payments = payments;
    }

    public override string Title => "Непробитые чеки";

    public override string SubmitCaption => "Готово";

    public override bool CanCancel => false;

    public override double DialogWidth => 900;

    [ObservableProperty]
    private FiscalCheck? _selectedCheck;

    [ObservableProperty]
    private CardOperationRow? _selectedCard;

    [ObservableProperty]
    private string _status = "";

    /// <summary>
    /// Есть операции по карте, которые терминал не довёл до записи.
    /// </summary>
    public bool HasCards => Cards.Count > 0;

    partial void OnCardsChanged(List<CardOperationRow> value)
    {
        OnPropertyChanged(nameof(HasCards));
    }

    /// <summary>
    /// Assigns new lists instead of changing the old ones, which raises the change notifications.
    /// An empty list leaves the selection null.
    /// </summary>
    public async Task LoadAsync()
    {
        Cards = await _payments.UnsettledCardsAsync();
        SelectedCard = Cards.FirstOrDefault();

        Checks = await _kkt.UnprintedAsync();
        SelectedCheck = Checks.FirstOrDefault();
    }

    [RelayCommand]
    private Task AskCard() => SettleAsync(null);

    [RelayCommand]
    private Task CardMoved()
    {
        var row = SelectedCard;

        // Both confirmations default to No. A missing selection or a refusal returns without
        // touching the service.
        if (row is null || !Dialogs.Confirm(
            $"Деньги прошли: {row.What.ToLowerInvariant()} {Money.FormatRub(row.Amount)} ({row.Client}, {row.Date:dd.MM HH:mm})?\n\n"
                + $"Программа запишет {(row.Operation.Kind == CardOperationKind.Payment ? "оплату" : "возврат")} и пробьёт чек.",
            false))
        {
            return Task.CompletedTask;
        }

        return SettleAsync(CardVerdict.Approved);
    }

    [RelayCommand]
    private Task CardNotMoved()
    {
        var row = SelectedCard;

        if (row is null || !Dialogs.Confirm(
            $"Деньги не прошли: {row.What.ToLowerInvariant()} {Money.FormatRub(row.Amount)} ({row.Client}, {row.Date:dd.MM HH:mm})?\n\n"
                + "Программа закроет операцию и ничего не запишет.",
            false))
        {
            return Task.CompletedTask;
        }

        return SettleAsync(CardVerdict.Declined);
    }

    private async Task SettleAsync(CardVerdict? verdict)
    {
        var row = SelectedCard;

        if (row is null)
            return;

        try
        {
            var repaired = await _payments.SettleCardAsync(row.Id, verdict);

            // A null result means nothing was recorded. For a declined verdict that is expected.
            // Otherwise the card list is read again and the row's own error is shown, with a
            // generic message when the row is gone or has no error.
            if (repaired is null)
            {
                Status = verdict == CardVerdict.Declined
                    ? "Операция закрыта, ничего не записано."
                    : (await _payments.UnsettledCardsAsync()).FirstOrDefault(c => c.Id == row.Id)?.Error
                    ?? "Терминал операцию не провёл — ничего не записано.";
            }
            else
            {
                var what = row.Operation.Kind == CardOperationKind.Payment ? "Оплата записана." : "Возврат записан.";
                // The status joins the operation kind with the text that KktUi.AfterAsync returns
                // for the Id of the recorded entry.
                var fate = await KktUi.AfterAsync(repaired.Id);

                Status = what + " " + fate;
            }
        }
        catch (ServiceException ex)
        {
            Status = ex.Message;
        }

        await LoadAsync();
    }

    [RelayCommand]
    private async Task Print()
    {
        if (SelectedCheck is not { } check)
            return;

        try
        {
            var result = await KktUi.TryPrintAsync(_kkt, check);

            // A pending check shows the error text alone and a done check shows its number. Any
            // other state prefixes the error with a not-printed note.
            Status = result.State switch
            {
                FiscalCheckState.Pending => result.Error,
                FiscalCheckState.Done => $"Чек № {result.Number} пробит.",
                _ => "Не пробит: " + result.Error
            };
        }
        catch (ServiceException ex)
        {
            Status = ex.Message;
        }

        await LoadAsync();
    }

    /// <summary>
    /// There is nothing to save, because all changes happen through the commands as they run.
    /// </summary>
    protected override Task SaveAsync() => Task.CompletedTask;
}
