/*
 * Backs the tire storage page. It lists stored tire sets by state filter and search, and builds a
 * summary of counts, free shelf places and the current storage season. It also runs the accept,
 * issue, edit, print and pick-new flows. When accepting or issuing creates an order that must be
 * paid, PayAsync keeps reopening the payment dialog, and a refusal is rolled back through the
 * matching cancel call. After each change, LoadAsync reloads the rows and the license-based accept
 * flags, while Selected decides which commands are enabled.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Printing;
using VelvoRix.Services.Tires;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace VelvoRix.App.ViewModels;

/// <summary>Хранение шин: приём, выдача, печать актов и бирок.</summary>
public partial class TireStoragePageViewModel : ObservableObject, ILoadable
{
    public const string Title = "Хранение шин";

    private readonly TireStorageService _tires;
    private readonly TireStoragePrintService _print;
    private readonly OrderServices _s;
    private readonly VelvoRix.Services.Licensing.LicenseGate _license;

    public TireStoragePageViewModel(TireStorageService tires, TireStoragePrintService print, OrderServices s,
        VelvoRix.Services.Licensing.LicenseGate license)
    {
        _tires = tires;
        _print = print;
        _s = s;
        _license = license;
        // Search edits go through this 350 ms Debouncer, while filter changes refresh at once.
        _typing = new Debouncer(TimeSpan.FromMilliseconds(350));
        // The first filter has a null state, which is passed as-is to ListAsync; LoadAsync selects
        // it when nothing is selected yet.
        Filters = new[]
        {
            new TireFilter(null, "На хранении"),
            new TireFilter(TireState.EndingSoon, "Срок кончается (≤ 14 дней)"),
            new TireFilter(TireState.Overdue, "Просрочено"),
            new TireFilter(TireState.Issued, "Выданные"),
        };
    }

    public IReadOnlyList<TireFilter> Filters { get; }

    private readonly Debouncer _typing;

    [ObservableProperty] private TireFilter _selectedFilter;
    [ObservableProperty] private string? _search;
    [ObservableProperty] private List<TireRowView> _rows = new();
    /// <summary>
    /// Every change of Selected re-checks CanExecute for these six commands, since their guards
    /// (CanChange, HasSelected, CanPrintIssue, CanPickNewFor) all read Selected.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(IssueCommand)), NotifyCanExecuteChangedFor(nameof(EditCommand))]
    [NotifyCanExecuteChangedFor(nameof(PrintActCommand)), NotifyCanExecuteChangedFor(nameof(PrintTagsCommand))]
    [NotifyCanExecuteChangedFor(nameof(PrintIssueActCommand))]
    [NotifyCanExecuteChangedFor(nameof(PickNewCommand))]
    private TireRowView? _selected;
    [ObservableProperty] private string? _summary;
    [ObservableProperty] private string? _status;

    /// <summary>
    /// The refresh task is discarded, so a filter change reloads without waiting.
    /// </summary>
    partial void OnSelectedFilterChanged(TireFilter value) => _ = RefreshAsync();

    partial void OnSearchChanged(string? value) => _typing.Run(RefreshAsync);

    /// <summary>Приём доступен, только если модуль хранения шин есть в лицензии и она действует;
    /// иначе — подсказка с причиной отказа.</summary>
    public bool CanAccept => _license.Works("tires");
    /// <summary>
    /// Null while accepting is allowed; otherwise it is the Refusal of the "tires" module entry, or
    /// null if there is no such entry.
    /// </summary>
    public string? AcceptHint =>
        CanAccept ? null : _license.Modules.FirstOrDefault(m => m.Module.Id == "tires")?.Refusal;

    public async Task LoadAsync()
    {
        // Setting the filter for the first time fires OnSelectedFilterChanged, which does the
        // refresh, so only the other branch calls RefreshAsync itself.
        if (SelectedFilter is null) SelectedFilter = Filters[0];
        else await RefreshAsync();
        // CanAccept and AcceptHint are computed from the license with no backing field, so they
        // are re-announced on every load.
        OnPropertyChanged(nameof(CanAccept));
        OnPropertyChanged(nameof(AcceptHint));
    }

    private async Task RefreshAsync()
    {
        // The number is kept so the selection survives the reload; if that row is no longer
        // listed, Selected becomes null and the selection commands are disabled.
        var keep = Selected?.Number;
        Rows = (await _tires.ListAsync(SelectedFilter?.State, Search)).Select(r => new TireRowView(r)).ToList();
        Selected = Rows.FirstOrDefault(r => r.Number == keep);
        var counters = await _tires.CountersAsync();

        // Сводка говорит и о сезонном фильтре: иначе список на полке выглядит пустым без причины.
        var settings = await _tires.GetSettingsAsync();
        var month = DateTime.Today.Month;
        // Days mode skips seasons. Otherwise the month is summer when it lies between SummerFrom
        // and SummerTo inclusive; for example, with 4..10, November (11) gives the winter text.
        var season = settings.Mode == TireStorageMode.Days ? "хранение по месяцам"
            : month >= settings.SummerFrom && month <= settings.SummerTo ? $"сейчас летний сезон хранения ({settings.SummerText})"
            : $"сейчас зимний сезон хранения ({settings.WinterText})";
        // Example: Stored 12, Places 40, FreePlaces 28 gives "На хранении 12 · свободно 28 мест из
        // 40 · …"; with Places 0, the racks hint is shown instead.
        Summary = $"На хранении {counters.Stored}" +
            (counters.Places > 0 ? $" · свободно {counters.FreePlaces} мест из {counters.Places}" : " · стеллажи — в настройках дополнения") +
            $" · {season}";
    }

    [RelayCommand]
    private void Home() => WeakReferenceMessenger.Default.Send(new NavigateMessage("Главная"));

    /// <summary>Приём на хранение: окно приёма, при новом наряде — оплата, затем акт приёма в предпросмотре.</summary>
    [RelayCommand] private async Task Accept() => await AcceptAsync();

    private async Task AcceptAsync(TireStorage? from = null)
    {
        Status = null;
        // from — приём на основе прежней записи: «Сменить сезон» после выдачи.
        var dialog = await TireStorageEditorViewModel.CreateAsync(_tires, _s, null, from);
        // Stops when the dialog is cancelled or nothing was saved.
        if (!EditDialog.Open(dialog) || dialog.Saved is not { } saved) return;

        // «Оплатил — принял»: наряд на услугу открывается в оплату, шины — после.
        var paid = false;
        // Payment is demanded only for an order the dialog has just created; an existing order is
        // paid together with its own work.
        if (dialog.NewOrder && saved.WorkOrderId is { } newOrder)
        {
            if (!await PayAsync(newOrder, "принять шины на хранение", "Отменить приём"))
            {
                // The saved record is undone before reloading, so the refused set does not stay
                // listed.
                await _tires.CancelAcceptAsync(saved.Id);
                await LoadAsync();
                Status = $"Приём отменён: без оплаты шины не принимаются, наряд № {newOrder} удалён.";
                return;
            }
            paid = true;
        }

        await LoadAsync();
        // Re-selects the new record among the freshly loaded rows.
        Selected = Rows.FirstOrDefault(r => r.Number == saved.Id);
        Status = $"Принято на хранение: № {saved.Id}, место {saved.Place}, до {saved.Until:dd.MM.yyyy}"
            + (saved.WorkOrderId is { } n ? paid ? $"; оплачено, наряд № {n}." : $"; оплата — вместе с нарядом № {n}." : ".");
        await PrintPreviewWindow.ShowAsync(() => _print.AcceptActAsync(saved.Id));
    }

    /// <summary>Оплата наряда: пока не оплачено и действие не отменено — снова окно платежа.
    /// Отказ возвращает false, и действие откатывается.</summary>
    private async Task<bool> PayAsync(int orderId, string what, string undo)
    {
        // Cash accounts are read once, but the order is re-read on each pass so the amount due
        // reflects earlier partial payments; for example, Total 3000 and PaidTotal 1000 give 2000,
        // and overpayment is clamped to 0.
        var accounts = await _s.Payments.CashAccountsAsync();
        while (true)
        {
            var order = await _s.Orders.GetAsync(orderId);
            var dialog = new PaymentEditorViewModel(_s.Payments, orderId, Math.Max(0, order.Total - order.PaidTotal),
                accounts, order.Client?.Type == ClientType.Company);
            // A confirmed payment returns true even when closing the order throws
            // ServiceException.
            if (EditDialog.Open(dialog))
            {
                try { await _s.Orders.CloseAsync(orderId); }
                catch (ServiceException) { } // чек — не повод срывать приём
                return true;
            }
            // Option 1 is the undo choice and ends with false; any other answer loops back to a
            // fresh payment dialog.
            if (Dialogs.Choose($"Оплата не принята. Без оплаты {what} нельзя.", "Вернуться к оплате", undo) == 1)
                return false;
        }
    }

    /// <summary>
    /// Issue and Edit need a selected row that is not yet issued.
    /// </summary>
    private bool CanChange => Selected is { IsIssued: false };

    [RelayCommand(CanExecute = nameof(CanChange))]
    private async Task Issue()
    {
        if (Selected is not { } row) return;
        Status = null;
        var dialog = await TireIssueViewModel.CreateAsync(_tires, _s, row.Row);
        if (!EditDialog.Open(dialog) || dialog.Issued is not { } issued) return;

        // Просрочка тарифицируется: без выбранного наряда доплата идёт отдельным нарядом в оплату;
        // отказ от оплаты отменяет выдачу и снимает наряд — шины остаются на хранении.
        var feeOrder = dialog.SelectedOrder?.Id is null ? issued.IssueOrderId : null;
        if (feeOrder is { } fee && !await PayAsync(fee, "выдать шины с просроченным хранением", "Отменить выдачу"))
        {
            await _tires.CancelIssueAsync(issued.Id);
            await LoadAsync();
            Status = $"Выдача отменена: доплата не принята — шины № {issued.Id} остаются на хранении, наряд № {fee} удалён.";
            return;
        }

        // The season-change accept below uses row.Storage, captured before this reload, so it
        // still works though the issued row's selection may be lost.
        await LoadAsync();
        // The fee part appears only when the issue carries an OverdueFee.
        Status = $"Выдано: № {issued.Id}" + (issued.OverdueFee is { } fee2 ? $", доплата {Money.FormatRub(fee2)} — наряд № {issued.IssueOrderId}." : ".");
        // Акт — после выдачи, как у приёма.
        await PrintPreviewWindow.ShowAsync(() => _print.IssueActAsync(issued.Id));

        // Сезонная смена: новый приём на основе выданной записи.
        if (dialog.SeasonChange && CanAccept)
            await AcceptAsync(row.Storage);
    }

    [RelayCommand(CanExecute = nameof(CanChange))]
    private async Task Edit()
    {
        if (Selected is not { } row) return;
        // The list reloads only when the editor dialog reports success.
        if (EditDialog.Open(await TireStorageEditorViewModel.CreateAsync(_tires, _s, row.Storage, null)))
            await LoadAsync();
    }

    private bool HasSelected => Selected != null;

    /// <summary>Акт приёма на хранение — по выбранной записи, включая выданную.</summary>
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private Task PrintAct() => PrintPreviewWindow.ShowAsync(() => _print.AcceptActAsync(Selected!.Number));

    /// <summary>
    /// Tags can be printed for any selected row, issued or not.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private Task PrintTags() => PrintPreviewWindow.ShowAsync(() => _print.TagsAsync(Selected!.Number));

    /// <summary>
    /// The issue act exists only for issued records.
    /// </summary>
    private bool CanPrintIssue => Selected is { IsIssued: true };

    [RelayCommand(CanExecute = nameof(CanPrintIssue))]
    private Task PrintIssueAct() => PrintPreviewWindow.ShowAsync(() => _print.IssueActAsync(Selected!.Number));

    // ---- «В новый заказ-наряд»: подбор новых шин по размеру хранимого комплекта ----

    public bool CanPickNew => !_s.Session.IsLimited && !_s.Session.IsOfficePc;

    /// <summary>
    /// The session part does not depend on Selected, so this guard is re-checked only when Selected
    /// changes.
    /// </summary>
    private bool CanPickNewFor => HasSelected && CanPickNew;

    [RelayCommand(CanExecute = nameof(CanPickNewFor))]
    private async Task PickNew()
    {
        if (Selected is not { } row) return;
        // The selection is limited to the stored set's size.
        var dialog = await TireSelectionViewModel.CreateAsync(_s.TireSuppliers, _s.Clock, row.Storage.Size, "В новый заказ-наряд");
        if (dialog == null || !EditDialog.Open(dialog)) return; // нет поставщиков / отмена
        // The client always comes from the stored record, and the car only when CarId is set.
        var client = await _s.Clients.GetAsync(row.Storage.ClientId);
        var car = row.Storage.CarId is { } carId ? await _s.Cars.GetAsync(carId) : null;
        // The chosen tires become parts of a new, unsaved work order, which opens in the order
        // pages instead of this view.
        var editor = await WorkOrderEditorViewModel.CreateAsync(_s, null, client, car);
        editor.AddChosenParts(dialog.Chosen);
        OrderPages.Show(editor);
    }
}
