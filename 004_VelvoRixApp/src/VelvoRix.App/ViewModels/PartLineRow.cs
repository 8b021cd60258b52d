using CommunityToolkit.Mvvm.ComponentModel;
using VelvoRix.Services;
using VelvoRix.Services.Kkt;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Stock;

namespace VelvoRix.App.ViewModels;

/// <summary>Строка товара в наряде: количество, цена, резерв на складе и коды маркировки.</summary>
public partial class PartRow : ObservableObject
{
    public PartRow(int id, VelvoRix.Data.Entities.Product product, long quantity, long? price, bool priceIsManual, long secured,
        bool closed, IReadOnlyList<string>? codes = null)
    {
        // The flag stays set while the fields are filled, so assigning PriceText here does not
        // mark the loaded price as manual. The readonly field can still be assigned because this
        // is the constructor.
        _loading = true;
        Id = id;
        Product = product;
        QuantityText = Qty.Format(quantity);
        // A missing price becomes an empty field. ToData turns a blank field back into null, and
        // the price is then filled in from the receipt.
        PriceText = price is { } p ? Money.ToInput(p) : "";
        PriceIsManual = priceIsManual;
        Secured = secured;
        Closed = closed;
        Codes = [.. codes ?? []];
        _loading = false;
    }

    public int Id { get; }
    public VelvoRix.Data.Entities.Product Product { get; }
    public string UnitName => Product.Unit?.Name ?? "";

    /// <summary>Вернуть значения полей формы из прошлой сессии.</summary>
    public void Restore(string quantity, string price, bool priceIsManual)
    {
        // Order matters. Assigning PriceText outside the constructor sets PriceIsManual to true,
        // so the saved flag must be written after it.
        QuantityText = quantity;
        PriceText = price;
        PriceIsManual = priceIsManual;
    }

    /// <summary>Сколько из количества зарезервировано на складе.</summary>
    public long Secured { get; }

    public bool Closed { get; }

    /// <summary>Цену ввели руками, а не подставили при загрузке.</summary>
    public bool PriceIsManual { get; private set; }

    /// <summary>Товар маркируется — под позицию собирают коды.</summary>
    public bool IsMarked => Product.Marking == VelvoRix.Data.Entities.MarkingKind.Piece;

    /// <summary>Коды, отсканированные под эту позицию, по одному на штуку.</summary>
    public List<string> Codes { get; private set; }

    /// <summary>GTIN товара; если в карточке его нет — из первого отсканированного кода.</summary>
    public string? Gtin => Product.Gtin is {Length: > 0} g
        ? g
        : Codes.Count > 0 ? MarkingCodes.Parse(Codes[0])?.Gtin : null;

    /// <summary>Целых штук в строке; null — количество дробное.</summary>
    private long? Pieces => Quantity is { } q && q % 1000 == 0 ? q / 1000 : null;

    /// <summary>Кодов собрано столько, сколько целых штук в строке.</summary>
    public bool IsFull => Pieces is { } n && Codes.Count >= n;

    public string CodesText => !IsMarked
        ? ""
        : Pieces is { } n
            ? $"{Codes.Count} из {n}"
            : $"{Codes.Count} — целыми штуками";

    /// <summary>Кодов больше, чем целых штук в строке, или количество дробное.</summary>
    public bool HasExtraCodes => IsMarked && (Pieces is { } n ? Codes.Count > n : Codes.Count > 0);

    /// <summary>Добавить отсканированный код; grow — заодно +1 к количеству.</summary>
    public void AddCode(string code, bool grow)
    {
        // Growing adds 1000, which is one whole piece. If the quantity text does not parse, the
        // quantity stays as it is but the code is still added.
        if (grow && Quantity is { } q)
            QuantityText = Qty.Format(q + 1000);

        // The list is replaced, never changed in place. A list already passed on by ToData
        // therefore keeps its contents.
        Codes = [.. Codes, code];
        OnCodesChanged();
    }

    /// <summary>Сбросить коды строки.</summary>
    public void ClearCodes()
    {
        Codes = [];
        OnCodesChanged();
    }

    private void OnCodesChanged()
    {
        OnPropertyChanged(nameof(Codes));
        OnPropertyChanged(nameof(CodesText));
        OnPropertyChanged(nameof(HasExtraCodes));
        Changed?.Invoke();
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SumText), nameof(StockText), nameof(IsShortage),
        nameof(CodesText), nameof(HasExtraCodes))]
    private string _quantityText;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SumText), nameof(PriceHint))]
    private string _priceText;

    /// <summary>Что известно о закупке товара — для подсказки под ценой; null — ещё не показывали.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PriceHint))]
    private string? _purchaseText;

    /// <summary>Подсказка под ценой: что встанет, если оставить пустым, и чем это подкреплено.</summary>
    public string PriceHint => (PurchaseText, string.IsNullOrWhiteSpace(PriceText)) switch
    {
        (null, _)       => "Пусто — цена встанет сама по приходу (закупка + наценка)",
        (var p, true)   => p + "\nПусто — цена встанет сама по приходу (закупка + наценка)",
        (var p, _)      => p,
    };

    public void ShowPurchase(PartPurchase? purchase) =>
        PurchaseText = purchase is null
            ? "Закупки ещё не было — товар не приходовали"
            : $"Закупка: {Money.FormatRub(purchase.Price)} за {(UnitName.Length > 0 ? UnitName : "ед.")} — {purchase.Basis}";

    /// <summary>Количество, цена или коды позиции переменились — наряд нужно сохранять заново.</summary>
    public event Action? Changed;

    private long? Quantity => WorkRow.TryQty(QuantityText, out var q) ? q : null;

    /// <summary>Резерва меньше количества — товара на складе не хватает.</summary>
    public bool IsShortage => !Closed && Id != 0 && Quantity is { } q && Secured < q;

    /// <summary>Состояние склада по позиции; новая позиция не в БД — резервировать пока нечего.</summary>
    public string StockText =>
        Closed ? "списано"
        : Id == 0 ? "сохраните наряд"
        : Quantity is not { } q
            ? ""
            : Secured < q
                ? Secured == 0 ? "нет на складе" : "не хватает " + Qty.Format(q - Secured)
                : "в резерве";

    /// <summary>Сумма позиции — цена × количество; неверное поле — прочерк, не ошибка.</summary>
    public long? Sum => Money.TryParse(PriceText, out var price) && Quantity is { } q
        ? (long)Math.Round((decimal)price * q / 1000, MidpointRounding.AwayFromZero)
        : null;

    public string SumText => Sum is { } s ? Money.FormatShort(s) : "—";

    public PartLineData ToData()
    {
        // Qty.Parse and Money.Parse throw ServiceException on bad input. The message names the
        // product so the user can see which line failed.
        var quantity = Qty.Parse(QuantityText, Product.Unit, $"Количество «{Product.Name}»");
        var price = string.IsNullOrWhiteSpace(PriceText)
            ? null
            : (long?)Money.Parse(PriceText, $"Цена «{Product.Name}»");

        // Коды передаём только для маркированного товара.
        return new PartLineData(Id, Product.Id, quantity, price, PriceIsManual)
            {Codes = IsMarked ? Codes : null};
    }

    partial void OnQuantityTextChanged(string value) => Changed?.Invoke();

    partial void OnPriceTextChanged(string value)
    {
        if (!_loading)
            PriceIsManual = true;                  // поле тронули вручную — такая цена и сохранится
        Changed?.Invoke();
    }

    private readonly bool _loading;                // пока конструктор заполняет поля, цену ручной не считаем
}
