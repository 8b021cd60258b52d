/*
 * Drives part of the work-order editor: it loads the client's fleet-contract line, keeps work and
 * part rows wired to totals and purchase prices, and rebuilds the action buttons from the order's
 * current state. The fields _id, _photoCount, _isContract and IsDirty are shared by these methods,
 * and UpdateActions reads them all. Print, intake act, documents, booking and the ready message
 * all follow one pattern: save through RunAsync(SaveCoreAsync), then stop if Error is set or the
 * order is still dirty. Commands are cached by key, so rebuilding the button list reuses the same
 * command objects.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Ai;
using VelvoRix.Services.Fleet;
using VelvoRix.Services.Licensing;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Photos;
using VelvoRix.Services.Printing;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;

namespace VelvoRix.App.ViewModels;

public partial class WorkOrderEditorViewModel : DocumentViewModel
{
    private async Task LoadContractAsync(int clientId)
    {
        // _isContract turns true for any non-null result, but ContractLine needs info.Contract as
        // well; with no debt limit the line ends at the debt, and with one it reads "debt X of Y".
        var info = await _s.Fleet.ForOrderAsync(_id, clientId);
        _isContract = info is not null;
        var fleetSettings = await _s.Fleet.GetSettingsAsync();
        _monthlyDocs = fleetSettings.Docs == FleetDocsMode.Monthly;
        // A closed order ends the sentence with a period; an open one adds a note that it can be
        // posted without payment, as debt.
        ContractLine = info?.Contract is null ? null
            : $"Автопарк, договор № {info.Value.Contract.Number}: отсрочка {info.Value.Contract.PaymentDays} дн., " +
              $"долг {Money.FormatRub(info.Value.Debt)}{(info.Value.Contract.DebtLimit is { } lim ? " из " + Money.FormatRub(lim) : "")}" +
              (OrderStatus == WorkOrderStatus.Closed ? "." : ". Проводится и без оплаты — в долг.");
    }

    /// <summary>
    /// The order must already be saved; photos that exist stay reachable even when the "photos"
    /// license feature does not work.
    /// </summary>
    private bool CanPhotos => _id != 0 && (_photoCount > 0 || _s.License.Works("photos"));

    private async Task OpenPhotosAsync()
    {
        var vm = await OrderPhotosViewModel.CreateAsync(_s.Photos, _s.License, _id,
            OrderStatus == WorkOrderStatus.Closed);
        Views.EditDialog.Open(vm);
        // The count is re-read after the dialog closes, so the button caption and badge show
        // photos added or removed there.
        _photoCount = await _s.Photos.CountAsync(_id);
        UpdateActions();
    }

    public bool CanSay => _s.Speech.IsReady && MicRecorder.HasMicrophone;


    private async Task LoadAsync(int id)
    {
        try
        {
            await ReadAsync(id);
        }
        catch
        {
            // On a failed read the loading flag is cleared and the exception is rethrown to the
            // caller unchanged.
            _loading = false;
            throw;
        }
    }

    private void AddWorkRow(WorkRow row)
    {
        row.ExecutorsText = DescribeExecutors(row.Executors);
        // Each row gets its own handler, so any edit in any row marks the order dirty and
        // recomputes the totals.
        row.Changed += () => { MarkDirty(); OnTotalsChanged(); };
        Works.Add(row);
    }

    /// <summary>Запчасть — закупочная цена подтянется фоном, не задержав открытие наряда.</summary>
    private void AddPartRow(PartRow row)
    {
        row.Changed += () => { MarkDirty(); OnTotalsChanged(); };
        Parts.Add(row);
        // Every added part starts a new lookup over the whole Parts list, not just over the new
        // row.
        _purchases.Run(ShowPurchasesAsync);
    }

    /// <summary>Подставляет закупочную цену строкам запчастей.</summary>
    private async Task ShowPurchasesAsync()
    {
        // A snapshot is taken so the loop works on the rows present before the await, even if
        // Parts changes meanwhile.
        var rows = Parts.ToList();
        if (rows.Count == 0) return;
        // Product ids are de-duplicated, so two rows for the same product send one id.
        var (byId, byCatalog) = await _s.Orders.PurchasesAsync(_id,
            rows.Select(r => r.Product.Id).Distinct().ToList());
        foreach (var row in rows)
            row.ShowPurchase(byId.GetValueOrDefault(row.Id) ?? byCatalog.GetValueOrDefault(row.Product.Id));
    }

    /// <summary>Строка про исполнителей — по коду сотрудника, с его процентом и спецзаработком.</summary>
    private string DescribeExecutors(IReadOnlyList<ExecutorData> executors)
    {
        if (executors.Count == 0) return "—";
        return string.Join(", ", executors.Select(e =>
        {
            // An employee missing from the name map is shown as "?".
            var name = PersonNames.Short(_employeeNames.GetValueOrDefault(e.EmployeeId, "?"));
            // A 100 % share is left out; any other share is appended, e.g. 50 gives " " +
            // Percent.Format(50) + " %".
            var share = e.SharePercent == 100 ? "" : " " + Percent.Format(e.SharePercent) + " %";
            // A special percent takes precedence over a special amount; the ⚑ mark appears only
            // when one of them is set.
            var special = e.Special?.Percent is { } pct
                ? " ⚑ " + Percent.Format(pct) + " % за работу"
                : e.Special?.Amount is { } amount
                    ? " ⚑ " + Money.FormatRub(amount) + " за работу"
                    : "";
            return name + share + special;
        }));
    }

    /// <summary>
    /// The first delegate passed for a key is the one kept; later calls with the same key return
    /// the cached command and ignore run.
    /// </summary>
    private AsyncRelayCommand Command(string key, Func<Task> run) =>
        _commands.TryGetValue(key, out var command) ? command : _commands[key] = new AsyncRelayCommand(run);

    /// <summary>Состав кнопок зависит от состояния наряда — собирается заново на каждое изменение.</summary>
    private void UpdateActions()
    {
        // In limited mode only Save is offered, highlighted while dirty, and only when the order
        // is editable.
        if (IsLimited)
        {
            Actions = IsEditable
                ? new[] { new DocumentAction("Сохранить", Command("Save", () => RunAsync(SaveCoreAsync, "Сохранено.")), IsDirty) }
                : [];
            return;
        }

        var isCompany = Client?.Type == ClientType.Company;
        var print = Command(nameof(PrintAsync), PrintAsync);
        // Company clients get a plain Print button; other clients get a menu that adds the intake
        // act.
        var printGroup = isCompany
            ? new DocumentAction("Печать", print, IsAccent: true)
            : new DocumentAction("Печать", print, IsAccent: true, Menu:
            [
                new DocumentAction("Заказ-наряд", print),
                new DocumentAction("Приёмо-сдаточный акт", Command(nameof(IntakeActAsync), IntakeActAsync)),
            ]);
        // Closing documents are offered only for company clients and only when the organization is
        // not private.
        var documents = isCompany && !_s.Organizations.IsPrivate
            ? new[] { new DocumentAction("Документы", Command(nameof(DocumentsAsync), DocumentsAsync), IsAccent: true) }
            : [];
        var photos = CanPhotos
            ? new[] { new DocumentAction(_photoCount > 0 ? $"Фото при приёмке ({_photoCount})" : "Фото при приёмке",
                Command(nameof(OpenPhotosAsync), OpenPhotosAsync), IsAccent: true, Badge: _photoCount > 0 ? _photoCount.ToString() : null) }
            : [];

        // The office PC gets only print, documents and photos, whatever the order status.
        if (IsOfficePc)
        {
            Actions = [printGroup, .. documents, .. photos];
            return;
        }
        if (OrderStatus == WorkOrderStatus.Closed)
        {
            // On a closed order, payment is offered only for contract orders with an amount due
            // and money rights; Reopen is always there.
            var pay = _isContract && Due > 0 && CanManageMoney
                ? new[] { new DocumentAction("Принять оплату", Command(nameof(TakePaymentAsync), TakePaymentAsync)) }
                : [];
            Actions = [printGroup, .. documents, .. photos, .. pay, new DocumentAction("Переоткрыть", Command(nameof(ReopenAsync), ReopenAsync))];
            return;
        }

        // Highlight priority: unsaved edits, then contract, then amount due, then Paid status. For
        // example, a saved contract order with 500 due highlights "Провести", not payment.
        var highlighted = IsDirty ? "Сохранить"
            : _isContract ? "Провести"
            : Due > 0 ? "Принять оплату"
            : OrderStatus == WorkOrderStatus.Paid ? "Провести" : null;
        var ready = CanNotifyReady
            ? new[] { new DocumentAction("Сообщить: машина готова", Command(nameof(NotifyReadyAsync), NotifyReadyAsync)) }
            : [];
        var qr = CanQrOnPhone
            ? new[] { new DocumentAction("QR для МАКС на телефон", Command(nameof(QrOnPhoneAsync), QrOnPhoneAsync), IsAccent: true) }
            : [];
        Actions =
        [
            printGroup, .. documents, .. photos, .. qr, .. ready,
            new DocumentAction("Записать на ремонт", Command(nameof(BookAsync), BookAsync)),
            new DocumentAction("Сохранить", Command("Save", () => RunAsync(SaveCoreAsync, "Сохранено.")), highlighted == "Сохранить"),
            new DocumentAction("Принять оплату", Command(nameof(TakePaymentAsync), TakePaymentAsync), highlighted == "Принять оплату"),
            new DocumentAction("Провести", Command(nameof(CloseOrderAsync), CloseOrderAsync), highlighted == "Провести"),
        ];
    }

    public override bool CanClose()
    {
        // Once closing goes ahead, the draft is dropped and _givenUp is set, even when there was
        // nothing unsaved.
        if (HasUnsaved && !Dialogs.Confirm("В наряде есть несохранённые изменения. Закрыть наряд без сохранения? Черновик будет удалён."))
            return false;
        _givenUp = true;
        DropDraft();
        return true;
    }

    /// <summary>
    /// Ready notification and the QR button are mutually exclusive: one needs the client's
    /// MaxUserId, the other needs it to be absent.
    /// </summary>
    private bool CanNotifyReady =>
        _id != 0 && Client?.MaxUserId is not null && Application.Current is App &&
        App.Services.GetRequiredService<LicenseGate>().Works("messages");

    private bool CanQrOnPhone =>
        Client is not null && Client.MaxUserId is null && Application.Current is App && MaxQrOnPhone.HasPhone &&
        App.Services.GetRequiredService<LicenseGate>().Works("messages");

    private async Task QrOnPhoneAsync()
    {
        Error = null;
        Status = null;
        var (ok, message) = await MaxQrOnPhone.ShowAsync(Client);
        if (ok) Status = message; else Error = message;
    }

    private async Task NotifyReadyAsync()
    {
        if (IsDirty)
        {
            // The message quotes the saved sum, so unsaved edits must be saved first or the send
            // is cancelled.
            if (!Dialogs.Confirm("В сообщении — сумма сохранённого наряда. Сохранить изменения и отправить?")) return;
            await RunAsync(SaveCoreAsync, "Сохранено.");
            if (Error is not null || IsDirty) return;
        }
        await RunAsync(() => App.Services.GetRequiredService<VelvoRix.Services.Messages.ClientMessageService>().CarReadyAsync(_id),
            "Клиенту отправляется в МАКС: «машина готова».");
    }

    /// <summary>Печатается только то, что записано в базу, — иначе на бумаге окажется неделанное.</summary>
    private async Task PrintAsync()
    {
        // A never-saved order (_id 0) also needs saving first; declining returns without saving or
        // printing.
        if ((IsDirty || _id == 0) && !Dialogs.Confirm("Печатается сохранённый наряд. Сохранить изменения и напечатать?"))
            return;
        if (IsDirty || _id == 0)
        {
            await RunAsync(SaveCoreAsync, "Сохранено.");
            if (Error is not null || IsDirty) return;
        }
        await PrintPreviewWindow.ShowAsync(_s.Print, _id);
    }

    /// <summary>Приёмо-сдаточный акт — печатается только сохранённый наряд: иначе бумага может разойтись с записью.</summary>
    private async Task IntakeActAsync()
    {
        if ((IsDirty || _id == 0) && !Dialogs.Confirm("Акт печатается по сохранённому наряду. Сохранить изменения и напечатать?"))
            return;
        if (IsDirty || _id == 0)
        {
            await RunAsync(SaveCoreAsync, "Сохранено.");
            if (Error is not null || IsDirty) return;
        }
        await PrintPreviewWindow.ShowAsync(() => _s.Print.IntakeActAsync(_id));
    }

    /// <summary>Документы юрфирме — по тому, что записано в базу: иначе в счёт попадёт неделанное.</summary>
    private async Task DocumentsAsync()
    {
        if ((IsDirty || _id == 0) && !Dialogs.Confirm("Документы составляются по сохранённому наряду. Сохранить изменения?"))
            return;
        if (IsDirty || _id == 0)
        {
            await RunAsync(SaveCoreAsync, "Сохранено.");
            if (Error is not null || IsDirty) return; // с рабочей заготовки документ не печатается — сперва сохранить
        }
        await ClosingDocumentsViewModel.OpenAsync(_s.Documents, _s.Print, _s.Settings, _id);
    }

    /// <summary>Записать на ремонт — по сохранённому наряду.</summary>
    private async Task BookAsync()
    {
        // Booking saves without asking, unlike the print actions.
        if (IsDirty || _id == 0)
        {
            await RunAsync(SaveCoreAsync, "Сохранено.");
            if (Error is not null || IsDirty) return;
        }
        var open = await OrdersPageViewModel.BookingAsync(_s, _id);
        // Null means booking was abandoned; otherwise the editor closes and the result is
        // broadcast for another view to open.
        if (open is null) return;
        Close();
        WeakReferenceMessenger.Default.Send(open);
    }

    /// <summary>Переоткрытие: запчасти возвращаются на склад в резерв, наряд снова можно менять.</summary>
    private Task ReopenAsync() => RunAsync(async () =>
    {
        // Declining throws OperationCanceledException inside the RunAsync lambda, so ReopenAsync
        // is never reached.
        if (!Dialogs.Confirm("Переоткрыть наряд? Запчасти вернутся на склад в резерв, наряд можно будет менять. Это попадёт в журнал действий."))
            throw new OperationCanceledException();
        await _s.Orders.ReopenAsync(_id);
        // The order is reloaded from the database so the status, rows and buttons match the
        // reopened state.
        await LoadAsync(_id);
    }, "Наряд переоткрыт.");

    [RelayCommand]
    private async Task ChangeClient()
    {
        if (!IsEditable) return;
        var pick = await ClientSelectViewModel.PickWithCarAsync(_s.Clients);
        if (pick is null) return;
        await SetClientAsync(pick.Value.Client, pick.Value.CarId);
        // A client change counts as an unsaved edit.
        MarkDirty();
    }
}
