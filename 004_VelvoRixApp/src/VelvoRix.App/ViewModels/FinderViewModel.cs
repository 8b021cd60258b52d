/*
 * Quick-search popup model over clients and work orders. Opening clears the query and runs an
 * empty search, which lists only client matches; typing while open re-runs the search through a
 * debouncer. Each search merges up to six client rows with any order rows into Results and selects
 * the first one. A counter shared by all searches lets only the newest response update the list or
 * caption. Row commands close the popup first, then open an order page, a client card, a booking
 * or a phone call.
 */
using System.Globalization;
using VelvoRix.App.Infrastructure;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Быстрый поиск по клиентам и нарядам. Хранит только состояние окна:
/// открыто ли, что в поле, что найдено и что сейчас выбрано.
/// </summary>
public sealed partial class FinderViewModel : ObservableObject
{
    private readonly OrderServices _services;
    private readonly PhoneLinkUi _phone;
    /// <summary>
    /// Postpones searches while the user is still typing; OnQueryChanged is the only caller.
    /// </summary>
    private readonly Debouncer _typing = new(TimeSpan.FromMilliseconds(180));
    /// <summary>Номер запроса: ответ на старый запрос не должен затирать новый.</summary>
    private int _search;

    public FinderViewModel(OrderServices services, PhoneLinkUi phone)
    {
        _services = services;
        _phone = phone;
    }

    [ObservableProperty]
    public partial bool IsOpen { get; set; }

    [ObservableProperty]
    public partial string? Query { get; set; }

    [ObservableProperty]
    public partial List<FinderRow> Results { get; set; } = [];

    [ObservableProperty]
    public partial FinderRow? Selected { get; set; }

    [ObservableProperty]
    public partial string? Caption { get; set; }

    public void Toggle()
    {
        if (IsOpen) Close();
        else Open();
    }

    public void Open()
    {
        // Query is cleared while IsOpen is still false, so OnQueryChanged does not queue a
        // debounced search for the reset; the direct call below runs the empty search at once.
        Query = null;
        IsOpen = true;
        _ = SearchAsync(); // пустой запрос — недавние
    }

    public void Close() => IsOpen = false;

    /// <summary>Строка из одной–шести цифр похожа на номер наряда.</summary>
    private static bool LooksLikeOrderNumber(string? text) =>
        text is { Length: > 0 and <= 6 } && text.All(char.IsAsciiDigit);

    public async System.Threading.Tasks.Task SearchAsync()
    {
        var text = Query?.Trim();
        // The number is taken before any await and checked after both awaits. If search 3 starts,
        // then search 4 starts and search 3 finishes last, 3 no longer equals _search (4), so
        // search 3 changes nothing.
        var number = ++_search;
        var empty = string.IsNullOrEmpty(text);
        try
        {
            var clients = (await _services.Clients.SearchAsync(text))
                .Take(6).Select(ClientRow).ToList();
            // An empty query skips the order lookup entirely. Otherwise an order whose Id equals
            // the text exactly sorts first, and the rest follow by Id, newest first. For the text
            // "125", order 125 leads, and six rows are kept because the text looks like an order
            // number; the text "ivan" keeps four.
            var orders = empty
                ? []
                : (await _services.Orders.ListAsync(new WorkOrderFilter(
                        DateTime.MinValue, DateTime.MaxValue, null, false, text, null, null, null)))
                    .OrderByDescending(o => o.Order.Id.ToString(CultureInfo.InvariantCulture) == text)
                    .ThenByDescending(o => o.Order.Id)
                    .Take(LooksLikeOrderNumber(text) ? 6 : 4)
                    .Select(OrderRow).ToList();
            if (number != _search) return; // пришёл устаревший ответ
            Results = [.. clients, .. orders];
            // With no results, Selected becomes null.
            Selected = Results.FirstOrDefault();
            Caption = empty
                ? "Недавние клиенты"
                : Results.Count > 0 ? "Найдено" : "Ничего не нашлось";
        }
        catch (ServiceException ex)
        {
            // A failure from a superseded search is dropped. Results keep whatever the last
            // successful search showed.
            if (number == _search) Caption = ex.Message;
        }
    }

    /// <summary>
    /// The car line joins the name and plate, skipping blank parts, so a car with an empty plate
    /// shows just its name. In the office both actions are off, and calling also needs a phone
    /// number and a paired phone link.
    /// </summary>
    private FinderRow ClientRow(ClientListItem item) => new(
        Initials(item.Client.Name), item.Client.Name, item.Client.Phone,
        string.Join(" ", new[] { item.CarName, item.CarPlate }
            .Where(s => !string.IsNullOrWhiteSpace(s))),
        item, null)
    {
        CanAct = !Place.IsOffice,
        CanCall = !Place.IsOffice && !string.IsNullOrWhiteSpace(item.Client.Phone)
                  && _phone.Status.Paired,
    };

    /// <summary>
    /// Order rows use "№" in place of initials and show the status caption as their last text.
    /// </summary>
    private static FinderRow OrderRow(WorkOrderListItem item) => new(
        "№", $"Наряд № {item.Order.Id} · {item.Client}", item.Car,
        AuditFormatter.EnumCaption(item.Order.Status), null, item);

    /// <summary>Инициалы: первые буквы двух первых слов имени.</summary>
    private static string Initials(string name) => string.Concat(
        name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(w => char.ToUpper(w[0], System.Globalization.CultureInfo.CurrentCulture)));

    /// <summary>Стрелки: двигать выбор по списку.</summary>
    public void Move(int step)
    {
        if (Results.Count == 0) return;
        // With no selection, or a Selected that is not in the list, the index is -1, so step +1
        // lands on the first row. Clamping stops at both ends without wrapping: with 5 rows at
        // index 4, step +1 gives Clamp(5, 0, 4) = 4.
        var index = Selected is null ? -1 : Results.IndexOf(Selected);
        Selected = Results[Math.Clamp(index + step, 0, Results.Count - 1)];
    }

    /// <summary>
    /// Enter по строке: наряд открывается сразу; по клиенту без права действий
    /// открывается карточка, иначе его последний наряд или новый.
    /// </summary>
    [RelayCommand]
    private async Task OpenRow(FinderRow? row)
    {
        if (row is null) return;
        // The popup is closed before awaiting, so it is already hidden when the page opens.
        Close();
        if (row.Order is { } order)
        {
            await OrderPages.OpenAsync(_services, order.Order.Id, null, null, null);
            return;
        }
        // A row with neither an order nor a client does nothing.
        if (row.Client is not { } item) return;
        if (!row.CanAct)
        {
            CallActions.OpenClient(item.Client.Id);
            return;
        }
        // Последний наряд клиента по найденной машине, закрытые тоже; нет его — новый наряд.
        var latest = (await _services.Orders.ListAsync(new WorkOrderFilter(
                DateTime.MinValue, DateTime.MaxValue, null, true, null,
                item.Client.Id, item.FoundCarId, null)))
            .OrderByDescending(o => o.Order.Id).FirstOrDefault();
        if (latest is not null)
        {
            await OrderPages.OpenAsync(_services, latest.Order.Id, null, null, null);
            return;
        }
        // The new order is prefilled with the client and the car the search matched.
        await OrderPages.OpenAsync(_services, null, item.Client, null, item.FoundCarId);
    }

    [RelayCommand]
    private void OpenCard(FinderRow? row)
    {
        if (row?.Client is not { } item) return;
        Close();
        CallActions.OpenClient(item.Client.Id);
    }

    [RelayCommand]
    private async Task NewOrder(FinderRow? row)
    {
        if (row?.Client is not { } item) return;
        Close();
        await OrderPages.OpenAsync(_services, null, item.Client, null, item.FoundCarId);
    }

    [RelayCommand]
    private async Task Book(FinderRow? row)
    {
        if (row?.Client is not { } item) return;
        Close();
        await CallActions.BookFromCallAsync(item.Client, null);
    }

    /// <summary>Набрать номер клиента из строки.</summary>
    [RelayCommand]
    private void Call(FinderRow? row)
    {
        if (row?.Client is not { } item) return;
        Close();
        _phone.Call(item.Client.Phone!, item.Client.Name, System.Windows.Application.Current.MainWindow);
    }

    /// <summary>Набор по буквам: поиск откладывается, пока печатают.</summary>
    partial void OnQueryChanged(string? value)
    {
        // While closed, query changes start no search.
        if (IsOpen) _typing.Run(SearchAsync);
    }
}
