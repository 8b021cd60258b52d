/*
 * Shows the state of the online cash register and the card terminal, and runs the shift, report
 * and settlement commands. CreateAsync returns a bar only when the service reports that the
 * register works, and it starts a refresh without awaiting it. Every command goes through
 * RunAsync. RunAsync puts the outcome or a service error into Status and then polls again through
 * RefreshAsync, so StateText and the unprinted count follow each action.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.Licensing;
using VelvoRix.Services;
using VelvoRix.Services.Kkt;
using VelvoRix.Services.Orders;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.DependencyInjection;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Управление кассой и терминалом: смена, отчёты, сверка, непробитые чеки.
/// Если кассы нет, ничего не показывает.
/// </summary>
public sealed partial class KktBarViewModel : ObservableObject
{
    private readonly KktService _kkt;

    [ObservableProperty]
    private bool _isHere;

    [ObservableProperty]
    private bool _hasTerminal;

    [ObservableProperty]
    private string _stateText = "";

    [ObservableProperty]
    private int _unprinted;

    [ObservableProperty]
    private string _status = "";

    /// <summary>
    /// Returns null when the register does not work, so the caller gets no bar. The first refresh
    /// runs in the background and its task is discarded.
    /// </summary>
    public static async Task<KktBarViewModel?> CreateAsync(KktService kkt)
    {
        if (!await kkt.WorksAsync().ConfigureAwait(true))
            return null;

        var bar = new KktBarViewModel(kkt);
        _ = bar.RefreshAsync();
        return bar;
    }

    public KktBarViewModel(KktService kkt)
    {
        _kkt = kkt;
    }

    public string UnprintedCaption => $"Непробитые чеки ({Unprinted})…";

    public bool HasUnprinted => Unprinted > 0;

    /// <summary>
    /// UnprintedCaption and HasUnprinted are computed from Unprinted, so their change notifications
    /// are raised here. With 3 checks the caption ends in (3) and HasUnprinted is true.
    /// </summary>
    partial void OnUnprintedChanged(int value)
    {
        OnPropertyChanged(nameof(UnprintedCaption));
        OnPropertyChanged(nameof(HasUnprinted));
    }

    /// <summary>
    /// Опрашивает кассу и терминал. Ошибка службы показывается в строке состояния.
    /// </summary>
    public async Task RefreshAsync()
    {
        try
        {
            var place = await _kkt.HereAsync().ConfigureAwait(true);
            // With no register location only IsHere is cleared, and the other properties keep
            // their last values.
            if (place is null)
            {
                IsHere = false;
                return;
            }

            var state = await _kkt.StateAsync().ConfigureAwait(true);
            var unprinted = await _kkt.UnprintedAsync().ConfigureAwait(true);
            var today = await Payments.UnsettledCardsAsync().ConfigureAwait(true);

            IsHere = true;
            HasTerminal = place.Terminal is not null;
            StateText = KktFormat.StateText(state);
            Unprinted = unprinted.Count;
            Status = "";
        }
        catch (ServiceException ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Resolved from the application container on every access, not injected.
    /// </summary>
    private static PaymentService Payments => App.Services.GetRequiredService<PaymentService>();

    /// <summary>
    /// A ServiceException becomes the status text. Any other exception propagates and skips the
    /// refresh.
    /// </summary>
    private async Task RunAsync(Func<Task> action, string done)
    {
        try
        {
            await action();
            Status = done;
        }
        catch (ServiceException ex)
        {
            Status = ex.Message;
        }

        await RefreshAsync();
    }

    [RelayCommand]
    private Task OpenShift() => RunAsync(_kkt.OpenShiftAsync, "Смена кассы открыта.");

    [RelayCommand]
    private Task CloseShift()
    {
        // Closing the shift prints a Z-report, so it needs confirmation with No as the default.
        // Declining returns without calling the service.
        if (!Dialogs.Confirm("Закрыть смену онлайн-кассы? Касса напечатает Z-отчёт.", false))
            return Task.CompletedTask;

        return RunAsync(_kkt.CloseShiftAsync, "Смена кассы закрыта, Z-отчёт напечатан.");
    }

    [RelayCommand]
    private Task XReport() => RunAsync(_kkt.XReportAsync, "X-отчёт напечатан.");

    [RelayCommand]
    private Task Settlement() => RunAsync(_kkt.SettlementAsync, "Сверка итогов терминала сделана.");

    [RelayCommand]
    private async Task ShowUnprinted()
    {
        // Loads the lists before the dialog opens. After the dialog closes, the bar refreshes so
        // the count reflects any checks printed there.
        var editor = new UnprintedChecksViewModel(_kkt, Payments);
        await editor.LoadAsync().ConfigureAwait(true);

        Views.EditDialog.Open(editor);

        await RefreshAsync();
    }
}
