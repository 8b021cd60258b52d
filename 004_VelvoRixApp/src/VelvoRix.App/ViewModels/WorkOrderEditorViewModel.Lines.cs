/*
 * Edits the lines of a work order and the actions around them. Works can come from speech,
 * packages, catalog search or a typed name; parts can come from the product picker, receipts, tire
 * selection or a scanner. It also assigns executors, removes lines, and cancels or refunds
 * payments. New rows go through AddWorkRow or AddPartRow and usually become the selected row, so
 * focus follows the latest addition. Payment lambdas throw ServiceException for a bad selection
 * and OperationCanceledException when the user backs out, then reload the order from _id on
 * success. The change hooks at the end mark the document dirty and raise the dependent properties.
 */
using System.Windows.Controls;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Ai;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Printing;
using VelvoRix.Services.Stock;
using VelvoRix.Services.Suppliers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace VelvoRix.App.ViewModels;

/// <summary>Наряд-заказ: заголовок, работы (с исполнителями), детали, оплаты и итог в одном экране.</summary>
public partial class WorkOrderEditorViewModel : DocumentViewModel
{
    [ObservableProperty] public partial string? WorkSearch { get; set; }
    [ObservableProperty] public partial List<WorkPick>? WorkSuggestions { get; set; }
    [ObservableProperty] public partial string? PartSearch { get; set; }
    [ObservableProperty] public partial List<ProductStockItem>? PartSuggestions { get; set; }

    [RelayCommand]
    private void SayOrder()
    {
        // Voice input needs an editable order and a chosen client, because the dialog is bound to
        // client.Id.
        if (!IsEditable || Client is not { } client) return;

        var dialog = new VoiceOrderEditorViewModel(_s.VoiceOrders, client.Id);
        if (!EditDialog.Open(dialog) || dialog.Result is not { } order) return;

        // Spoken mileage and complaint only fill empty fields, so hand-typed values are never
        // overwritten; the complaint is taken only when the model parsed the speech.
        if (string.IsNullOrWhiteSpace(MileageText) && order.Mileage is int mileage)
            MileageText = mileage.ToString();
        if (string.IsNullOrWhiteSpace(Complaint) && order.ByModel)
            Complaint = order.Complaint;
        // The car changes only when the spoken car matched one of this client's cars.
        if (order.CarId is int carId && Cars.FirstOrDefault(c => c.Id == carId) is { } car)
            SelectedCar = car;

        foreach (var work in order.Works)
        {
            // Works with no catalog match become free-text rows. Catalog works already on the
            // order are skipped, so repeating a phrase does not duplicate lines.
            if (work.Work == null)
                AddOwnWork(work.Name);
            else if (Works.All(w => w.WorkId != work.Work.Id))
                PickWork(work.Work);
        }

        // An unmatched car description returns early, so the no-model notice below is not shown in
        // the same pass.
        if (order.CarId == null && !string.IsNullOrEmpty(order.CarText))
        {
            Dialogs.Info("Со слов: «" + order.CarText + "». Такой машины у клиента нет: выберите её в списке или добавьте новую.");
            return;
        }
        if (!order.ByModel)
            Dialogs.Info("Языковая модель на этом компьютере не запущена: разобрать работы нечем. Сказанное можно вписать вручную.");
    }

    /// <summary>
    /// Builds a free-text work with no catalog id and zero prices. In hourly pricing it starts with
    /// zero norm hours and the current hour rate; otherwise both are null.
    /// </summary>
    private void AddOwnWork(string name)
    {
        var row = _pricing.ByHours
            ? new WorkRow(0, null, name, 0, 0, 1000, DefaultExecutors(), "", 0, _pricing.HourRate)
            : new WorkRow(0, null, name, 0, 0, 1000, DefaultExecutors(), "", null, null);
        AddWorkRow(row);
        SelectedWork = row;
    }

    [RelayCommand]
    private async Task AddPackage()
    {
        var picker = new PackagePickerViewModel(await _s.Packages.ListAsync());
        if (!EditDialog.Open(picker) || picker.Picked is not { } package) return;

        // The service expands the package into works and parts. Each work takes executors from its
        // catalog entry, and each part's product is loaded one at a time.
        var (works, parts) = await _s.Orders.ExpandPackageAsync(package.Id);
        foreach (var w in works)
            AddWorkRow(new WorkRow(0, w.WorkId, w.Name, w.CatalogPrice, w.Price, w.Quantity, ExecutorsFor(w.WorkId), "", w.NormHours, w.HourRate));
        foreach (var p in parts)
        {
            var product = await _s.Products.GetAsync(p.ProductId);
            AddPartRow(new PartRow(0, product, p.Quantity, p.Price, false, 0, false, null));
        }
    }

    [RelayCommand]
    private void EditExecutors()
    {
        // The warning is shown even on a read-only order; read-only orders then return silently.
        if (SelectedWork is not { } work)
        {
            Dialogs.Warning("Выберите работу в списке.");
            return;
        }
        if (!IsEditable) return;

        // Lists the other works still without executors before the dialog opens, so the editor can
        // offer to copy the result to them.
        var others = Works.Where(w => !ReferenceEquals(w, work) && w.Executors.Count == 0).ToList();
        // Employees with Id 0 are left out of the choices. A null sum or null hours is passed as
        // 0.
        var editor = new ExecutorsEditorViewModel(work.Name, Employees.Where(e => e.Id != 0).ToList(), work.Executors,
            work.Sum.GetValueOrDefault(), work.TotalHours.GetValueOrDefault())
        {
            AllowSpecialPay = !IsLimited,
            OthersWithout = others.Count,
        };
        if (!EditDialog.Open(editor)) return;

        work.Executors = editor.Result;
        work.ExecutorsText = DescribeExecutors(work.Executors);
        if (editor.ApplyToOthers && editor.Result.Count > 0)
        {
            foreach (var other in others)
            {
                // Copies to the other works have Special cleared, so a special pay set for this
                // work is not repeated. Copying happens only when the result is non-empty.
                other.Executors = editor.Result.Select(e => e with { Special = null }).ToList();
                other.ExecutorsText = DescribeExecutors(other.Executors);
            }
        }
        MarkDirty();
    }

    [RelayCommand]
    private async Task AddPart()
    {
        var item = await ProductPickerViewModel.PickAsync(_s.Products, _s.Units, _s.Groups, false, !IsLimited);
        if (item == null) return;

        var row = new PartRow(0, item.Product, 1000, item.SalePrice, false, 0, false, null);
        AddPartRow(row);
        SelectedPart = row;
    }

    [RelayCommand]
    private async Task AddFromReceipt()
    {
        // Receipt import is blocked for limited users as well as for read-only orders.
        if (!IsEditable || IsLimited) return;

        // Passes the ids of products already on the order, plus a factory that opens a new receipt
        // editor from inside the dialog.
        var dialog = new ReceiptPartsViewModel(_s.Receipts, _s.Products, Parts.Select(p => p.Product.Id).ToHashSet(),
            () => ReceiptEditorViewModel.CreateAsync(_s.Receipts, _s.Suppliers, _s.Products, _s.Units, _s.Groups, _s.Payments, _s.SupplierApi, null));
        await dialog.LoadAsync();
        if (!EditDialog.Open(dialog)) return;

        foreach (var (product, quantity, price) in dialog.Chosen)
            AddPartRow(new PartRow(0, product, quantity, price, false, 0, false, null));
        SelectedPart = Parts.LastOrDefault();
    }

    [RelayCommand]
    private async Task AddTires()
    {
        if (!IsEditable || !CanPickTires) return;

        // The tire size is looked up only for a saved car (Id > 0); otherwise it stays null.
        string? size = SelectedCar is { Id: > 0 } car
            ? await _s.TireSuppliers.CarSizeAsync(car.Id)
            : null;
        var dialog = await TireSelectionViewModel.CreateAsync(_s.TireSuppliers, _s.Clock, size, "Добавить в наряд");
        // CreateAsync may return null, and then nothing is added.
        if (dialog == null || !EditDialog.Open(dialog)) return;

        AddChosenParts(dialog.Chosen);
    }

    /// <summary>
    /// Each tuple is product, quantity and a possibly null price. The last added part ends up
    /// selected, or null if there are no parts.
    /// </summary>
    public void AddChosenParts(IEnumerable<(Product, long, long?)> chosen)
    {
        foreach (var (product, quantity, price) in chosen)
            AddPartRow(new PartRow(0, product, quantity, price, false, 0, false, null));
        SelectedPart = Parts.LastOrDefault();
    }

    [RelayCommand]
    private void RemoveLine(object? line)
    {
        // Accepts either row kind as the command parameter; any other object is ignored.
        if (!CanRemoveLines) return;

        if (line is WorkRow work)
        {
            Works.Remove(work);
            return;
        }
        if (line is PartRow part)
            Parts.Remove(part);
    }

    [RelayCommand]
    private Task CancelPayment() => RunMoneyAsync(async () =>
    {
        var payment = SelectedPayment;
        if (payment == null || payment.IsCanceled)
            throw new ServiceException("Выберите действующую оплату в списке.");

        // A non-null reason means the payment cannot simply be deleted. An order payment is
        // offered a refund instead; other kinds only show the reason. Either refusal throws
        // OperationCanceledException.
        var reason = await _s.Payments.WhyNotDeleteAsync(payment.Id);
        if (reason != null)
        {
            if (payment.Kind != PaymentKind.Order || !Dialogs.Confirm(reason + "\n\nВернуть деньги клиенту сейчас?", false))
            {
                if (payment.Kind != PaymentKind.Order)
                    Dialogs.Warning(reason);
                throw new OperationCanceledException();
            }
            return await RefundCoreAsync(payment);
        }

        // The deletion itself runs in the dialog's submit callback with the typed reason, so
        // closing the dialog without success aborts.
        if (!EditDialog.Open(new NameEditorViewModel(
                $"Удаление оплаты {Money.FormatRub(payment.Amount)} от {payment.Date:dd.MM.yyyy HH:mm}",
                "Причина удаления * (попадёт в журнал денег и отчёты)", null,
                editor => _s.Payments.CancelAsync(payment.Id, editor.Name))
            { SubmitText = "Удалить оплату" }))
            throw new OperationCanceledException();

        // KktUi.AfterAsync gets the cancelled payment's id. Its string result is returned after
        // the order reloads.
        var check = await KktUi.AfterAsync(payment.Id);
        await LoadAsync(_id);
        return check;
    }, "Оплата удалена.");

    [RelayCommand]
    private Task RefundPayment() => RunMoneyAsync(async () =>
    {
        var payment = SelectedPayment;
        // Refunds are allowed only for live payments of kind Order.
        if (payment == null || payment.IsCanceled || payment.Kind != PaymentKind.Order)
            throw new ServiceException("Выберите оплату наряда в списке.");
        return await RefundCoreAsync(payment);
    }, "Деньги возвращены клиенту.");

    /// <summary>
    /// The submit callback stores the created refund in a captured variable. If the dialog fails or
    /// no refund was stored, the operation aborts.
    /// </summary>
    private async Task<string?> RefundCoreAsync(Payment payment)
    {
        Payment? refund = null;
        if (!EditDialog.Open(new NameEditorViewModel(
                $"Возврат клиенту {Money.FormatRub(payment.Amount)} (оплата от {payment.Date:dd.MM.yyyy HH:mm}, {payment.CashCaption})",
                "Причина возврата * (попадёт в журнал денег и отчёты)", null,
                async editor => { refund = await _s.Payments.RefundAsync(payment.Id, editor.Name); })
            { SubmitText = "Вернуть деньги" })
            || refund == null)
            throw new OperationCanceledException();

        // The follow-up step uses the refund's id, not the original payment's.
        var check = await KktUi.AfterAsync(refund.Id);
        await LoadAsync(_id);
        return check;
    }

    private List<ExecutorData> DefaultExecutors()
    {
        // Returns a single entry for the default executor when one with a positive id is set;
        // otherwise the list is empty.
        if (DefaultExecutor is not { Id: > 0 } executor) return [];
        return [new ExecutorData(executor.Id, 100m, null)];
    }

    private List<ExecutorData> ExecutorsFor(int? workId)
    {
        // A null or unknown work id finds no catalog entry. Catalog defaults are limited to
        // employees in _employeeNames, and an empty result falls back to DefaultExecutors.
        var work = _catalog.FirstOrDefault(w => w.Id == workId);
        var list = work != null ? WorkCatalogService.DefaultExecutorsOf(work, _employeeNames.ContainsKey) : [];
        return list.Count > 0 ? list : DefaultExecutors();
    }

    private async Task<string?> WorkNameAsync(string query)
    {
        try
        {
            // A ServiceException from the smart service becomes null, so the caller goes on
            // without a suggested name.
            return await _s.Smart.WorkNameAsync(query, CancellationToken.None);
        }
        catch (ServiceException)
        {
            return null;
        }
    }

    private async Task<bool> IsOneOfAsync(string offer, List<Work> found)
    {
        try
        {
            // A ServiceException here becomes false, the same as a negative answer.
            return await _s.Smart.IsOneOfAsync(offer, found.Select(w => w.Name).ToList(), CancellationToken.None);
        }
        catch (ServiceException)
        {
            return false;
        }
    }

    [RelayCommand]
    private async Task PickSuggestion(WorkPick pick)
    {
        if (!IsEditable) return;

        // _picking stays raised until after Task.Yield resumes. PieceDoneAsync runs only once the
        // counter is back down.
        _picking++;
        try
        {
            if (pick.Work is not { } work)
            {
                AddOwnWork(pick.NewName ?? "Работа");
                WorkSearch = null;
            }
            else
            {
                // The query is captured before PickWork clears WorkSearch. RememberAsync is not
                // awaited, and its continuation swallows any fault.
                var query = WorkSearch;
                if (_s.Smart.IsReady)
                    _ = _s.Smart.RememberAsync("work", query, work.Id).ContinueWith(_ => { }, TaskScheduler.Default);
                PickWork(work);
            }
            await Task.Yield();
        }
        finally
        {
            _picking--;
        }
        await PieceDoneAsync(true);
    }

    [RelayCommand]
    private void PickWork(Work work)
    {
        if (!IsEditable) return;

        // Every catalog pick adds a new row, even if the work is already on the order.
        var row = NewRow(work);
        AddWorkRow(row);
        SelectedWork = row;
        WorkSearch = null;
    }

    [RelayCommand]
    private void PickPart(ProductStockItem item)
    {
        if (!IsEditable) return;

        var row = new PartRow(0, item.Product, 1000, item.SalePrice, false, 0, false, null);
        AddPartRow(row);
        SelectedPart = row;
        PartSearch = null;
    }

    /// <summary>Макетирование детали: где на снимке видна эта деталь.</summary>
    public OrderMarkingViewModel Marking { get; private set; }
    public bool ShowMarking => Marking != null;

    /// <summary>Номер этого наряда (0 — ещё не записан).</summary>
    internal int OrderId => _id;

    /// <summary>Сканированная деталь — прямо в наряд: позиция с ценой розницы, фокус на новой строке.</summary>
    internal PartRow AddScannedPart(ProductStockItem item, string code)
    {
        // The scanned code is stored on the new row as a one-element list.
        var row = new PartRow(0, item.Product, 1000, item.SalePrice, false, 0, false, [code]);
        AddPartRow(row);
        SelectedPart = row;
        return row;
    }

    partial void OnDateChanged(DateTime? value)
    {
        MarkDirty();
        OnPropertyChanged(nameof(HeadingNote));
        OnPropertyChanged(nameof(HeadingDetails));
    }

    partial void OnClientChanged(Client? value)
    {
        UpdateActions();
        OnPropertyChanged(nameof(MenuTitle));
    }

    partial void OnSelectedCarChanged(Car? oldValue, Car? newValue)
    {
        // Choosing the QuickAdd.NewCar entry starts adding a car and passes the previous
        // selection. Car history and booking refresh either way, and the booking refresh is not
        // awaited.
        if (ReferenceEquals(newValue, QuickAdd.NewCar))
            AddCar(oldValue);
        else
            MarkDirty();
        CarHistory.Refresh();
        RefreshBookingAsync();
    }

    partial void OnMileageTextChanged(string? value)
    {
        MarkDirty();
        CarHistory.Refresh();
    }

    partial void OnComplaintChanged(string? value) => MarkDirty();

    partial void OnRecommendationsChanged(string? value) => MarkDirty();

    partial void OnCommentChanged(string? value) => MarkDirty();

    partial void OnDueDateChanged(DateTime? value) => MarkDirty();

    partial void OnCompletenessChanged(string? value) => MarkDirty();

    partial void OnDamagesChanged(string? value) => MarkDirty();

    partial void OnClientPartsChanged(string? value) => MarkDirty();

    /// <summary>
    /// Discount value and mode changes all recompute totals as well as marking the order dirty.
    /// </summary>
    partial void OnWorksDiscountTextChanged(string? value)
    {
        MarkDirty();
        OnTotalsChanged();
    }

    partial void OnPartsDiscountTextChanged(string? value)
    {
        MarkDirty();
        OnTotalsChanged();
    }

    partial void OnWorksDiscountInRublesChanged(bool value)
    {
        MarkDirty();
        OnTotalsChanged();
    }

    partial void OnPartsDiscountInRublesChanged(bool value)
    {
        MarkDirty();
        OnTotalsChanged();
    }

    /// <summary>
    /// Payment changes refresh the payment header, count and totals but do not mark the order
    /// dirty.
    /// </summary>
    partial void OnPaymentsChanged(List<Payment>? value)
    {
        OnPropertyChanged(nameof(PaymentsHeader));
        OnPropertyChanged(nameof(PaymentsCount));
        OnTotalsChanged();
    }

    partial void OnIsDirtyChanged(bool value)
    {
        UpdateActions();
        OnPropertyChanged(nameof(HasUnsaved));
        // The draft is dropped once the order is no longer dirty, except while _restoring is set.
        if (!value && !_restoring)
            DropDraft();
    }

    partial void OnBookingNoteChanged(string? value) => OnPropertyChanged(nameof(HeadNotice));

    partial void OnBookingTipChanged(string? value) => OnPropertyChanged(nameof(HeadNotice));
}
