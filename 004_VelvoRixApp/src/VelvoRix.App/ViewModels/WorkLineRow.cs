using CommunityToolkit.Mvvm.ComponentModel;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Stock;

namespace VelvoRix.App.ViewModels;

/// <summary>Строка работы в наряде: работа из прайса или своя.</summary>
public partial class WorkRow : ObservableObject
{
    /// <summary>
    /// While true, the price and hours handlers skip recalculating each other. A value written from
    /// one field then cannot bounce back and overwrite the one the user typed.
    /// </summary>
    private bool _syncing;

    public WorkRow(int id, int? workId, string name, long catalogPrice, long price, long quantity,
        List<ExecutorData> executors, string executorsText, long? normHours = null, long? hourRate = null)
    {
        Id = id;
        WorkId = workId;
        Name = name;
        CatalogPrice = catalogPrice;
        HourRate = hourRate;
        _syncing = true;                               // начальные цена и часы — без взаимного пересчёта
        PriceText = Money.ToInput(price);
        HoursText = normHours is { } h ? NormHours.Format(h) : "";
        _syncing = false;
        // Quantity has no counterpart to recalculate, so it is set after the guard is lowered.
        QuantityText = Qty.Format(quantity);
        Executors = executors;
        ExecutorsText = executorsText;
    }

    public int Id { get; }

    /// <summary>Работа из прайса; null — своя.</summary>
    public int? WorkId { get; }

    /// <summary>Цена по прайсу — как «цена каталога» под поле цены.</summary>
    public long CatalogPrice { get; }

    /// <summary>Ставка нормо-часа — задаёт связку цены и нормо-часов; null — часов нет.</summary>
    public long? HourRate { get; }

    /// <summary>Работа по нормо-часам: у неё есть ставка.</summary>
    public bool HasHours => HourRate is not null;

    public bool IsCustom => WorkId is null;

    public string CatalogPriceText => IsCustom ? "" : Money.FormatShort(CatalogPrice);

    /// <summary>Исполнители работы.</summary>
    public List<ExecutorData> Executors { get; set; }

    [ObservableProperty] private string _name;

    public bool HasSpecialPay => Executors.Any(e => e.Special is not null);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSpecialPay))]
    private string _executorsText;

    /// <summary>Вернуть значения полей формы из прошлой сессии без взаимного пересчёта.</summary>
    public void Restore(string price, string quantity, string hours)
    {
        // Price and hours are written with the guard up, so a saved pair comes back exactly, even
        // if it no longer matches the rate. Changed still fires for each field.
        _syncing = true;
        try
        {
            PriceText = price;
            HoursText = hours;
            QuantityText = quantity;
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>Цена и нормо-часы пересчитываются друг через друга по ставке.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SumText))]
    private string _priceText;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalHours))]
    private string _hoursText;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SumText), nameof(TotalHours))]
    private string _quantityText;

    /// <summary>Поле строки переменилось — наряд нужно сохранять заново.</summary>
    public event Action? Changed;

    /// <summary>Своя запись полей — пересчёт не взаимный, без круга.</summary>
    private void Sync(Action change)
    {
        _syncing = true;
        try { change(); } finally { _syncing = false; }
    }

    /// <summary>Нормо-часы позиции — от введённых часов и количества; null, когда часов нет или поле неверно.</summary>
    public long? TotalHours => HasHours && TryHours(HoursText, out var h) && TryQty(QuantityText, out var q)
        ? (long)Math.Round((decimal)h * q / 1000, MidpointRounding.AwayFromZero)
        : null;

    /// <summary>Нормо-часы из текста; неверный ввод — false, а не ошибка в безмолвном пересчёте.</summary>
    private static bool TryHours(string text, out long hours)
    {
        try { hours = NormHours.Parse(text, "Норма, ч"); return true; }
        catch (ServiceException) { hours = 0; return false; }
    }

    /// <summary>Сумма позиции — цена × количество; неверное поле — прочерк, не ошибка.</summary>
    public long? Sum => Money.TryParse(PriceText, out var price) && TryQty(QuantityText, out var q)
        ? (long)Math.Round((decimal)price * q / 1000, MidpointRounding.AwayFromZero)
        : null;

    /// <summary>
    /// Sum and TotalHours divide by 1000 because quantity is kept in thousandths (1000 is one
    /// unit). For example, price 150000 at quantity 1500 gives 225000, with halves rounded away
    /// from zero.
    /// </summary>
    public string SumText => Sum is { } s ? Money.FormatShort(s) : "—";

    /// <summary>
    /// Unlike the Try helpers, this throws ServiceException naming the field when the input is
    /// invalid. Hours are parsed only for rows that have a rate.
    /// </summary>
    public WorkLineData ToData() => new(Id, WorkId, Name, CatalogPrice,
        Money.Parse(PriceText, $"Цена работы «{Name}»"),
        Qty.Parse(QuantityText, null, $"Количество «{Name}»"),
        Executors,
        HasHours ? NormHours.Parse(HoursText, $"Нормо-часы «{Name}»") : null,
        HourRate);

    /// <summary>Количество из текста; неверный ввод — false, а не ошибка.</summary>
    internal static bool TryQty(string text, out long quantity)
    {
        try { quantity = Qty.Parse(text, null, "Количество"); return true; }
        catch (ServiceException) { quantity = 0; return false; }
    }

    // --- взаимный пересчёт цены и нормо-часов --------------------

    partial void OnNameChanged(string value) => Changed?.Invoke();

    partial void OnPriceTextChanged(string value)
    {
        // Hours follow the price only when the row has a rate and the price text parses. Invalid
        // text leaves the hours as they were. Sync stops the hours handler from recomputing the
        // price back, where rounding could change what was typed.
        if (!_syncing && HourRate is { } rate && Money.TryParse(value, out var price))
            Sync(() => HoursText = NormHours.Format(NormHours.HoursOf(price, rate)));
        // Changed fires here and again in the handler of the derived field, so one edit raises it
        // twice.
        Changed?.Invoke();
    }

    partial void OnHoursTextChanged(string value)
    {
        // Mirror of the price handler: valid hours set the price at the row's rate.
        if (!_syncing && HourRate is { } rate && TryHours(value, out var h))
            Sync(() => PriceText = Money.ToInput(NormHours.PriceOf(h, rate)));
        Changed?.Invoke();
    }

    partial void OnQuantityTextChanged(string value) => Changed?.Invoke();
}
