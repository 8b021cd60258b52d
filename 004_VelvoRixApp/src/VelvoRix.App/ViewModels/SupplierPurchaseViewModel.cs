/*
 * Drives ordering from one supplier: the constructor takes the suppliers and the wished items,
 * Search loads that supplier's order options and offers, wraps each offer row in an OfferLineRow
 * and subscribes UpdateTotal to the row's Changed event, so the total follows every tick, offer or
 * quantity edit. Changing the supplier drops the rows, so Search has to run again before SaveAsync
 * can send anything. SaveAsync checks the state, asks for confirmation and passes the ticked rows
 * to the ordering service with the chosen payment method. The optional cheaper-offer service only
 * adds a hint text and never changes the rows.
 */
namespace VelvoRix.App.ViewModels;

using System.IO;
using System.Linq;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Suppliers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// Заказ своими словами: выбираем поставщика, жмём «Узнать цены и сроки», отмечаем, что и в каком количестве заказать,
/// отправляем. Одна позиция наряда может уходить разным поставщикам — здесь же набирается только свой.
/// </summary>
public partial class SupplierPurchaseViewModel : EditorViewModel
{
    private readonly SupplierOrderingService _ordering;
    private readonly CheaperReorderService? _cheaper;
    private readonly List<OrderWish> _wishes;
    /// <summary>
    /// Every field starts null so that PaymentName, which UpdateTotal reaches when the payment
    /// toggle changes before any search, has an object to ask; Search replaces it with the selected
    /// supplier's options.
    /// </summary>
    private SupplierOrderOptions _options = new(null, null, null, null, null, null, null, null, null, null, null, null);
    /// <summary>
    /// Log path from the last offers search, null until a search finishes; HasLog and OpenLog
    /// depend on it.
    /// </summary>
    private string? _logPath;
    /// <summary>
    /// Set when a send ended without the supplier's answer; nothing here clears it, so every later
    /// SaveAsync in this window refuses.
    /// </summary>
    private bool _unsure;

    public SupplierPurchaseViewModel(
        SupplierOrderingService ordering,
        List<Supplier> suppliers,
        List<OrderWish> wishes,
        CheaperReorderService? cheaper = null)
    {
        _ordering = ordering;
        _cheaper = cheaper;
        _wishes = wishes;
        Suppliers = suppliers;
        // Preselected only when there is exactly one supplier; otherwise Search does nothing until
        // the user picks one.
        SelectedSupplier = suppliers.Count == 1 ? suppliers[0] : null;
        Status = $"Позиций к заказу: {wishes.Count}. Выберите поставщика и нажмите «Узнать цены и сроки».";
    }

    public override string Title => "Заказ у поставщика";
    public override double DialogWidth => 1150;
    public override string SubmitCaption => "Отправить заказ";

    public List<Supplier> Suppliers { get; }

    [ObservableProperty]
    private Supplier? selectedSupplier;

    [ObservableProperty]
    private List<OfferLineRow> lines = [];

    [ObservableProperty]
    private OfferLineRow? selectedLine;

    [ObservableProperty]
    private string? status;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? deliveryText;

    [ObservableProperty]
    private string? totalText;

    [ObservableProperty]
    private string? cheaperText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCash))]
    private bool isCashless = true;

    /// <summary>
    /// Inverse view of IsCashless for a second option button; writes go through IsCashless, so one
    /// field holds the choice and both bindings get notified.
    /// </summary>
    public bool IsCash
    {
        get => !IsCashless;
        set => IsCashless = !value;
    }

    /// <summary>
    /// Not an observable property, so every place that replaces Lines raises its change by hand.
    /// </summary>
    public bool HasLines => Lines.Count > 0;

    public bool HasLog => _logPath is not null;

    public PurchaseResult? Result { get; private set; }

    /// <summary>
    /// Сменили поставщика — старый список предложений своим клиентом не заказать: цена и срок другие.
    /// </summary>
    partial void OnSelectedSupplierChanged(Supplier? value)
    {
        Lines = [];
        OnPropertyChanged(nameof(HasLines));
        // TotalText becomes null rather than "Ничего не отмечено." until the next search rebuilds
        // it.
        DeliveryText = CheaperText = TotalText = null;
    }

    partial void OnIsCashlessChanged(bool value)
    {
        UpdateTotal();
    }

    protected override async Task SaveAsync()
    {
        // Ответ поставщика на прошлую отправку не пришёл: повторная отправка могла бы продублировать заказ.
        if (_unsure)
        {
            throw new ServiceException("Из этого окна заказ уже уходил, и ответ поставщика не пришёл. Посмотрите его кабинет: заказ там есть — загрузите его («Склад» → «Приходы» → «Загрузить у поставщика…»). Заказа нет — закройте это окно и закажите заново.");
        }

        if (SelectedSupplier is not { } supplier)
        {
            throw new ServiceException("Выберите поставщика.");
        }
        if (Lines.Count == 0)
        {
            throw new ServiceException("Сначала «Узнать цены и сроки».");
        }

        // Chosen is rebuilt on every read, so one snapshot keeps the count, the sum and the sent
        // lines consistent.
        var lines = Chosen;
        if (lines.Count == 0)
        {
            throw new ServiceException("Отметьте позиции, которые заказать, и укажите количество.");
        }

        var payment = IsCashless ? SupplierPaymentMethod.Cashless : SupplierPaymentMethod.Cash;
        // The payment method only picks which explanation of the resulting receipt the
        // confirmation shows.
        var result = payment == SupplierPaymentMethod.Cashless
            ? "Приход проведётся сразу (безнал) — запчасти встанут в наряды; в списке нарядов будет «едет», пока поставщик их не передаст."
            : "Приход будет ждать доставку (в приходах — красный). Когда привезут — проведите его и отдайте деньги.";

        var confirm = $"Отправить заказ в «{supplier.Name}»?\n\n"
            + $"{lines.Count} поз. на {Money.FormatRub(lines.Sum(l => l.Sum))}"
            + (Arrives is { } arrives ? $", придёт всё к {arrives:dd.MM.yyyy}" : "")
            + $".\nОплата: {PaymentName}.\n"
            + (DeliveryText is { } delivery ? delivery + "\n" : "")
            + "\n" + result;
        if (!Infrastructure.Dialogs.Confirm(confirm, false))
        {
            // Declining aborts the save by throwing, so Result stays unset.
            throw new OperationCanceledException();
        }

        try
        {
            // Each ticked row becomes a PurchaseLine with its product, its selected offer and its
            // parsed quantity.
            Result = await _ordering.OrderAsync(supplier.Id, lines.Select(l => new PurchaseLine(l.Product, l.SelectedOffer.Choice, l.Quantity.Value)).ToList(), payment);
        }
        catch (SupplierOrderUnsureException)
        {
            // The flag is set before rethrowing, so the user still sees the error while any
            // further send is blocked.
            _unsure = true;
            throw;
        }
    }

    [RelayCommand]
    private async Task Search()
    {
        // The IsBusy check keeps a second search from starting while one is running.
        if (SelectedSupplier is not { } supplier || IsBusy)
        {
            return;
        }

        IsBusy = true;
        Error = null;
        try
        {
            // Options are loaded first so that DeliveryText and PaymentName below describe this
            // supplier.
            _options = await _ordering.OptionsAsync(supplier.Id);
            var (rows, logPath) = await _ordering.OffersAsync(
                supplier.Id,
                _wishes,
                new Progress<string>(text => Status = text));
            _logPath = logPath;
            OnPropertyChanged(nameof(HasLog));

            var today = DateTime.Today;
            // One shared date for all rows keeps their "сегодня" labels consistent.
            Lines = [.. rows.Select(r => new OfferLineRow(r, today))];
            foreach (var l in Lines)
            {
                // Edits inside any row recompute the total.
                l.Changed += UpdateTotal;
            }
            OnPropertyChanged(nameof(HasLines));

            // Rows without offers count as missing; for example 5 rows, 2 of them without offers,
            // give "3 из 5" plus the note about what remains.
            var missing = Lines.Count(l => !l.HasOffers);
            Status = $"Есть у «{supplier.Name}»: {Lines.Count - missing} из {Lines.Count}"
                + (missing > 0 ? " (чего нет — останется в «Что заказать»)" : "")
                + ". Подставлено самое быстрое предложение — его можно сменить в строке.";

            CheaperText = null;
            // The cheaper search writes its own progress into Status, so the summary is written
            // again once it finishes.
            if (_cheaper is not null && rows.Count > 0)
            {
                var cheaper = await _cheaper.FindAsync(supplier.Id, rows, new Progress<string>(text => Status = text));
                CheaperText = CheaperNote(cheaper, supplier);
                Status = $"Есть у «{supplier.Name}»: {Lines.Count - missing} из {Lines.Count}"
                    + (missing > 0 ? " (чего нет — останется в «Что заказать»)" : "")
                    + ". Подставлено самое быстрое предложение — его можно сменить в строке.";
            }

            // Names the delivery and, when known, the address; with no delivery set it tells the
            // user where to choose one.
            DeliveryText = _options.DeliveryId is not null
                ? $"Доставка: {_options.DeliveryName}" + (_options.AddressName is { } address ? $", {address}" : "")
                : $"Доставка не выбрана: Справочники → Поставщики → «{supplier.Name}» → «Доставка и оплата для заказа…».";

            UpdateTotal();
        }
        catch (ServiceException ex)
        {
            // Only service errors are shown here, with Status cleared; IsBusy is reset in every
            // case.
            Status = null;
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Только подсказка о более дешёвых предложениях: в заказ у другого поставщика позицию сами не подставляем.
    /// </summary>
    private static string? CheaperNote(List<CheaperOffer> cheaper, Supplier supplier) => cheaper.Count == 0 ? null
        : "Дешевле и не дольше у других поставщиков:\n" + string.Join("\n", cheaper.Select(c =>
            $"• {c.Product.Title} — у «{c.SupplierName}» {Money.FormatRub(c.Offer.Offer.Price)} вместо {Money.FormatRub(c.OldPrice)} "
            + $"(дешевле на {Money.FormatRub(c.Saving)} за шт.)"
            + (c.Offer.Offer.Arrives(DateTime.Today) is { } arrives ? $", придёт {arrives:dd.MM}" : "")))
        + $"\nЧтобы заказать там — снимите здесь галочку у этой позиции, отправьте заказ «{supplier.Name}», затем выберите другого поставщика вверху. "
        + "Цена в наряде не меняется.";

    [RelayCommand]
    private void OpenLog()
    {
        // Opens Explorer with the log file selected, and only when the file still exists.
        if (_logPath is { } path && File.Exists(path))
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
        }
    }

    private List<OfferLineRow> Chosen => [.. Lines.Where(l => l.Take)];

    /// <summary>Самый поздний из заказываемых: позже этой даты по заказу не придёт ничего.</summary>
    private DateTime? Arrives => Chosen.Max(l => l.SelectedOffer.Arrives);

    private string PaymentName
    {
        get
        {
            // Chosen the same way as in SaveAsync, so the shown payment name matches what is sent.
            var method = IsCashless ? SupplierPaymentMethod.Cashless : SupplierPaymentMethod.Cash;
            return (IsCashless ? "безнал" : "наличными при доставке") + (_options.PaymentName(method) is { } name ? $" ({name})" : "");
        }
    }

    private void UpdateTotal()
    {
        var chosen = Chosen;
        // For example two ticked rows with Sum 1500 and 2500 give "2 поз." and
        // Money.FormatRub(4000); the arrival part appears only when at least one chosen offer has
        // a date.
        TotalText = chosen.Count == 0
            ? "Ничего не отмечено."
            : $"К заказу: {chosen.Count} поз. на {Money.FormatRub(chosen.Sum(l => l.Sum))}"
                + (Arrives is { } when ? $", придёт всё к {when:dd.MM.yyyy}" : "")
                + $". Оплата: {PaymentName}.";
    }
}
