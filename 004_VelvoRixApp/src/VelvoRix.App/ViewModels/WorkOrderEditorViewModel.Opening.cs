/*
 * Builds the work order editor. It first fills the reference lists: active employees behind a "no
 * executor" entry, cash accounts, the active work catalog and the norm-hour pricing. Then it
 * either loads a saved order by number or sets up a new one for the given client and car, and
 * finally lays any draft over the result. ReadAsync fills every field from a stored order while
 * `_loading` is set, then clears the dirty flag. It also keeps a snapshot from OpenedOf, so edits
 * can be merged if another computer saves the order meanwhile.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Kkt;
using VelvoRix.Services.Orders;

namespace VelvoRix.App.ViewModels;

// Заказ-наряд: открытие нового и загрузка сохранённого.
public partial class WorkOrderEditorViewModel : DocumentViewModel
{
    /// <summary>Наряд по номеру или новый — на клиента и машину; черновик ложится поверх.</summary>
    public static Task<WorkOrderEditorViewModel> CreateAsync(OrderServices services, int? id, Client? client = null,
        Car? car = null, int? carId = null, OrderDraft? draft = null) =>
        ForAsync(services, draft, id, client, car, carId);

    /// <summary>
    /// Same as CreateAsync, but the draft comes second among the parameters; CreateAsync only
    /// reorders its arguments and calls this method.
    /// </summary>
    public static async Task<WorkOrderEditorViewModel> ForAsync(OrderServices services,
        OrderDraft? draft = null, int? id = null, Client? client = null, Car? car = null, int? carId = null)
    {
        // `_restoring` is set before anything loads, so every later step already knows a draft is
        // coming.
        var vm = new WorkOrderEditorViewModel(services) { _restoring = draft is not null };

        // Сначала списки: к ним при загрузке привязываются строки заказ-наряда.
        var employees = (await services.Employees.GetAllAsync()).Where(e => e.IsActive).ToList();
        // Lookup of full names by employee id, built from the active employees only.
        vm._employeeNames = employees.ToDictionary(e => e.Id, e => e.FullName);
        // The no-executor placeholder comes first, ahead of the active employees, and is also the
        // default executor.
        vm.Employees = [NoExecutor, .. employees];
        vm.DefaultExecutor = NoExecutor;
        vm.CashAccounts = await services.Payments.CashAccountsAsync();
        // Only active works are kept; the background recognition step is prepared from the names
        // on this filtered list.
        vm._catalog = (await services.Works.ListAsync()).Where(w => w.IsActive).ToList();

        // Каталог для распознавания готовится фоном.
        services.Smart.PrepareAsync(vm._catalog.Select(w => w.Name).ToList())
            .ContinueWith(_ => { }, TaskScheduler.Default);

        // Pricing is read before the marking view model is built and before any order loads.
        vm._pricing = await services.NormHours.GetAsync();

        // Отметка — после справочников.
        vm.Marking = await OrderMarkingViewModel.ForAsync(vm, services);

        // A saved order goes through LoadAsync; a new order is set up in place below.
        if (id is not null)
            await vm.LoadAsync(id.Value);
        else
        {
            // `_loading` stays set while the fields of the new order are filled, and is cleared
            // before the dirty flag is set.
            vm._loading = true;
            vm.Date = services.Clock.Now;
            (bool works, bool parts) = await vm.DiscountUnitsAsync();
            // Whether discounts are entered in rubles or in percent comes from DiscountUnitsAsync.
            vm.WorksDiscountInRubles = works;
            vm.PartsDiscountInRubles = parts;
            // A car object's id wins over the bare carId; when both are null, no car is passed.
            await vm.SetClientAsync(client, car?.Id ?? carId);
            vm._loading = false;
            // A new order starts out marked dirty, while a freshly read order ends with IsDirty
            // false.
            vm.IsDirty = true;
            vm.UpdateActions();
        }

        // Черновик применяется поверх загруженного или нового заказ-наряда.
        if (draft is not null)
            await vm.ApplyDraftAsync(draft);

        return vm;
    }

    private async Task ReadAsync(int id)
    {
        _loading = true;
        WorkOrder o = await _s.Orders.GetAsync(id);
        _id = o.Id;
        _version = o.Version; _masterId = o.MasterId;
        OrderStatus = o.Status;
        Date = o.Date;
        await SetClientAsync(o.Client, o.Car?.Id);
        MileageText = o.Mileage?.ToString();
        Complaint = o.Complaint;
        Recommendations = o.Recommendations;
        Comment = o.Comment;
        DueDate = o.DueDate;
        Completeness = o.Completeness;
        Damages = o.Damages;
        ClientParts = o.ClientParts;
        (bool worksIsMoney, bool partsIsMoney) = await DiscountUnitsAsync();
        // Rubles mode is on when an amount is stored, or when the percent is 0 and money is the
        // default unit. With no amount, 0% and a money default it is on; with 10% it is off.
        WorksDiscountInRubles = o.WorksDiscountAmount is not null || (o.WorksDiscountPercent == 0 && worksIsMoney);
        PartsDiscountInRubles = o.PartsDiscountAmount is not null || (o.PartsDiscountPercent == 0 && partsIsMoney);
        // A stored amount is shown as money input. Failing that, a 0 percent shows as an empty box
        // and any other percent is formatted.
        WorksDiscountText = o.WorksDiscountAmount is { } r ? Money.ToInput(r)
            : o.WorksDiscountPercent == 0 ? "" : Percent.Format(o.WorksDiscountPercent);
        PartsDiscountText = o.PartsDiscountAmount is { } pr ? Money.ToInput(pr)
            : o.PartsDiscountPercent == 0 ? "" : Percent.Format(o.PartsDiscountPercent);
        MasterName = o.Master?.FullName;
        _photoCount = await _s.Photos.CountAsync(o.Id);

        Works.Clear();
        foreach (WorkOrderWork w in o.Works)
        {
            // Special pay on the row also carries who set it and when. For executors without
            // special pay, the row gets null instead.
            AddWorkRow(new(w.Id, w.WorkId, w.Name, w.CatalogPrice, w.Price, w.Quantity,
                [.. w.Executors.Select(e => new ExecutorData(e.EmployeeId, e.SharePercent,
                    e.HasSpecialPay
                        ? new SpecialPayData(e.PayPercent, e.PayAmount, e.PayReason ?? "")
                            { SetBy = e.PaySetBy?.FullName, SetAt = e.PaySetAt }
                        : null))],
                "", w.NormHours, w.HourRate));
        }
        Parts.Clear();
        foreach (WorkOrderPart p in o.Parts)
            AddPartRow(new(p.Id, p.Product, p.Quantity, p.Price, p.PriceIsManual, p.Secured,
                o.Status == WorkOrderStatus.Closed, PartCodes.Of(p)));
        // The payments are passed through KktUi.FillAsync before they are assigned.
        await KktUi.FillAsync(o.Payments);
        Payments = o.Payments;
        // Closed orders get no parts state; for any other status it is queried from the service.
        PartsState = o.Status == WorkOrderStatus.Closed ? null
            : await _s.Orders.PartsStateAsync(o.Id);
        History = await _s.Audit.OrderHistoryAsync(o.Id);
        AdvanceBalance = await _s.Payments.ClientBalanceAsync(o.ClientId);
        _loading = false;
        _unread = false;
        _opened = OpenedOf(o);
        IsDirty = false;
        // The booking refresh starts here and is not awaited.
        UpdateActions(); CarHistory.Refresh(); _ = RefreshBookingAsync();
        // Notifications for the headings and titles derived from the loaded fields.
        OnPropertyChanged(nameof(Title)); OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(Heading)); OnPropertyChanged(nameof(HeadingNote));
        OnPropertyChanged(nameof(HeadingBadge)); OnPropertyChanged(nameof(HeadingTone));
        OnPropertyChanged(nameof(MasterShort));
        OnPropertyChanged(nameof(HeadingDetails)); OnPropertyChanged(nameof(MenuTitle));
        OnPropertyChanged(nameof(HistoryHint));
        OnTotalsChanged();
    }

    /// <summary>Наряд, каким его открыли: по нему сводятся правки, если тем временем его сохранили на другом компьютере.</summary>
    private static WorkOrderData OpenedOf(WorkOrder o) =>
        new(o.Id, o.Date, o.ClientId, o.CarId, o.Mileage, o.Complaint ?? "", o.Recommendations,
            o.WorksDiscountPercent, o.PartsDiscountPercent, o.Comment,
            [.. o.Works.Select(w => new WorkLineData(w.Id, w.WorkId, w.Name, w.CatalogPrice, w.Price, w.Quantity,
                [.. w.Executors.Select(e => new ExecutorData(e.EmployeeId, e.SharePercent,
                    e.HasSpecialPay ? new SpecialPayData(e.PayPercent, e.PayAmount, e.PayReason ?? "") : null))],
                w.NormHours, w.HourRate))],
            [.. o.Parts.Select(p => new PartLineData(p.Id, p.ProductId, p.Quantity, p.Price, p.PriceIsManual) { Codes = PartCodes.Of(p) })])
        {
            // In this snapshot a null complaint becomes an empty string, and the special pay
            // records who set it or when it was set.
            Intake = new IntakeData(o.DueDate, o.Completeness, o.Damages, o.ClientParts),
            WorksDiscountAmount = o.WorksDiscountAmount,
            PartsDiscountAmount = o.PartsDiscountAmount,
            Version = o.Version,
        };
}
