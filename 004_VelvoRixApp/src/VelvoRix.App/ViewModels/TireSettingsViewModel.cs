/*
 * Backs the tire storage settings screen. LoadAsync reads the saved settings from the storage
 * service and turns every number into text for editable rows. The add and remove commands change
 * the price and rack collections in place. Save parses all that text back, hands one new settings
 * record to the service, then reloads. Any ServiceException raised while saving is caught and
 * shown in Status instead of escaping.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using VelvoRix.Services;
using VelvoRix.Services.Tires;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Настройки хранения шин: режим (сезоны / месяцы), таблица ставок просрочки, склады, дефолт месяцев.</summary>
public partial class TireSettingsViewModel : ObservableObject
{
    private readonly TireStorageService _tires;

    public TireSettingsViewModel(TireStorageService tires)
    {
        _tires = tires;
        // Enumerable.Range(2, 10) yields the numbers 2 through 11, so the list holds ten entries,
        // each named by TireSettings.Month.
        MonthItems = Enumerable.Range(2, 10).Select(m => new MonthItem(m, TireSettings.Month(m))).ToList();
        Steps =
        [
            new StepItem(TireOverdueStep.Month, "за каждый начатый месяц"),
            new StepItem(TireOverdueStep.Week, "за каждую начатую неделю"),
            new StepItem(TireOverdueStep.Day, "за каждый день")
        ];
        // Assigning the backing fields directly raises no change notifications during
        // construction. These defaults stay on screen until LoadAsync overwrites them. Step keeps
        // the enum's default value.
        _bySeasons = true;
        _summerFrom = 5;
        _summerTo = 10;
        _defaultMonths = "6";
    }

    public IReadOnlyList<MonthItem> MonthItems { get; }
    public IReadOnlyList<StepItem> Steps { get; }

    /// <summary>
    /// ByMonths and PriceHeader are both computed from BySeasons, so they are notified too. Without
    /// this, bound views would keep showing stale values after a mode switch.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ByMonths), nameof(PriceHeader))]
    private bool _bySeasons;
    /// <summary>
    /// This is the inverse of BySeasons, so a view can bind to either choice. Setting ByMonths to
    /// true sets BySeasons to false.
    /// </summary>
    public bool ByMonths { get => !BySeasons; set => BySeasons = !value; }
    /// <summary>Заголовок колонки цен: «за сезон» / «за месяц».</summary>
    public string PriceHeader => BySeasons ? "за сезон" : "за месяц";

    [ObservableProperty] private int _summerFrom;
    [ObservableProperty] private int _summerTo;
    [ObservableProperty] private string _defaultMonths;
    [ObservableProperty] private TireOverdueStep _step;

    public ObservableCollection<PriceRow> Prices { get; } = [];
    public ObservableCollection<RackRow> Racks { get; } = [];

    [ObservableProperty] private string? _status;

    public string CatalogText =>
        "Большинство моделей шин уже содержатся в каталоге. Чего в нём нет — впишите при приёме вручную: в следующий раз предложится.";

    public async Task LoadAsync()
    {
        var settings = await _tires.GetSettingsAsync();
        BySeasons = settings.Mode == TireStorageMode.Seasons;
        SummerFrom = settings.SummerFrom;
        SummerTo = settings.SummerTo;
        DefaultMonths = settings.DefaultMonths.ToString(CultureInfo.InvariantCulture);
        Step = settings.Step;

        // The collections are cleared before refilling, so repeated loads, including the one after
        // Save, do not duplicate rows.
        Prices.Clear();
        foreach (var price in settings.Prices)
            Prices.Add(new PriceRow
            {
                From = price.DiameterFrom.ToString(CultureInfo.InvariantCulture),
                To = price.DiameterTo.ToString(CultureInfo.InvariantCulture),
                WithoutRims = Money.ToInput(price.WithoutRims),
                OnRims = Money.ToInput(price.OnRims),
                OverdueWithoutRims = Money.ToInput(price.OverdueWithoutRims),
                OverdueOnRims = Money.ToInput(price.OverdueOnRims)
            });

        Racks.Clear();
        foreach (var rack in settings.Racks)
            Racks.Add(new RackRow
            {
                Name = rack.Name,
                Shelves = rack.Shelves.ToString(CultureInfo.InvariantCulture),
                Places = rack.Places.ToString(CultureInfo.InvariantCulture)
            });
    }

    [RelayCommand]
    private void AddPrice() => Prices.Add(new PriceRow());

    [RelayCommand]
    private void RemovePrice(PriceRow? row)
    {
        if (row != null)
            Prices.Remove(row);
    }

    [RelayCommand]
    private void AddRack() => Racks.Add(new RackRow { Name = ((char)('А' + Racks.Count)).ToString(), Shelves = "4", Places = "10" });

    [RelayCommand]
    private void RemoveRack(RackRow? row)
    {
        if (row != null)
            Racks.Remove(row);
    }

    [RelayCommand]
    private async Task Save()
    {
        try
        {
            // ToList forces parsing right away, so the first malformed field throws before
            // SaveSettingsAsync is reached. Its label appears in the error message.
            var prices = Prices.Select(p => new TirePrice(
                Int(p.From, "Диаметр «от»"),
                Int(p.To, "Диаметр «до»"),
                Money.Parse(p.WithoutRims, "Цена без дисков"),
                Money.Parse(p.OnRims, "Цена на дисках"),
                Money.Parse(p.OverdueWithoutRims, "Просрочка без дисков"),
                Money.Parse(p.OverdueOnRims, "Просрочка на дисках"))).ToList();
            var racks = Racks.Select(r => new TireRack(r.Name, Int(r.Shelves, "Полок"), Int(r.Places, "Мест на полке"))).ToList();
            // The mode maps to Seasons when BySeasons is set and to Days otherwise.
            await _tires.SaveSettingsAsync(new TireSettings(
                BySeasons ? TireStorageMode.Seasons : TireStorageMode.Days,
                SummerFrom, SummerTo,
                Int(DefaultMonths, "Месяцев по умолчанию"),
                Step, prices, racks));
            // Reloading replaces the rows with the values as the service returns them, rather than
            // as typed.
            await LoadAsync();
            Status = "Настройки хранения шин сохранены.";
        }
        catch (ServiceException e)
        {
            Status = e.Message;
        }
    }

    private static int Int(string? text, string field)
    {
        // The text is trimmed and any leading Latin or Cyrillic 'R' is stripped, so "R16" parses
        // as 16. This applies to every field, not only diameters. Null, empty or non-integer text
        // throws a ServiceException naming the field.
        if (!int.TryParse(text?.Trim().TrimStart('R', 'r', 'Р', 'р'), out var value))
            throw new ServiceException($"{field} — целое число.");
        return value;
    }

    /// <summary>Строка таблицы цен: ключ — диаметр диапазоном.</summary>
    public sealed partial class PriceRow : ObservableObject
    {
        /// <summary>
        /// All cells are kept as strings, so partial input can be edited freely. Validation happens
        /// only in Save.
        /// </summary>
        [ObservableProperty] private string _from = "";
        [ObservableProperty] private string _to = "";
        [ObservableProperty] private string _withoutRims = "";
        [ObservableProperty] private string _onRims = "";
        [ObservableProperty] private string _overdueWithoutRims = "";
        [ObservableProperty] private string _overdueOnRims = "";
    }

    public sealed partial class RackRow : ObservableObject
    {
        [ObservableProperty] private string _name = "";
        [ObservableProperty] private string _shelves = "";
        [ObservableProperty] private string _places = "";
    }

    /// <summary>
    /// These pair a value with its display label for the month and overdue-step pickers.
    /// </summary>
    public sealed record MonthItem(int Number, string Name);
    public sealed record StepItem(TireOverdueStep Step, string Name);
}
