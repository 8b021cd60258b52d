/*
 * Holds the core state of the work-order editor: services, debouncers, cached lookups, the Works
 * and Parts collections and the permission flags the view binds to. The constructor wires the
 * car-history panel to callbacks in this model, and any change to either collection marks the
 * document dirty and recomputes totals. Taking a history recommendation splits its text into
 * pieces that are searched one at a time. Each piece ends in PieceDoneAsync, and only a run with
 * no skipped piece adds the recommendation to _taken. MarkTakenAsync later reports _taken to the
 * history service once the order has an id.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Maintenance;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Stock;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace VelvoRix.App.ViewModels;

public partial class WorkOrderEditorViewModel : DocumentViewModel
{
    private readonly OrderServices _s;

    private readonly Debouncer _draftSave = new(TimeSpan.FromSeconds(1.5));
    /// <summary>
    /// A per-instance key built from a fresh GUID in "N" format, which is 32 hex digits with no
    /// dashes.
    /// </summary>
    private string _newKey = "new-" + Guid.NewGuid().ToString("N");
    private int _id;
    private int? _version;
    private bool _loading;
    private readonly Debouncer _purchases = new(TimeSpan.FromMilliseconds(100));
    private readonly Dictionary<string, AsyncRelayCommand> _commands = [];
    private bool _restoring;
    private bool _givenUp;
    private int _bookingAsked;
    private List<Work> _catalog = [];
    private List<WorkPick> _picks = [];

    private readonly Debouncer _partSearch = new(TimeSpan.FromMilliseconds(250));
    private List<ProductStockItem> _productSuggestions = [];

    private readonly Debouncer _smartSearch = new(TimeSpan.FromMilliseconds(300));

    private Dictionary<int, string> _employeeNames = [];
    private NormHoursSettings _pricing = new(false, 0);
    public List<Employee> Employees { get; private set; } = [];
    public List<CashAccount> CashAccounts { get; private set; } = [];

    private List<Car> _cars = [];
    private List<Payment> _payments = [];
    private List<OrderHistoryRow> _history = [];

    private const string RublesUnit = "rub";

    private WorkOrderEditorViewModel(OrderServices services)
    {
        _s = services;
        // The last callback removes every _taken entry with the same order id and text, the same
        // pair TakenAsync uses to avoid duplicates.
        CarHistory = new CarHistoryPanel(services.CarHistory, HistoryRequest, AddMaintenanceWorkAsync, TakeRecommendationAsync,
            row => _taken.RemoveAll(t => t.Row.OrderId == row.OrderId && t.Row.Text == row.Text));
        // Work changes also refresh the history panel, because HistoryRequest sends the current
        // work names.
        Works.CollectionChanged += (_, _) =>
        {
            MarkDirty();
            OnTotalsChanged();
            CarHistory.Refresh();
        };
        Parts.CollectionChanged += (_, _) =>
        {
            MarkDirty();
            OnTotalsChanged();
        };
    }

    public static WorkOrderEditorViewModel Blank(OrderServices services)
    {
        // The object initializer sets _loading before the placeholder rows below are added and
        // their CollectionChanged handlers run.
        var blank = new WorkOrderEditorViewModel(services) { _loading = true };
        blank.Works.Add(new WorkRow(0, null, "", 0, 0, 1000, [], "", null, null));
        blank.Parts.Add(new PartRow(0, new Product(), 1000, 0, false, 0, false, null));
        return blank;
    }

    public override double WindowWidth => 1640;
    public override double WindowHeight => 1000;

    // --- Позиции ------------------------------------------------------------------------------
    public ObservableCollection<WorkRow> Works { get; } = [];
    public ObservableCollection<PartRow> Parts { get; } = [];

    /// <summary>
    /// Hours are shown either when pricing is by norm hours or when any single work row carries
    /// hours.
    /// </summary>
    public bool ShowHours => _pricing.ByHours ? true : Works.Any(w => w.HasHours);
    /// <summary>
    /// In hour pricing, a work without stored norm hours gets them derived from its price and its
    /// group's rate, and the row keeps that rate. Otherwise both hour fields stay null.
    /// </summary>
    private WorkRow NewRow(Work work) => _pricing.ByHours
        ? new(0, work.Id, work.Name, work.Price, work.Price, work.DefaultQuantity, ExecutorsFor(work.Id), "",
            work.NormHours ?? NormHours.HoursOf(work.Price, _pricing.RateFor(work.WorkGroup)), _pricing.RateFor(work.WorkGroup))
        : new(0, work.Id, work.Name, work.Price, work.Price, work.DefaultQuantity, ExecutorsFor(work.Id), "", null, null);

    // --- Поиск --------------------------------------------------------------------------------
    [ObservableProperty] public partial int OrderTab { get; set; }
    [ObservableProperty] public partial int PartSearchFocus { get; set; }
    /// <summary>Поиск на открытом заказе: работы или материалы.</summary>
    public void FocusSearch()
    {
        // Tab 1 is materials. The counters only ever grow, so every call is a new value the view
        // can react to.
        if (OrderTab == 1) PartSearchFocus++; else WorkSearchFocus++;
    }

    [ObservableProperty] public partial int WorkSearchFocus { get; set; }

    // --- Переносимые строки из истории -------------------------------------------------------
    public CarHistoryPanel CarHistory { get; }

    private readonly List<HistoryRecommendationItem> _taken = [];
    private readonly Queue<string> _pieces = new();
    private HistoryRecommendationItem? _taking;
    private int _pieceCount;
    private int _pieceNumber;
    private bool _pieceSkipped;
    private string? _pieceQuery;

    private CarHistoryRequest? HistoryRequest()
    {
        var car = SelectedCar;
        if (car is null || car.Id <= 0) return null;
        // Only ASCII digits are kept, so "123 456 km" becomes "123456". Values of 1 to 7 digits
        // that parse to a positive number are sent. "0", an empty string or "12345678" give null.
        var digits = new string([.. (MileageText ?? "").Where(char.IsAsciiDigit)]);
        int? mileage = digits.Length is > 0 and < 8 && int.TryParse(digits, out var n) && n > 0 ? n : null;
        return new(
            car.Id,
            Id,
            mileage,
            [.. Works.Select(w => w.Name)],
            IsEditable,
            [.. _taken.Select(t => CarHistoryPanel.TakenKey(t.Row.OrderId, t.Row.Text))]);
    }

    private Task AddMaintenanceWorkAsync(HistoryMaintenanceItem item)
    {
        if (!IsEditable) return Task.CompletedTask;
        // A catalog work whose name matches the item's keywords is added directly. Otherwise the
        // item's name goes into the work search for the user to choose.
        var exact = _catalog.FirstOrDefault(w => MaintenanceMatcher.Matches(w.Name, item.Row.Item.Keywords));
        if (exact is not null) PickWork(exact);
        else SearchWorks(item.Name);
        return Task.CompletedTask;
    }

    private void SearchWorks(string text)
    {
        // Closing the history window and switching to the works tab put the search field in front
        // before its text is set and it gets focus.
        CarHistory.CloseWindow();
        OrderTab = 0;
        WorkSearch = text;
        WorkSearchFocus++;
    }

    [RelayCommand]
    private void OpenCarHistory() => CarHistoryWindow.Open(CarHistory);

    internal Task TakeRecommendationAsync(HistoryRecommendationItem item)
    {
        if (!IsEditable) return Task.CompletedTask;
        // With three pieces, the first is searched now and two wait in the queue. _pieceCount is
        // 3, and SearchPiece raises _pieceNumber to 1.
        var pieces = RecommendationWorks.Split(item.Row.Text);
        if (pieces.Count == 0) return Task.CompletedTask;
        _pieces.Clear();
        foreach (var piece in pieces.Skip(1)) _pieces.Enqueue(piece);
        _pieceCount = pieces.Count;
        _pieceNumber = 0;
        _pieceSkipped = false;
        _taking = item;
        SearchPiece(pieces[0]);
        return Task.CompletedTask;
    }

    [ObservableProperty] public partial string? PieceNote { get; set; }

    private void SearchPiece(string piece)
    {
        _pieceNumber++;
        // The progress note appears only when the recommendation split into more than one piece.
        PieceNote = _pieceCount > 1 ? $"Из рекомендации, работа {_pieceNumber} из {_pieceCount}: выберите её в подсказках или пропустите" : null;
        _pieceQuery = piece;
        SearchWorks(piece);
    }

    private void ForgetPieces()
    {
        _pieces.Clear();
        _pieceQuery = null;
        PieceNote = null;
    }

    private async Task PieceDoneAsync(bool added)
    {
        if (_taking is null) return;
        // The skipped flag is cumulative, so one skipped piece marks the whole recommendation.
        _pieceSkipped |= !added;
        if (_pieces.TryDequeue(out var next)) { SearchPiece(next); return; }
        ForgetPieces();
        // After the last piece, a recommendation with any skip is dropped, and one with none is
        // recorded as taken.
        if (_pieceSkipped) _taking = null; else await TakenAsync();
    }

    [RelayCommand]
    private async Task SkipPiece()
    {
        ClearSearchQuietly();
        await PieceDoneAsync(false);
    }

    private void ClearSearchQuietly()
    {
        // The counter is raised for the duration of the assignment and lowered in finally even if
        // the setter throws. That is what marks this change as non-user input.
        _picking++;
        try { WorkSearch = null; }
        finally { _picking--; }
    }

    private Task TakenAsync()
    {
        // _taking is cleared before the list is touched, so a second call finds nothing to record.
        var item = _taking;
        if (item is null) return Task.CompletedTask;
        _taking = null;
        if (!_taken.Any(t => t.Row.OrderId == item.Row.OrderId && t.Row.Text == item.Row.Text)) _taken.Add(item);
        return CarHistory.RefreshNowAsync();
    }

    private async Task MarkTakenAsync()
    {
        // Marks carry this order's id, so nothing is sent for an unsaved order, and _taken is kept
        // until it has an id.
        if (_taken.Count == 0 || _id == 0) return;
        try
        {
            // A ServiceException stops the loop and shows a warning. Either way, the list is then
            // cleared and the panel refreshed.
            foreach (var item in _taken)
                await _s.CarHistory.MarkRecommendationAsync(item.Row.OrderId, item.Row.Text, RecommendationState.DoneHere, _id);
        }
        catch (ServiceException ex) { Dialogs.Warning(ex.Message); }
        _taken.Clear();
        await CarHistory.RefreshNowAsync();
    }

    // --- Состояние ----------------------------------------------------------------------------
    private VelvoRix.Services.Orders.WorkOrderData? _opened;
    // Ввод в поиске — только подбор по записи, а не пользовательский поиск в каталоге.
    private int _picking;
    private int _photoCount;
    private bool _unread;
    /// <summary>
    /// An unsaved order has _id 0 and shows a generic title. A saved one shows its number and date.
    /// </summary>
    public override string Title => _id == 0 ? "Новый заказ-наряд" : $"Заказ-наряд № {_id} от {Date:dd.MM.yyyy}";
    public string StatusText => _id == 0 ? "не сохранён" : AuditFormatter.EnumCaption(OrderStatus);
    private bool _isContract;

    public override string Heading => _id != 0 ? $"Заказ-наряд № {_id}" : "Новый заказ-наряд";
    public override string? HeadingNote => _id != 0 && Date is {} d ? "от " + d.ToString("d MMMM yyyy", RuCulture) : null;
    public override string? HeadingBadge => StatusText;
    public override object? HeadingTone => _id != 0 ? OrderStatus : null;

    /// <summary>
    /// Only the parts that are not null are joined with " · ", so a missing date or master leaves
    /// no stray separator.
    /// </summary>
    public string? HeadingDetails => string.Join(" · ", new[] { HeadingNote, MasterShort is null ? null : "мастер " + MasterShort }.Where(s => s is not null));
    public int Id => _id;
    public string MenuTitle => (_id == 0 ? "Новый" : $"№ {_id}") + (Client is null ? "" : " · " + Client.Name);
    public bool IsLimited => _s.Session.IsLimited;
    private bool _monthlyDocs;
    /// <summary>
    /// Это заказ своего мастера — на других ограниченный пользователь лишь смотрит.
    /// Новый заказ — его собственный: он заведёт клиента да шапку, и без этого не начать.
    /// </summary>
    private int? _masterId;
    /// <summary>
    /// A new order counts as the user's own, so a limited user can create it.
    /// </summary>
    public bool IsOwn => _id == 0 || _masterId == _s.Session.EmployeeId;

    /// <summary>
    /// Editing needs an order that is not closed, ownership when the session is limited, and a
    /// session that is not on the office PC.
    /// </summary>
    public bool IsEditable => OrderStatus != WorkOrderStatus.Closed
                              && (!IsLimited || IsOwn)
                              && !IsOfficePc;

    public bool IsOfficePc => _s.Session.IsOfficePc;
    /// <summary>
    /// Removing lines and changing discounts need an editable order and an unlimited session.
    /// Receipts, tires and money depend only on the session.
    /// </summary>
    public bool CanRemoveLines => IsEditable && !IsLimited;

    public bool CanAddFromReceipt => !IsLimited && !IsOfficePc;
    public bool CanPickTires => CanAddFromReceipt;
    public bool CanChangeDiscounts => IsEditable && !IsLimited;
    public bool CanManageMoney => !IsLimited && !IsOfficePc;
}
