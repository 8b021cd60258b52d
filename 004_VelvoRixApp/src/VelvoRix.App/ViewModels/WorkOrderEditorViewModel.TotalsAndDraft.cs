/*
 * Computes the order's totals (works, parts, discounts, paid and due) as derived properties, and
 * raises change notifications for them together through OnTotalsChanged. It also runs the
 * advance-offset money flow and keeps a per-employee draft of unsaved edits. Edits go through
 * MarkDirty, which sets IsDirty and hands SaveDraft to _draftSave; SaveDraft either writes an
 * OrderDraft or deletes the draft when nothing is unsaved. FromDraftAsync and ApplyDraftAsync
 * rebuild the editor from a stored draft, with _loading set so restored values do not mark it
 * dirty again. RefreshBookingAsync and SetClientAsync fill the header data for the chosen client
 * and car.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Наряд-заказ. Сохранение сразу в черновик вкладки.
/// </summary>
public partial class WorkOrderEditorViewModel : DocumentViewModel
{
    // ---------- итоги ----------
    [ObservableProperty]
    public partial Payment? SelectedPayment { get; set; }

    /// <summary>Аванс на балансе клиента — пришедшие по предоплате деньги, их можно зачесть в этот наряд.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAdvance), nameof(AdvanceCaption))]
    public partial long AdvanceBalance { get; set; }

    /// <summary>
    /// Recomputed whenever AdvanceBalance changes, through the NotifyPropertyChangedFor attribute
    /// on that property.
    /// </summary>
    public bool HasAdvance => AdvanceBalance > 0;
    public string AdvanceCaption => $"Зачесть аванс ({Money.FormatRub(AdvanceBalance)})…";

    /// <summary>
    /// Offsets the client's advance against this order. The order and the balance are read again
    /// from services rather than taken from AdvanceBalance. Closing the dialog without saving
    /// throws OperationCanceledException, so RunMoneyAsync leaves the status unchanged.
    /// </summary>
    [RelayCommand]
    private Task OffsetAdvance() => RunMoneyAsync(async () =>
    {
        // A new order (_id == 0) has no id to credit the advance to, and unsaved edits would be
        // lost by the LoadAsync further down, so the order is saved first in both cases.
        if (IsDirty || _id == 0) await SaveCoreAsync();   // наряд должен быть сохранён: в него зачисляют аванс
        var order = await _s.Orders.GetAsync(_id);
        var advance = await _s.Payments.ClientBalanceAsync(order.ClientId);
        if (advance <= 0)
            throw new ServiceException("У клиента нет аванса на балансе.");

        // Сколько можно зачесть: аванс и остаток наряда — что меньше
        var remainder = Math.Max(0, order.Total - order.PaidTotal);
        var marking = await MarkingScanViewModel.ForAsync(order);
        var dialog = new AdvanceOffsetEditorViewModel(_s.Payments, _id, advance, remainder, marking);
        if (!Views.EditDialog.Open(dialog))
            throw new OperationCanceledException();
        // The returned receipt text goes back to RunMoneyAsync, which appends it to the status
        // line.
        var check = await KktUi.AfterAsync(dialog.Saved?.Id);   // ККТ-чек зачёта аванса — как у фиксации прихода

        // Reloading shows the new payment in Payments, and with it the new Paid, Due and totals.
        await LoadAsync(_id);
        return check;
    }, "Аванс зачтён в наряд.");

    /// <summary>
    /// The finished flag is set only when the action returns normally. A cancelled or failed action
    /// therefore leaves Status untouched, while a completed one sets, for example, "Аванс зачтён в
    /// наряд. " plus the receipt text.
    /// </summary>
    private async Task RunMoneyAsync(Func<Task<string?>> action, string done)
    {
        string? check = null;
        var finished = false;
        await RunAsync(async () =>
        {
            check = await action();
            finished = true;
        });
        if (finished && Error == null)
            Status = done + (check == null ? "" : " " + check);
    }

    // ---------- сохранение ----------
    [ObservableProperty]
    public partial bool IsDirty { get; set; }

    [ObservableProperty]
    public partial string? MasterName { get; set; }

    public string? MasterShort => MasterName == null ? null : PersonNames.Short(MasterName);

    /// <summary>
    /// Cancelled payments are excluded, here and in the payment counts below.
    /// </summary>
    public long Paid => Payments.Where(p => !p.IsCanceled).Sum(p => p.Amount);

    /// <summary>Суммы наряда: работы, запчасти, скидка и итого.</summary>
    private (long Works, long Parts, long Discount, long Total) Sums()
    {
        // Rows whose Sum is null count as 0.
        long works = Works.Sum(w => w.Sum ?? 0), parts = Parts.Sum(p => p.Sum ?? 0);
        // Each group takes its own discount in its own mode, and both are subtracted from the sum.
        // Example: works 10000 at "10" percent gives 1000, and parts 5000 at "700" rubles gives
        // 700, so Total is 13300.
        var discount = Discount(works, WorksDiscountText, WorksDiscountInRubles) + Discount(parts, PartsDiscountText, PartsDiscountInRubles);
        return (works, parts, discount, works + parts - discount);
    }

    /// <summary>
    /// Sums() is recomputed on every read; nothing is cached.
    /// </summary>
    public long Total => Sums().Total;
    /// <summary>
    /// A negative Due means the client has overpaid.
    /// </summary>
    public long Due => Total - Paid;

    /// <summary>Итоги одной строкой.</summary>
    public string TotalsText
    {
        get
        {
            var (works, parts, discount, total) = Sums();
            var normHours = Works.Where(w => w.HasHours).Sum(w => w.TotalHours ?? 0);
            return $"Работы {Money.FormatRub(works)}" + (ShowHours ? $" ({NormHours.Format(normHours)} н/ч)" : "")
                + $"   ·   Запчасти {Money.FormatRub(parts)}"
                + (discount > 0 ? $"   ·   Скидка {Money.FormatRub(discount)}" : "")
                + $"   ·   Итого {Money.FormatRub(total)}";
        }
    }

    /// <summary>
    /// An order with Total 0 is never shown as paid in full, even though Due is 0; it keeps the "К
    /// оплате" caption with 0.
    /// </summary>
    public bool IsPaidUp => Total > 0 && Due == 0;
    public bool IsOverpaid => Due < 0;

    public string DueCaption => IsOverpaid ? "Переплата" : IsPaidUp ? "Оплачено полностью" : "К оплате";
    /// <summary>
    /// Overpayment is shown as a positive amount. Example: Total 1000 and Paid 1200 give Due -200,
    /// so the caption is "Переплата" and the amount is 200.
    /// </summary>
    public string DueText => Money.FormatRub(IsPaidUp ? Total : Math.Abs(Due));
    public string PaidText => $"Итого {Money.FormatRub(Total)} · оплачено {Money.FormatRub(Paid)}";

    // ---------- суммы по колонкам (Итоги) ----------
    public string DueAmount => Money.FormatShort(IsPaidUp ? Total : Math.Abs(Due));

    public string WorksSumText => Money.FormatRubShort(Sums().Works);
    public string PartsSumText => Money.FormatRubShort(Sums().Parts);
    public string PaidSumText => Money.FormatRubShort(Paid);
    public string DiscountSumText => Money.FormatRubShort(Sums().Discount);
    public bool HasDiscount => Sums().Discount > 0;
    public string? HoursNote => ShowHours
        ? NormHours.Format(Works.Where(w => w.HasHours).Sum(w => w.TotalHours ?? 0)) + " н/ч" : null;
    /// <summary>
    /// An empty string instead of "0" keeps the column blank when there are no rows.
    /// </summary>
    public string WorksCount => Works.Count == 0 ? "" : Works.Count.ToString(RuCulture);
    public string PartsCount => Parts.Count == 0 ? "" : Parts.Count.ToString(RuCulture);

    public string PaymentsCount
    {
        get
        {
            var count = Payments.Count(p => !p.IsCanceled);
            return count > 0 ? count.ToString(RuCulture) : "";
        }
    }

    public string PaymentsHeader
    {
        get
        {
            var count = Payments.Count(p => !p.IsCanceled);
            return count > 0 ? $"Оплаты ({count})" : "Оплаты";
        }
    }


    /// <summary>Скидка из поля: в процентах или в рублях; рубли — не ниже нуля и не выше суммы.</summary>
    private static long Discount(long amount, string? text, bool inRubles)
    {
        // An unparsable discount text counts as 0, so the totals still display while the field is
        // being typed.
        try
        {
            // The ruble discount is clamped to [0, amount]; Math.Max keeps the upper bound from
            // going below zero when the amount is negative.
            if (inRubles)
                return Math.Clamp(Money.ParseOptional(text, "Скидка") ?? 0, 0, Math.Max(amount, 0));
            var percent = Percent.ParseOptional(text, "Скидка", 100m) ?? 0;
            // Example: amount 101 at 50% gives 50.5, which rounds away from zero to 51.
            return (long)Math.Round(amount * percent / 100m, MidpointRounding.AwayFromZero);
        }
        catch (ServiceException) { return 0; }
    }

    /// <summary>Итоги наряда пересчитались: обновляем все производные суммы разом.</summary>
    private void OnTotalsChanged()
    {
        // Only the names listed here are refreshed, so any new total-derived property has to be
        // added to this list.
        foreach (var name in new[]
        {
            nameof(TotalsText), nameof(Total), nameof(Due), nameof(IsPaidUp), nameof(IsOverpaid),
            nameof(DueCaption), nameof(DueText), nameof(PaidText), nameof(ShowHours), nameof(DueAmount),
            nameof(WorksSumText), nameof(PartsSumText), nameof(PaidSumText), nameof(DiscountSumText),
            nameof(HasDiscount), nameof(HoursNote), nameof(WorksCount), nameof(PartsCount),
        })
            OnPropertyChanged(name);
    }

    private void MarkDirty()
    {
        // While a load or draft restore assigns fields, the setters must not mark the order dirty
        // or trigger a draft save.
        if (_loading) return;
        IsDirty = true;
        OnPropertyChanged(nameof(HasUnsaved));
        // Draft saving is handed to _draftSave rather than called inline.
        _draftSave.Run(() => { SaveDraft(); return Task.CompletedTask; });
    }

    [ObservableProperty]
    public partial string? DraftNote { get; set; }

    public bool SaveDraft()
    {
        // Returns false without writing anything when the draft is abandoned (_givenUp), no
        // employee is signed in, the order cannot be edited, or no client is chosen.
        if (_givenUp || _s.Session.EmployeeId is not int empId || !IsEditable || Client == null)
            return false;

        // Nothing worth keeping: any stored draft is deleted, and this counts as success.
        if (!HasUnsaved)
        {
            DropDraft();
            return true;
        }

        // A new order is keyed by _newKey and a saved order by "order-{id}". Version and Opened
        // are stored so that ApplyDraftAsync can detect changes made elsewhere. Cars with a
        // non-positive id are stored as null.
        var ok = _s.Drafts.TrySave(empId, new OrderDraft
        {
            Key = _id == 0 ? _newKey : $"order-{_id}",
            OrderId = _id,
            Version = _version,
            Opened = _opened,
            ClientId = Client.Id,
            CarId = SelectedCar is { Id: > 0 } c ? c.Id : null,
            Date = Date,
            Mileage = MileageText,
            Complaint = Complaint,
            Recommendations = Recommendations,
            Comment = Comment,
            DueDate = DueDate,
            Completeness = Completeness,
            Damages = Damages,
            ClientParts = ClientParts,
            WorksDiscount = WorksDiscountText,
            PartsDiscount = PartsDiscountText,
            WorksDiscountInRubles = WorksDiscountInRubles,
            PartsDiscountInRubles = PartsDiscountInRubles,
            Works = Works.Select(w => new WorkDraft(w.Id, w.WorkId, w.Name, w.CatalogPrice,
                w.PriceText, w.QuantityText, w.HoursText, w.HourRate, w.Executors)).ToList(),
            Parts = Parts.Select(p => new PartDraft(p.Id, p.Product.Id, p.QuantityText, p.PriceText,
                p.PriceIsManual, p.Codes)).ToList(),
        });
        DraftNote = ok ? "Черновик сохранён" : "Черновик не сохранился";
        return ok;
    }

    private void DropDraft()
    {
        DraftNote = null;
        if (_s.Session.EmployeeId is not int empId) return;
        // Both keys are removed, because a draft written while the order was still new stays under
        // _newKey after the order gets an id.
        _s.Drafts.Delete(empId, _newKey);
        if (_id != 0) _s.Drafts.Delete(empId, $"order-{_id}");
    }

    /// <summary>Восстановление из черновика — только если наряд ещё можно править.</summary>
    public static async Task<WorkOrderEditorViewModel?> FromDraftAsync(OrderServices services, OrderDraft draft)
    {
        var client = await services.Clients.GetAsync(draft.ClientId);
        // A draft with OrderId 0 is opened as a new order.
        var vm = await CreateAsync(services, draft.OrderId != 0 ? draft.OrderId : null, client, null, draft.CarId, draft);
        if (vm.IsEditable)
            return vm;
        // The order is no longer editable, so the draft is deleted and nothing is restored.
        vm.DropDraft();   // провёденный или удалённый наряд — черновик больше не нужен
        return null;
    }

    private async Task ApplyDraftAsync(OrderDraft draft)
    {
        // A version mismatch is checked only for saved orders; a new order keeps its own version.
        var changed = _id != 0 && _version != draft.Version;
        _version = _id == 0 ? _version : draft.Version;
        if (_id != 0)
            _opened = draft.Opened ?? (changed ? null : _opened);
        // Adopting the draft's key makes later saves overwrite the same draft instead of creating
        // another one.
        if (_id == 0) _newKey = draft.Key;

        _loading = true;
        // A different client reloads the car list and the contract line; with the same client, the
        // draft's car is selected only if it is still in Cars.
        if (Client?.Id != draft.ClientId)
        {
            var client = await _s.Clients.GetAsync(draft.ClientId);
            await SetClientAsync(client, draft.CarId);
        }
        else if (draft.CarId is int carId && Cars?.FirstOrDefault(c => c.Id == carId) is { } car)
        {
            SelectedCar = car;
        }

        Date = draft.Date;
        MileageText = draft.Mileage;
        Complaint = draft.Complaint;
        Recommendations = draft.Recommendations;
        Comment = draft.Comment;
        DueDate = draft.DueDate;
        Completeness = draft.Completeness;
        Damages = draft.Damages;
        ClientParts = draft.ClientParts;
        WorksDiscountInRubles = draft.WorksDiscountInRubles;
        PartsDiscountInRubles = draft.PartsDiscountInRubles;
        WorksDiscountText = draft.WorksDiscount;
        PartsDiscountText = draft.PartsDiscount;

        // Secured строк черновик не несёт: берём его из текущих строк наряда
        var secured = Parts.Where(p => p.Id != 0).ToDictionary(p => p.Id, p => p.Secured);

        Works.Clear();
        foreach (var d in draft.Works)
        {
            // The row is built with fixed starting values, and Restore then puts back the draft's
            // own price, quantity and hours texts.
            var row = new WorkRow(d.Id, d.WorkId, d.Name, d.CatalogPrice, 0, 1000, d.Executors, "",
                d.HourRate is null ? null : 0L, d.HourRate);
            row.Restore(d.Price, d.Quantity, d.Hours);
            AddWorkRow(row);
        }

        Parts.Clear();
        foreach (var d in draft.Parts)
        {
            Product product;
            // A product that can no longer be loaded drops its row from the restored order.
            try { product = await _s.Products.GetAsync(d.ProductId); }
            catch (ServiceException) { continue; }
            var row = new PartRow(d.Id, product, 1000, 0, d.PriceIsManual,
                secured.GetValueOrDefault(d.Id), false, d.Codes);
            row.Restore(d.Quantity, d.Price, d.PriceIsManual);
            AddPartRow(row);
        }

        _loading = false;
        _restoring = false;
        // A restored draft counts as unsaved, so it is kept and offered for saving.
        IsDirty = true;
        OnPropertyChanged(nameof(HasUnsaved));
        UpdateActions();
        CarHistory.Refresh();
        OnTotalsChanged();
        OnPropertyChanged(nameof(MenuTitle));

        DraftNote = "Черновик восстановлен";
        // With an Opened value, saving merges over the other computer's changes; without one, the
        // draft cannot be saved at all.
        if (changed)
            Error = _opened != null
                ? "Пока наряд был в черновике, его изменили на другом компьютере. При сохранении ваши правки лягут поверх; если одно и то же поменяли и там — программа спросит, что оставить."
                : "Пока наряд был в черновике, его изменили на другом компьютере. Сохранить этот черновик не получится: закройте наряд и внесите правки заново.";
    }

    /// <summary>
    /// A dirty new order with no rows and every listed text field blank is not treated as unsaved,
    /// so it produces no draft. Date, client, car and discounts are not checked.
    /// </summary>
    public bool HasUnsaved =>
        IsDirty && !(_id == 0 && Works.Count == 0 && Parts.Count == 0 && string.IsNullOrWhiteSpace(Complaint)
                     && string.IsNullOrWhiteSpace(MileageText) && DueDate == null
                     && string.IsNullOrWhiteSpace(Completeness) && string.IsNullOrWhiteSpace(Damages)
                     && string.IsNullOrWhiteSpace(ClientParts) && string.IsNullOrWhiteSpace(Recommendations)
                     && string.IsNullOrWhiteSpace(Comment));

    // ---------- запись машины ----------
    /// <summary>Замечание о записи машины в шапке наряда, с подсказкой по датам.</summary>
    public override object? HeadNotice => BookingNote == null ? null : new OrderHeadNotice(BookingNote, BookingTip);

    [ObservableProperty]
    public partial string? BookingNote { get; set; }

    [ObservableProperty]
    public partial string? BookingTip { get; set; }

    public async Task RefreshBookingAsync()
    {
        // Every call increments the counter, so an older call that finishes later sees a mismatch
        // and discards its result.
        var asked = ++_bookingAsked;
        var today = _s.Clock.Now.Date;
        var upcoming = new List<Appointment>();
        if (SelectedCar is { Id: > 0 } car)
        {
            // Appointments are looked up from the order date if it is in the future, otherwise
            // from today.
            var day = Date?.Date ?? today;
            upcoming = await _s.Appointments.ForCarFromAsync(car.Id, day > today ? day : today);
        }
        if (asked != _bookingAsked) return;   // пока шёл запрос, выбрали другую машину

        BookingNote = UiRules.BookingNotice(upcoming.ConvertAll(a => a.Start), today);
        // The tooltip has one line per upcoming appointment: day, time range and post name.
        BookingTip = upcoming.Count == 0 ? null
            : string.Join(Environment.NewLine, upcoming.Select(a =>
                $"{UiRules.BookingDay(a.Start, today)}, {a.Start:HH:mm}–{a.End:HH:mm}, {a.Post?.Name}"));
    }

    /// <summary>
    /// When the quick add is cancelled or no client is set, the previously selected car is
    /// restored.
    /// </summary>
    private async void AddCar(Car? previous)
    {
        var car = Client == null ? null : await QuickAdd.AddCarAsync(_s, Client);
        if (car != null && Client != null)
            Cars = QuickAdd.WithNewCar(await _s.Clients.GetCarsAsync(Client.Id));
        // The new car is picked out of the freshly loaded Cars list, so the selection is an
        // instance from that list.
        SelectedCar = car == null ? previous : Cars?.FirstOrDefault(c => c.Id == car.Id);
    }

    private async Task SetClientAsync(Client client, int? carId)
    {
        Client = client;
        var cars = await _s.Clients.GetCarsAsync(client.Id);
        Cars = QuickAdd.WithNewCar(cars);
        // Without a carId the first car is chosen; an id that is not in the list leaves no car
        // selected.
        SelectedCar = carId == null
            ? cars.FirstOrDefault()
            : cars.FirstOrDefault(c => c.Id == carId);
        await LoadContractAsync(client.Id);        // договор в шапке — по новому клиенту
    }

    /// <summary>Строка договора клиента в шапке наряда.</summary>
    [ObservableProperty]
    public partial string? ContractLine { get; set; }
}
