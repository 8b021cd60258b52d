/*
 * Runs the editor for one goods receipt: it loads the header and lines from the receipt service,
 * restores a local draft kept per employee and receipt, and saves, posts or unposts the document.
 * Any edit to the header, a line or the line list goes through MarkDirty, which marks the receipt
 * as dirty and queues a delayed write of a local draft to disk. The _loading flag mutes that path
 * while data is filled in from the database or from a draft. CreateAsync must load the receipt
 * before offering a draft, because the draft key and the posted check depend on the loaded id and
 * state. Saving to the database clears the dirty flag and deletes the local drafts.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Stock;
using VelvoRix.Services.Suppliers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace VelvoRix.App.ViewModels;

/// <summary>Документ прихода товара — шапка, строки и три действия: черновик, проведение, распроведение.</summary>
public partial class ReceiptEditorViewModel : DocumentViewModel
{
    private readonly ReceiptService _receipts;
    private readonly ProductService _products;
    private readonly NamedReferenceService<Unit> _units;
    private readonly NamedReferenceService<ProductGroup> _groups;
    private readonly SupplierService _suppliers;
    private readonly PaymentService _payments;
    private readonly SupplierApiService _supplierApi;

    // Каждое изменение падает на диск через анти-залипание — чтобы перезапуск программы или её вылет не съели набор.
    private readonly StockDraftStore _drafts = App.Services.GetRequiredService<StockDraftStore>();
    /// <summary>
    /// When the session has no employee id, every local-draft operation (load, save, delete)
    /// quietly does nothing.
    /// </summary>
    private readonly int? _employee = App.Services.GetRequiredService<UserSession>().EmployeeId;
    /// <summary>
    /// Delays the disk write of the draft by 1.5 seconds after an edit. CanClose and SaveDraftAsync
    /// cancel a write that is still pending.
    /// </summary>
    private readonly Debouncer _draftSave = new(TimeSpan.FromSeconds(1.5));

    /// <summary>
    /// Zero means a new receipt that is not yet in the database. SaveDraftAsync or LoadAsync
    /// replaces it with the stored id.
    /// </summary>
    private int _id;
    /// <summary>
    /// _loading mutes MarkDirty during bulk fills. _closed stops late draft writes after the tab
    /// closes. _dirty means there are edits not yet saved to the database.
    /// </summary>
    private bool _loading, _closed, _dirty;

    private ReceiptEditorViewModel(
        ReceiptService receipts, ProductService products, NamedReferenceService<Unit> units, NamedReferenceService<ProductGroup> groups,
        SupplierService suppliers, PaymentService payments, SupplierApiService supplierApi,
        List<Supplier> supplierList, List<Unit> unitList)
    {
        _receipts = receipts;
        _products = products;
        _units = units;
        _groups = groups;
        _suppliers = suppliers;
        _payments = payments;
        _supplierApi = supplierApi;
        Suppliers = QuickAdd.WithNewSupplier(supplierList);
        Units = unitList;
        // Adding, removing or clearing lines refreshes the total and counts as an edit. During
        // ReadAsync and draft restore, _loading stops this from counting.
        Lines.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(TotalText)); MarkDirty(); };
        // IsPosted is still false at this point, so the editor starts with the save-draft and post
        // actions.
        UpdateActions();
    }

    public static async Task<ReceiptEditorViewModel> CreateAsync(
        ReceiptService receipts, SupplierService suppliers, ProductService products,
        NamedReferenceService<Unit> units, NamedReferenceService<ProductGroup> groups,
        PaymentService payments, SupplierApiService supplierApi, int? id)
    {
        var editor = new ReceiptEditorViewModel(receipts, products, units, groups, suppliers, payments, supplierApi,
            await suppliers.ListAsync(), await units.ListAsync());
        // The load runs before OfferDraftAsync so that _id and IsPosted already match the stored
        // receipt when the draft is looked up.
        if (id is { } open)
            await editor.LoadAsync(open);
        await editor.OfferDraftAsync();
        return editor;
    }

    /// <summary>Берётся только черновик этого сотрудника и именно этого прихода:
    /// тихо объединять чужие правки или чужой черновик нового прихода нельзя.</summary>
    private async Task OfferDraftAsync()
    {
        if (_employee is not { } employee
            || _drafts.Load<ReceiptDraft>(employee, StockDraftStore.ReceiptKey(_id)) is not { } draft)
            return;
        // A posted receipt cannot be edited, so any draft left for it is deleted instead of being
        // restored.
        if (IsPosted)
        {
            DropDraft(_id);
            return;
        }
        // A draft for a new receipt needs confirmation before it is restored. A draft for an
        // existing unposted receipt is restored without asking.
        if (_id == 0 && !Dialogs.Confirm(
                $"Есть несохранённый новый приход от {draft.SavedAt:dd.MM HH:mm} (строк: {draft.Lines.Count}). Продолжить его?",
                false))
        {
            DropDraft(0);
            return;
        }

        _loading = true;
        try
        {
            Date = draft.Date;
            // If the draft's supplier no longer exists, the supplier selected now stays in place.
            SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == draft.SupplierId) ?? SelectedSupplier;
            SupplierDocNumber = draft.SupplierDocNumber;
            Comment = draft.Comment;

            Lines.Clear();
            foreach (var line in draft.Lines)
            {
                Product product;
                try
                {
                    product = await _products.GetAsync(line.ProductId);
                }
                catch (ServiceException)
                {
                    continue; // товар успели удалить — строку просто не берём
                }

                // The row is built with zero values and then given the raw quantity and price text
                // from the draft, so input that was never parsed comes back exactly as it was
                // typed.
                var row = new ReceiptLineRow(product, 0, 0, Units) { QuantityText = line.Quantity, PriceText = line.Price };
                if (line.UnitId is { } unitId && Units.FirstOrDefault(u => u.Id == unitId) is { } unit)
                    row.SelectedUnit = unit;
                AddRow(row);
            }
        }
        finally { _loading = false; }

        // Set after the restore so that closing the tab still asks for confirmation and the next
        // edit writes a new draft.
        _dirty = true;
        Status = "Черновик восстановлен: несохранённые правки на месте — сохраните или проведите.";
    }

    private void MarkDirty()
    {
        // Edits made while loading, or to a posted receipt, create no draft.
        if (_loading || IsPosted)
            return;
        _dirty = true;
        _draftSave.Run(() => { SaveLocalDraft(); return Task.CompletedTask; });
    }

    /// <summary>Проведённый приход черновиком не считается и налипшего от него не оставляет.</summary>
    private void SaveLocalDraft()
    {
        // The checks run again when the delayed write fires, because the tab may have closed, been
        // saved or been posted in the meantime.
        if (_closed || !_dirty || IsPosted || _employee is not { } employee)
            return;

        _drafts.TrySave(employee, StockDraftStore.ReceiptKey(_id), new ReceiptDraft
        {
            ReceiptId = _id,
            SavedAt = DateTime.Now,
            Date = Date,
            SupplierId = SelectedSupplier is { Id: > 0 } supplier ? supplier.Id : null,
            SupplierDocNumber = SupplierDocNumber,
            Comment = Comment,
            Lines = Lines
                .Select(l => new ReceiptLineDraft(l.Product.Id, l.QuantityText, l.PriceText, l.ChangesUnit ? l.SelectedUnit?.Id : null))
                .ToList()
        });
    }

    private void DropDraft(int id)
    {
        if (_employee is { } employee)
            _drafts.Delete(employee, StockDraftStore.ReceiptKey(id));
    }

    /// <summary>Закрыть приход, в котором набрано, но ничего не сохранено, можно только после подтверждения.</summary>
    public override bool CanClose()
    {
        // Asks only for unsaved edits on an unposted receipt. If the user declines, the tab stays
        // open and the draft stays on disk.
        if (_dirty && !IsPosted
            && !Dialogs.Confirm("В приходе есть несохранённые изменения. Закрыть без сохранения? Черновик будет удалён.", false))
            return false;

        _closed = true;
        _draftSave.Cancel(); // иначе анти-залипание успело бы перезаписать свежеудалённый черновик
        // Closing an unposted receipt deletes its local draft, whether or not it was dirty.
        if (!IsPosted)
            DropDraft(_id);
        return true;
    }

    public int Id => _id;
    public override string Title => _id == 0 ? "Новый приход" : $"Приход № {_id} от {Date:dd.MM.yyyy}" + (IsPosted ? " — проведён" : " — черновик");
    [ObservableProperty] private List<Supplier> m_suppliers;
    public IReadOnlyList<Unit> Units { get; }
    public ObservableCollection<ReceiptLineRow> Lines { get; } = new();
    [ObservableProperty] private DateTime? _date = DateTime.Today;
    [ObservableProperty] private string? _paymentText;

    /// <summary>В списке элементом «+ Добавить поставщика…» — с кнопкой «+» рядом, как у номенклатуры.</summary>
    [ObservableProperty] private Supplier? _selectedSupplier;
    [ObservableProperty] private string? _supplierDocNumber;

    /// <summary>
    /// Runs when the add-supplier entry is picked from the list. If adding is cancelled, the
    /// previous supplier comes back. Otherwise the list is reloaded and the new supplier is
    /// selected from the fresh list.
    /// </summary>
    private async void AddSupplier(Supplier? previous)
    {
        var added = await QuickAdd.AddSupplierAsync(_suppliers);
        if (added is not null)
            Suppliers = QuickAdd.WithNewSupplier(await _suppliers.ListAsync());
        SelectedSupplier = added is null ? previous : Suppliers.FirstOrDefault(s => s.Id == added.Id);
    }

    [ObservableProperty] private string? _comment;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditable)), NotifyPropertyChangedFor(nameof(Title))]
    private bool _isPosted;
    [ObservableProperty] private ReceiptLineRow? _selectedLine;

    public bool IsEditable => !IsPosted;

    /// <summary>Заказ поставщика загружается только в новый приход.</summary>
    public bool CanLoadFromSupplier => _id == 0;
    /// <summary>
    /// Lines with no computed sum are ignored in the total.
    /// </summary>
    public string TotalText => "Итого: " + Money.FormatRub(Lines.Sum(l => l.Sum) ?? 0);

    private async Task LoadAsync(int id)
    {
        // Пока шапка и строки заполняются из базы, изменения правками не считаются и черновик на диск не пишут.
        _loading = true;
        try { await ReadAsync(id); } finally { _loading = false; }
        // Reset after loading, because filling the properties marks nothing while _loading is set,
        // but a stale flag from earlier edits must not remain.
        _dirty = false;
    }

    private async Task ReadAsync(int id)
    {
        var receipt = await _receipts.GetAsync(id);
        _id = receipt.Id;
        Date = receipt.Date;
        SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == receipt.SupplierId);
        SupplierDocNumber = receipt.SupplierDocNumber;
        Comment = receipt.Comment;
        IsPosted = receipt.IsPosted;
        // The payment line is filled only for posted receipts with a payment method. See
        // DescribePayment.
        PaymentText = DescribePayment(receipt, await _receipts.PaidAsync(id));

        Lines.Clear();
        foreach (var line in receipt.Lines)
            AddRow(new ReceiptLineRow(line.Product, line.Quantity, line.Price, Units));

        UpdateActions();
        OnPropertyChanged(nameof(Title));
        // Loading sets _id, which hides loading from a supplier order, so the bound state is
        // refreshed.
        OnPropertyChanged(nameof(CanLoadFromSupplier));
    }

    private void AddRow(ReceiptLineRow row)
    {
        // Each row's value changes update the total and count as edits, just as changes to the
        // line list do.
        row.Changed += () => { OnPropertyChanged(nameof(TotalText)); MarkDirty(); };
        row.UnitChanged += () => AskAboutStock(row);
        Lines.Add(row);
    }

    /// <summary>Смена единицы меняет остаток на дробь — лучше спросить, чем молча «съесть» товар.</summary>
    private async void AskAboutStock(ReceiptLineRow row)
    {
        if (!row.ChangesUnit || row.SelectedUnit is not { } unit)
            return;
        // Asks the product service for the current stock of this one product. A missing entry
        // counts as zero stock.
        var stock = (await _products.StockOfAsync([row.Product.Id])).FirstOrDefault()?.Stock ?? 0;
        // The ReferenceEquals check skips the question if the user picked another unit while the
        // stock was being fetched. Declining puts the row back on the product's own unit.
        if (stock > 0 && ReferenceEquals(row.SelectedUnit, unit)
            && !Dialogs.Confirm(
                $"«{row.Product.Name}»: на складе {Qty.Format(stock)} {row.OwnUnit?.Name}. Единица сменится у всего товара, " +
                $"и остаток станет {Qty.Format(stock)} {unit.Name}: сам он не пересчитается.\n\nСменить единицу?", false))
            row.SelectedUnit = row.OwnUnit;
    }

    /// <summary>
    /// Rebuilt whenever IsPosted changes: a posted receipt offers only unposting, and a draft
    /// offers saving and posting.
    /// </summary>
    private void UpdateActions() => Actions = IsPosted
        ? [new DocumentAction("Распровести", new AsyncRelayCommand(UnpostAsync))]
        : [
            new DocumentAction("Сохранить черновик", new AsyncRelayCommand(() => RunAsync(SaveDraftAsync, "Черновик сохранён."))),
            new DocumentAction("Провести", new AsyncRelayCommand(PostAsync), IsAccent: true)
        ];

    [RelayCommand]
    private async Task AddLine()
    {
        if (IsPosted)
            return;
        if (await ProductPickerViewModel.PickAsync(_products, _units, _groups, false, true) is not { } item)
            return;
        // The new line's price comes from the last invoice price, then the last purchase price,
        // then zero.
        var row = new ReceiptLineRow(item.Product, 1000, item.LastInvoicePrice ?? item.LastPurchasePrice ?? 0, Units);
        AddRow(row);
        SelectedLine = row;
    }

    [RelayCommand]
    private void RemoveLine()
    {
        if (!IsPosted && SelectedLine is not null)
            Lines.Remove(SelectedLine);
    }

    /// <summary>Открывает заказы поставщика; после нажатия ОК заменяет вкладку первым из созданных приходов,
    /// только что записанным в базу, — кладовщик сразу видит, что легло в базу.</summary>
    [RelayCommand]
    private async Task LoadFromSupplier()
    {
        // Allowed only for a new receipt. The supplier selected now is passed to the order window
        // as a filter.
        if (!CanLoadFromSupplier || await SupplierOrdersViewModel.ByApiAsync(_supplierApi, _products, _units, _groups, SelectedSupplier?.Id) is not { } window)
            return;
        if (Lines.Count > 0 && !Dialogs.Confirm("Строки, набранные в этом приходе, заменятся позициями заказа поставщика. Продолжить?", false))
            return;
        // Nothing happens if the dialog is cancelled or no receipts were created.
        if (!EditDialog.Open(window) || window.Created is not { Count: >= 1 } created)
            return;

        var first = created[0];
        var others = created.Skip(1).ToList();

        Func<Task> proceed = async () =>
        {
            await LoadAsync(first.Id);
            // The tab switches to the stored receipt, so the local draft of the new, unsaved
            // receipt is deleted.
            DropDraft(0); // строки, набранные до этого, записанный заказ заменил
        };

        // Example: if three receipts were created, the status names the first as open here and
        // lists the other two ids as being in the receipts list.
        await RunAsync(proceed, others.Count == 0
            ? "Заказ загружен — сверьте количество с тем, что пришло, и нажмите «Провести»."
            : $"Создано приходов: {others.Count + 1}. Здесь — № {first.Id}, остальные ({string.Join(", ", others.Select(r => $"№ {r.Id}"))}) — в списке приходов. Сверьте количество с тем, что пришло, и нажмите «Провести».");
    }

    /// <summary>"Сохранить черновик" записывает набранное в базу, но приход остаётся черновиком.
    /// У новой записи запоминает id из базы, чтобы следующее сохранение её перезаписало, а не создавало заново.
    /// Отменяет отложенную запись черновика на диск и удаляет сам черновик.</summary>
    private async Task SaveDraftAsync()
    {
        // With no supplier, the call throws before anything is saved. A missing date is saved as
        // today.
        var receipt = await _receipts.SaveAsync(new ReceiptData(
            _id, (Date ?? DateTime.Today).Date, (SelectedSupplier ?? throw new ServiceException("Выберите поставщика.")).Id,
            SupplierDocNumber, Comment, Lines.Select(l => l.ToData()).ToList()));
        var opening = _id == 0;
        _id = receipt.Id;
        foreach (var line in Lines)
            line.UnitSaved();
        _dirty = false;
        _draftSave.Cancel();
        // A receipt saved for the first time may have a draft under key 0 and not under its new
        // id, so both keys are deleted.
        if (opening)
            DropDraft(0);
        DropDraft(_id);
        OnPropertyChanged(nameof(CanLoadFromSupplier));
    }

    /// <summary>Строка об оплате проведённого прихода; у непроведённого или без способа оплаты — null.</summary>
    private static string? DescribePayment(Receipt receipt, long? paid)
    {
        if (!receipt.IsPosted || receipt.PaymentMethod is not { } method)
            return null;
        // The total is rebuilt from the stored lines so it can be compared with the amount paid.
        // Example: if paid is 1,000 and the lines add up to 1,000, only the method and the amount
        // are shown. If paid differs from the total, the note about batch prices and markup is
        // added. If paid is null, only the method is shown.
        var total = receipt.Lines.Sum(l => Qty.Sum(l.Quantity, l.Price));
        return (method == SupplierPaymentMethod.Cash ? $"Оплачен наличными из кассы «{receipt.CashAccount?.Name}»" : "Оплачен безналом")
            + (paid is { } value ? $": {Money.FormatRub(value)}" : "")
            + (paid is { } paidValue && paidValue != total ? " — цены партий и наценка посчитаны от этой суммы" : "");
    }

    private async Task PostAsync()
    {
        // Checks that there are lines and a supplier with a positive id before the payment dialog
        // opens. The first failing check sets the error.
        Error = Lines.Count == 0
            ? "Добавьте хотя бы одну строку."
            : SelectedSupplier is not { Id: > 0 } ? "Выберите поставщика." : null;
        if (Error is not null)
            return;

        // Only cash-type accounts are offered for cash payment.
        var cash = (await _payments.CashAccountsAsync()).Where(c => c.Type == CashAccountType.Cash).ToList();
        var payment = new ReceiptPaymentViewModel(SelectedSupplier!.Name, Lines.Sum(l => l.Sum ?? 0), cash);
        if (!EditDialog.Open(payment) || payment.Result is not { } data)
            return;

        await RunAsync(async () =>
        {
            // Saving first makes sure the service posts what is on screen, and gives a new receipt
            // a real id before PostAsync uses _id.
            await SaveDraftAsync();
            await _receipts.PostAsync(_id, data);
            IsPosted = true;
            // The posted receipt is read back so the payment line reflects what the service
            // stored.
            var posted = await _receipts.GetAsync(_id);
            PaymentText = DescribePayment(posted, await _receipts.PaidAsync(_id));
            UpdateActions();
        }, data.Method == SupplierPaymentMethod.Cash ? "Приход проведён — товар на складе, сумма списана из кассы." : "Приход проведён — товар на складе.");
    }

    private Task UnpostAsync() => RunAsync(async () =>
    {
        await _receipts.UnpostAsync(_id);
        // Setting IsPosted back to false makes the receipt editable again, so later edits create
        // drafts through MarkDirty.
        IsPosted = false;
        PaymentText = null;
        UpdateActions();
    }, "Приход распроведён — снова черновик, товар снят со склада.");

    partial void OnDateChanged(DateTime? value) => MarkDirty();

    partial void OnSelectedSupplierChanged(Supplier? oldValue, Supplier? newValue)
    {
        // Choosing the add-supplier entry starts adding a supplier and does not count as an edit.
        // The previous value is passed on so it can be restored.
        if (ReferenceEquals(newValue, QuickAdd.NewSupplier))
        {
            AddSupplier(oldValue);
            return;
        }
        MarkDirty();
    }

    partial void OnSupplierDocNumberChanged(string? value) => MarkDirty();

    partial void OnCommentChanged(string? value) => MarkDirty();
}
