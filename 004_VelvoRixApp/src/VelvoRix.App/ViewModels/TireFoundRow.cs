using CommunityToolkit.Mvvm.ComponentModel;
using VelvoRix.Services.Documents;
using VelvoRix.Services.Stock;
using VelvoRix.Services.Tires;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Один размер в результате подбора: где он есть, с какой задержкой и сколько отметить к клиенту.
/// </summary>
public partial class TireFoundRow : ObservableObject
{
    private readonly long _wanted;
    /// <summary>
    /// Fixed at construction, so Term does not shift while the row is shown.
    /// </summary>
    private readonly DateTime _today;

    public TireFoundRow(TireFound found, long quantity, DateTime today)
    {
        _wanted = quantity;
        _today = today;
        Found = found;
    }

    public TireFound Found { get; }

    /// <summary>Название из товара; если его нет — марка и модель.</summary>
    public string Name => string.IsNullOrWhiteSpace(Found.Item.Name)
        ? string.Join(" ", new[] { Found.Item.Brand, Found.Item.Model, Found.Item.Code }.Where(s => !string.IsNullOrWhiteSpace(s)))
        : Found.Item.Name!;

    public string Season => Found.Season;

    public string Place => Found.Best.Place;

    public long Purchase => Found.Best.Price;

    /// <summary>Цена за шину — та же, что будет в счёте: взята на любом складе, продажа не меняется из-за размера.</summary>
    public long SalePrice => Found.SalePrice;

    /// <summary>Когда будет на этом складе: дата и через сколько дней; пусто, если срок неизвестен.</summary>
    public string Term
    {
        get
        {
            var date = Found.Best.Arrives(_today);
            if (date is not { Date: var d })
            {
                return "";
            }
            // Compares calendar days only, so a date on or before today shows as "сегодня" instead
            // of a zero or negative count.
            return d > _today.Date
                ? $"{d:dd.MM} ({Days((d - _today.Date).Days)})"
                : "сегодня";
        }
    }

    /// <summary>
    /// An unknown total still reads as in stock.
    /// </summary>
    public string AvailableText => Found.Available is { } n ? Qty.Format(n) : "есть";

    /// <summary>
    /// Есть, на сколько хватает и откуда добавится остальное — так сотрудник видит, что попросят
    /// подождать, не оформляя заказ клиента задним числом.
    /// </summary>
    public string Note
    {
        get
        {
            // Empty when this warehouse's count is unknown or covers the wanted quantity. With 4
            // wanted, 2 here and 6 in total, the other-warehouses tail is added; with 3 in total
            // it is left off.
            if (Found.Best.Available is not { } mine || mine >= _wanted)
            {
                return "";
            }
            var rest = Found.Available;
            return "на складе только " + Qty.Format(mine)
                 + (rest == null || rest < _wanted ? "" : " — остальное с других складов");
        }
    }

    [ObservableProperty]
    public partial bool Take { get; set; }

    private static string Days(int days) => $"{days} {RuWords.Plural(days, "день", "дня", "дней")}";
}
