/*
 * A dialog view model that gathers one supplier's order settings: delivery method, address, cash
 * and cashless payment, legal entity and contact. StartAsync first fills each list with the
 * previously saved choice so the selectors are not empty, then calls Load to fetch fresh lists
 * from the supplier. Both steps run Select, which re-picks the saved items within the current
 * lists. SaveAsync checks the selections against the supplier's needs and passes the twelve values
 * to the ordering service.
 */
using System.Diagnostics;
using System.IO;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Suppliers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Окно «способ доставки, адрес и оплата» для одного поставщика перед размещением заказа.
///
/// <para>
/// Состав окна зависит от <c>ApiKind</c>: где-то есть адреса доставки, где-то нет ни наличных ни
/// безнала, а где-то надо ещё выбрать юрлицо.
/// </para>
/// </summary>
public partial class SupplierOrderOptionsViewModel : EditorViewModel
{
    private readonly SupplierOrderingService _ordering;
    private readonly Supplier _supplier;
    private readonly SupplierOrderingNeeds _needs;
    /// <summary>
    /// Every field is null until StartAsync replaces it, so Select finds no saved id before then.
    /// </summary>
    private SupplierOrderOptions _saved = new(null, null, null, null, null, null, null, null, null, null, null, null);

    /// <summary>Архив обмена с поставщиком при последней загрузке списков.</summary>
    private string? _logPath;

    public SupplierOrderOptionsViewModel(SupplierOrderingService ordering, Supplier supplier)
    {
        _ordering = ordering;
        _supplier = supplier;
        // The needs are computed once from ApiKind when the dialog is built and are not refreshed
        // afterwards.
        _needs = ordering.Needs(supplier.ApiKind);
    }

    /// <inheritdoc />
    public override string Title => "Доставка и оплата для заказа — " + _supplier.Name;

    /// <inheritdoc />
    public override double DialogWidth => 640;

    /// <summary>У этого поставщика есть адреса доставки.</summary>
    public bool HasAddress => _needs.Address;

    /// <summary>У этого поставщика есть наличные / безналичные оплаты.</summary>
    public bool HasPayments => _needs.Payment;

    /// <summary>Поставщику нужно контактное лицо.</summary>
    public bool HasContact => _needs.Contact;

    /// <summary>Подпись выбора юрлица: отдельная у тех, кому он нужен, и «по умолчанию» у остальных.</summary>
    public string RequisiteCaption => _needs.RequisiteCaption
        ?? (_needs.Requisite ? "Плательщик (на кого выставляется счёт) *" : "Юрлицо (для безнала)");

    /// <summary>Слово про юрлиц в строке состояния после загрузки.</summary>
    private string RequisitesWord => _needs.RequisitesWord ?? (_needs.Requisite ? "плательщиков" : "юрлиц");

    [ObservableProperty] public partial List<SupplierChoice> Deliveries { get; set; } = new();
    [ObservableProperty] public partial List<SupplierChoice> Addresses { get; set; } = new();
    [ObservableProperty] public partial List<SupplierChoice> Payments { get; set; } = new();
    [ObservableProperty] public partial List<SupplierChoice> Requisites { get; set; } = new();

    [ObservableProperty] public partial SupplierChoice? Delivery { get; set; }
    [ObservableProperty] public partial SupplierChoice? Address { get; set; }
    [ObservableProperty] public partial SupplierChoice? CashPayment { get; set; }
    [ObservableProperty] public partial SupplierChoice? CashlessPayment { get; set; }
    [ObservableProperty] public partial SupplierChoice? Requisite { get; set; }
    [ObservableProperty] public partial string? ContactName { get; set; }
    [ObservableProperty] public partial string? ContactPhone { get; set; }
    [ObservableProperty] public partial string? Status { get; set; }
    [ObservableProperty] public partial bool IsBusy { get; set; }

    /// <summary>Есть архив обмена с поставщиком.</summary>
    public bool HasLog => _logPath is not null;

    /// <summary>Есть из чего выбрать юрлицо.</summary>
    public bool HasRequisites => Requisites.Count > 0 || _needs.Requisite;

    /// <summary>
    /// Однотоварный список из сохранённого выбора: иначе ComboBox показал бы пустоту,
    /// пока поставщик не прислал свежие списки.
    /// </summary>
    internal static List<SupplierChoice> Merged(string? id, string? name)
        => id is null ? new() : new() { new(id, name ?? id) };

    /// <summary>Загружает сохранённый выбор и сразу же подтягивает списки у поставщика.</summary>
    public async Task StartAsync()
    {
        _saved = await _ordering.OptionsAsync(_supplier.Id);
        Deliveries = Merged(_saved.DeliveryId, _saved.DeliveryName);
        Addresses = Merged(_saved.AddressId, _saved.AddressName);
        // Saved cash and cashless choices share one Payments list; DistinctBy keeps one entry if
        // both were saved with the same id.
        Payments = Merged(_saved.CashPaymentId, _saved.CashPaymentName)
            .Concat(Merged(_saved.CashlessPaymentId, _saved.CashlessPaymentName))
            .DistinctBy(payment => payment.Id).ToList();
        Requisites = Merged(_saved.RequisiteId, _saved.RequisiteName);
        // Selecting now makes the saved values visible while the supplier request below is still
        // running.
        Select();
        ContactName = _saved.ContactName;
        ContactPhone = _saved.ContactPhone;
        // Load catches only ServiceException, so any other failure propagates to the caller of
        // StartAsync.
        await Load();
    }

    /// <summary>Выделяет среди свежих списков то, что сохранено для этого поставщика.</summary>
    private void Select()
    {
        // If the saved id is not in the list, a list with exactly one item selects that item; with
        // zero or several items the selection becomes null.
        Delivery = Deliveries.FirstOrDefault(choice => choice.Id == _saved.DeliveryId)
                   ?? (Deliveries.Count == 1 ? Deliveries[0] : null);
        Address = Addresses.FirstOrDefault(choice => choice.Id == _saved.AddressId)
                  ?? (Addresses.Count == 1 ? Addresses[0] : null);
        // The name fallback excludes "безнал" because a cashless name such as "безналичные" also
        // contains "налич".
        CashPayment = Payments.FirstOrDefault(choice => choice.Id == _saved.CashPaymentId)
                      ?? Payments.FirstOrDefault(choice => choice.Name.Contains("налич", StringComparison.CurrentCultureIgnoreCase)
                                                           && !choice.Name.Contains("безнал", StringComparison.CurrentCultureIgnoreCase));
        // Both spellings of "счёт" are checked, so a name written with "е" still matches; the
        // first matching entry wins.
        CashlessPayment = Payments.FirstOrDefault(choice => choice.Id == _saved.CashlessPaymentId)
                          ?? Payments.FirstOrDefault(choice => choice.Name.Contains("безнал", StringComparison.CurrentCultureIgnoreCase)
                                                               || choice.Name.Contains("счёт", StringComparison.CurrentCultureIgnoreCase)
                                                               || choice.Name.Contains("счет", StringComparison.CurrentCultureIgnoreCase));
        Requisite = Requisites.FirstOrDefault(choice => choice.Id == _saved.RequisiteId)
                    ?? (Requisites.Count == 1 ? Requisites[0] : null);
        // HasRequisites is computed from Requisites, so its change must be raised by hand after
        // the list is replaced.
        OnPropertyChanged(nameof(HasRequisites));
    }

    /// <summary>
    /// Обращается к поставщику и обновляет списки: доставки, адреса, оплаты, юрлица.
    /// </summary>
    [RelayCommand]
    private async Task Load()
    {
        // This guards against a second request, for example the command firing while the load from
        // StartAsync is still running.
        if (IsBusy)
        {
            return;
        }
        IsBusy = true;
        Error = null;
        Status = $"Спрашиваю у «{_supplier.Name}» способы доставки, адреса и оплату…";
        try
        {
            // Keeping the log path before the lists are read lets the open-log button work even if
            // reading the lists fails later.
            var (lists, logPath) = await _ordering.ListsAsync(_supplier.Id);
            _logPath = logPath;
            OnPropertyChanged(nameof(HasLog));
            var deliveries = lists.Deliveries.ToList();
            var addresses = lists.Addresses.ToList();
            var payments = lists.Payments.ToList();
            var requisites = lists.Requisites.ToList();
            // Each assignment replaces the whole list, and Select then runs again so the
            // selections refer to items in the new lists. A saved item that is missing from the
            // new list falls back or becomes null.
            Deliveries = deliveries;
            Addresses = addresses;
            Payments = payments;
            Requisites = requisites;
            Select();
            // Example: 3 deliveries, Address not needed, Payment needed with 2 options, no
            // requisites and none required gives "Из «X»: доставка — 3, оплата — 2.".
            Status = $"Из «{_supplier.Name}»: доставка — {Deliveries.Count}"
                     + (_needs.Address ? $", адресов — {Addresses.Count}" : "")
                     + (_needs.Payment ? $", оплата — {Payments.Count}" : "")
                     + ((Requisites.Count > 0 || _needs.Requisite) ? $", {RequisitesWord} — {Requisites.Count}" : "")
                     + ".";
        }
        catch (ServiceException exception)
        {
            // On failure the earlier lists and selections stay as they were; only the status is
            // cleared.
            Status = null;
            Error = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Папка с архивом обмена с поставщиком — выделяет его файл в проводнике.
    /// </summary>
    [RelayCommand]
    private void OpenLog()
    {
        // If the log file has been deleted since loading, nothing happens.
        if (_logPath is not null && File.Exists(_logPath))
        {
            // The path is quoted inside the /select argument so Explorer handles spaces in it.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _logPath + "\"")
            {
                UseShellExecute = true,
            });
        }
    }

    /// <inheritdoc />
    protected override Task SaveAsync()
    {
        // A delivery method is always required. An address is never checked, even when HasAddress
        // is true.
        if (Delivery is null)
        {
            throw new ServiceException("Выберите способ доставки.");
        }
        // Either payment choice alone is enough; the check runs only when the supplier has
        // payments.
        if (_needs.Payment && CashPayment is null && CashlessPayment is null)
        {
            throw new ServiceException("Выберите, как у поставщика называется оплата наличными и безналом (хотя бы одна).");
        }
        if (_needs.Requisite && Requisite is null)
        {
            throw new ServiceException("Выберите плательщика — на кого поставщик выставит счёт.");
        }
        // Blank contact fields are saved as null and other values are trimmed, so "  " becomes
        // null.
        string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        // The values are passed by position in the same order as the SupplierOrderOptions record,
        // and Delivery is known to be non-null from the check above.
        return _ordering.SaveOptionsAsync(_supplier.Id, new SupplierOrderOptions(
            Delivery.Id, Delivery.Name,
            Address?.Id, Address?.Name,
            CashPayment?.Id, CashPayment?.Name,
            CashlessPayment?.Id, CashlessPayment?.Name,
            Requisite?.Id, Requisite?.Name,
            Clean(ContactName), Clean(ContactPhone)));
    }
}
