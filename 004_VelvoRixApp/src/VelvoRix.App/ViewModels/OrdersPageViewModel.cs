/*
 * Runs a work-order journal page. The status tabs, an optional date period and a search text make
 * up a filter that LoadAsync sends to the order list service. The returned rows are synced into
 * Items, and the summary pieces are rebuilt from those rows only. Status and search changes reload
 * through one shared debouncer. The new, open, print, book and delete commands act on the selected
 * row and then reload, open a page or send a navigation message. BookingAsync is static and takes
 * the services as a parameter, so it does not depend on this page's state.
 */
using System.Globalization;
using System.Windows;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.App;
using VelvoRix.App.Infrastructure;
using VelvoRix.Services.Documents;
using VelvoRix.Services.Orders;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

using VelvoRix.App.Views;

namespace VelvoRix.App.ViewModels;

// Журнал нарядов (как журнал документов 1С): фильтры статуса, периода и поиска, строка-итог
// по отфильтрованному.
public partial class OrdersPageViewModel : ObservableObject, ILoadable
{
    /// <summary>
    /// Formats the row count and the shortage count in the summary with Russian digit grouping.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    private OrderServices _s;
    /// <summary>
    /// Status and search changes call LoadAsync through this 300 ms debouncer rather than directly.
    /// </summary>
    private readonly Debouncer _debouncer = new(TimeSpan.FromMilliseconds(300));

    public OrdersPageViewModel(OrderServices s)
    {
        _s = s;
        // LoadAsync picks the first entry as the default tab. It has no status and sets only
        // OnlyOpen, which is the only thing that sets it apart from the "all" entry.
        Statuses =
        [
            new("В работе", null, OnlyOpen: true, Tooltip: "Новые и оплаченные — открытые наряды за всё время, пока не выбран период"),
            new("Все", null),
            new("Новые", WorkOrderStatus.New),
            new("Оплаченные", WorkOrderStatus.Paid),
            new("Проведённые", WorkOrderStatus.Closed),
        ];
    }

    public IReadOnlyList<StatusFilter> Statuses { get; }

    [ObservableProperty] private StatusFilter? selectedStatus;
    /// <summary>
    /// LoadAsync uses only the date part of each bound, so any time of day set here is ignored.
    /// </summary>
    [ObservableProperty] private DateTime? from, to;
    [ObservableProperty] private string? search;
    public RowList<WorkOrderListItem> Items { get; } = new();
    [ObservableProperty] private WorkOrderListItem? selected;
    [ObservableProperty] private string? summary;
    [ObservableProperty] private string? summaryCount;
    [ObservableProperty] private string? summaryWord;
    [ObservableProperty] private string? summaryTotal;
    [ObservableProperty] private string? summaryPaid;
    [ObservableProperty] private string? summaryShortageLead;
    [ObservableProperty] private string? summaryShortage;
    [ObservableProperty] private string? summaryNote;
    [ObservableProperty] private bool hasRecordedToday;
    public bool CanManage => !_s.Session.IsLimited;
    /// <summary>
    /// Deleting needs both a non-limited session and a machine that is not the office PC.
    /// </summary>
    public bool CanDelete => CanManage && !_s.Session.IsOfficePc;

    public async Task LoadAsync()
    {
        // The flag is raised around the assignment so OnSelectedStatusChanged does not schedule a
        // second load while this one is already running.
        if (SelectedStatus is null)
        {
            _choosingFirstStatus = true;
            SelectedStatus = Statuses[0];
            _choosingFirstStatus = false;
        }
        // Строки перечитываются целиком, поэтому выбранную помним по номеру и возвращаем.
        var keep = Selected?.Order.Id;
        // Both bounds cover whole days. A To of 15 March becomes 15 March 23:59:59.9999999, and a
        // missing bound leaves that side open.
        DateTime fromAt = From?.Date ?? DateTime.MinValue;
        DateTime toAt = To?.Date.AddDays(1).AddTicks(-1) ?? DateTime.MaxValue;

        // Rows are matched by order id when syncing.
        Items.Sync((await _s.Orders.ListAsync(new WorkOrderFilter(fromAt, toAt, SelectedStatus.Status, SelectedStatus.OnlyOpen, Search)))
            , i => i.Order.Id);
        // If the kept order is no longer in the list, Selected becomes null.
        Selected = Items.FirstOrDefault(i => i.Order.Id == keep);

        int shortage = Items.Count(i => i.Order.HasShortage);
        SummaryCount = Items.Count.ToString("#,0", Ru);
        SummaryWord = RuWords.Plural(Items.Count, "наряд", "наряда", "нарядов");
        SummaryTotal = Money.FormatRubShort(Items.Sum(i => i.Order.Total));
        SummaryPaid = Money.FormatRubShort(Items.Sum(i => i.Order.PaidTotal));
        SummaryShortageLead = shortage > 0 ? ", ждут запчастей: " : "";
        SummaryShortage = shortage > 0 ? shortage.ToString(Ru) : "";
        // The note is added once the list reaches 1000 rows or more.
        SummaryNote = Items.Count >= 1000
            ? ". Показаны последние 1000 — уточните поиск или период"
            : "";
        // The shortage lead and count are empty when no row waits for parts. With 3 such rows the
        // line ends in ", ждут запчастей: 3".
        Summary = $"{SummaryCount} {SummaryWord} на {SummaryTotal}, оплачено {SummaryPaid}" +
                  SummaryShortageLead + SummaryShortage + SummaryNote;
        HasRecordedToday = Items.Any(i => i.IsRecordedToday);
    }

    [RelayCommand]
    private async Task ShowAll()
    {
        // Clearing both bounds makes LoadAsync query from DateTime.MinValue to DateTime.MaxValue.
        From = null;
        To = null;
        await LoadAsync();
    }

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    [RelayCommand]
    private async Task New()
    {
        // Клиента подбирают сразу вместе с машиной.
        (Client client, int? carId)? chosen = await ClientSelectViewModel.PickWithCarAsync(_s.Clients);
        // A null result means the picker was closed without choosing, so nothing opens.
        if (chosen == null)
            return;
        await OrderPages.OpenAsync(_s, null, chosen.Value.client, null, chosen.Value.carId);
    }

    [RelayCommand]
    private async Task Open()
    {
        if (Selected is null)
        {
            Dialogs.Warning("Выберите наряд в списке.");
            return;
        }
        await OrderPages.OpenAsync(_s, id: Selected.Order.Id);
    }

    [RelayCommand]
    private async Task Print()
    {
        if (Selected is null)
        {
            Dialogs.Warning("Выберите наряд в списке.");
            return;
        }
        await PrintPreviewWindow.ShowAsync(_s.Print, Selected.Order.Id);
    }

    [RelayCommand]
    private async Task Book()
    {
        if (Selected is null)
        {
            Dialogs.Warning("Выберите наряд в списке.");
            return;
        }
        // A null message means the user cancelled or no post is active, so nothing is sent.
        NavigateMessage? message = await BookingAsync(_s, Selected.Order.Id);
        if (message is not null)
            WeakReferenceMessenger.Default.Send(message);
    }

    // Готовит переход к записи клиента с его машиной по наряду. Если запись уже есть,
    // можно перейти к ней вместо новой; проведённый наряд к новой записи не привязывается.
    internal static async Task<NavigateMessage?> BookingAsync(OrderServices s, int orderId)
    {
        // Booking stops unless at least one post is active.
        if (!(await s.Posts.ListAsync()).Any(p => p.IsActive))
        {
            Dialogs.Warning("Сначала заведите посты: Настройки → Запись.");
            return null;
        }
        var order = await s.Orders.GetAsync(orderId);
        var existing = await s.Appointments.ForOrderAsync(order.Id);
        var first = existing.FirstOrDefault();
        // Only the first existing appointment is offered for navigation; the others are just
        // counted in the text. Choice 0 navigates to it, 1 goes on to a new booking, and any other
        // value cancels.
        if (first != null)
        {
            int choice = Dialogs.Choose($"По наряду № {order.Id} уже есть запись: {first.Start:dd.MM.yyyy HH:mm}, {first.Post?.Name}" +
                                        (existing.Count > 1 ? $" (и ещё {existing.Count - 1})" : "") +
                                        ".\n\nПерейти к ней или записать ещё раз?",
                "Перейти к записи", "Создать новую", "Отмена");
            if (choice == 0)
                return new NavigateMessage("Запись", 0, new AppointmentRef(first.Start.Date, first.Id));
            if (choice != 1)
                return null;
        }

        // A closed order passes a null WorkOrderId, so the new appointment is not linked to it.
        var prefill = new AppointmentPrefill(order.Client, order.Car, order.Complaint,
            WorkOrderId: order.Status == WorkOrderStatus.Closed ? null : order.Id, EmployeeId: null);
        // Blank parts are skipped. With no client name but a car title, who is just the title.
        string who = string.Join(", ", new[] { order.Client?.Name, order.Car?.Title }
            .Where(t => !string.IsNullOrWhiteSpace(t)));
        return new NavigateMessage("Запись", 0,
            new PendingBooking(prefill, $"по наряду № {order.Id}: {who}"));
    }

    [RelayCommand]
    private async Task Delete()
    {
        if (Selected is null)
        {
            Dialogs.Warning("Выберите наряд в списке.");
            return;
        }
        // Deleting is refused as soon as any payment amount is recorded.
        if (Selected.Order.PaidTotal > 0)
        {
            Dialogs.Warning($"По «{Selected.Order.Title}» есть оплаты — удалить его нельзя.\n\n" +
                            "Сначала откройте наряд и удалите оплаты на вкладке «Оплаты» (с указанием причины).");
            return;
        }
        if (!Dialogs.Confirm(
                $"Удалить «{Selected.Order.Title}»? Он уйдёт в корзину, запчасти освободятся из резерва."))
            return;
        // Reloads so the journal reflects the deletion. Selected comes back only if the id is
        // still listed.
        await _s.Orders.DeleteAsync(Selected.Order.Id);
        await LoadAsync();
    }

    private bool _choosingFirstStatus;

    // Вкладка «В работе» открыта за всё время, поэтому её выбор сбрасывает период.
    // Первый выбор статуса при загрузке журнал повторно не перечитывает.
    partial void OnSelectedStatusChanged(StatusFilter value)
    {
        if (value.OnlyOpen)
        {
            From = null;
            To = null;
        }
        if (!_choosingFirstStatus)
            _debouncer.Run(LoadAsync);
    }

    /// <summary>
    /// Each search text change goes through the same debouncer as status changes.
    /// </summary>
    partial void OnSearchChanged(string? value) => _debouncer.Run(LoadAsync);
}

/// <summary>Вкладка статуса в журнале нарядов; «В работе» — все открытые наряды.</summary>
public sealed record StatusFilter(string Caption, WorkOrderStatus? Status, bool OnlyOpen = false, string? Tooltip = null);
