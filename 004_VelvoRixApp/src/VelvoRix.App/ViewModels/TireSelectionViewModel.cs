/*
 * Runs a supplier search for tyres or disks and hands the rows the user ticks back to the caller
 * as request items. CreateAsync loads the API suppliers and returns null when there are none. Find
 * checks the entered fields, queries the tyre service, and stores the full result in _all. Filter
 * then narrows _all by season into Rows, both after a search and whenever the season changes.
 * SaveAsync resolves a Product for each ticked row in Rows and sets Chosen, which the dialog reads
 * once it finishes.
 */
using System.Globalization;
using System.Linq;
using VelvoRix.App.Infrastructure;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Suppliers;
using VelvoRix.Services.Tires;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Подбор шин и дисков у поставщика по API: размер/сезон/шипы или диаметр/разболтовка/ET/DIA → список с ценами и остатками.
/// Выбранное отдаётся диалогом обратно: каждая строка становится позицией той же заявки —
/// в ту самую минуту, когда бухгалтер отметил (ТЗ 3.3.6: цена фиксируется в момент добавления).
/// </summary>
public partial class TireSelectionViewModel : EditorViewModel
{
    /// <summary>
    /// Index 0 means no season filter, and Filter relies on that position. The remaining entries
    /// are used as prefixes matched against each row's season text.
    /// </summary>
    public static readonly string[] Seasons = ["любой", "летние", "зимние", "всесезонные"];

    /// <summary>
    /// Find maps these choices by position: index 1 gives true, index 2 gives false, and any other
    /// value gives null.
    /// </summary>
    public static readonly string[] StudsChoices = ["шипы — неважно", "с шипами", "без шипов"];

    private readonly VelvoRix.Services.Tires.TireSupplierService _tires;
    private readonly IClock _clock;
    private readonly string _submit;

    /// <summary>Выбранное — диалог читает по завершении.</summary>
    public System.Collections.Generic.List<(Product Item, long Quantity, long? Price)> Chosen { get; private set; } = [];

    private TireSelectionViewModel(VelvoRix.Services.Tires.TireSupplierService tires, IClock clock,
        List<TireSupplier> suppliers, string? size, string? submit)
    {
        _tires = tires;
        _clock = clock;
        _submit = submit!;
        Suppliers = suppliers;
        // The first supplier is preselected, so a single supplier works without a choice. The list
        // cannot be empty here, because CreateAsync returns null before construction when it is.
        Supplier = suppliers.FirstOrDefault();
        SizeText = size; // уже нормализован выше — без «набора чисел» из заявки
        Status = "Укажите размер и нажмите «Найти».";
    }

    public static async Task<TireSelectionViewModel?> CreateAsync(VelvoRix.Services.Tires.TireSupplierService tires,
        IClock clock, string? size, string? submit)
    {
        var suppliers = await tires.SuppliersAsync();
        if (suppliers.Count == 0)
        {
            Dialogs.Info("Подбор по размеру делает поставщик шин, подключённый по API. Подключите его: "
                + "Справочники → Поставщики → карточка поставщика → «Загрузка заказов по API» "
                + "(что ввести — в справке, «Поставщики по API»).");
            // Callers must handle null, which means the dialog should not open.
            return null;
        }
        // Из заявки приходит сырой набор чисел («205655516») — к запросу идёт только нормализованный.
        return new TireSelectionViewModel(tires, clock, suppliers, TireSizes.Normalize(size) ?? size, submit);
    }

    public override string Title => "Шины и диски у поставщика";
    public override double DialogWidth => 1150;
    public override string SubmitCaption => _submit;

    public List<TireSupplier> Suppliers { get; }
    public bool ManySuppliers => Suppliers.Count > 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTyres))]
    private bool isDisks;

    public bool IsTyres
    {
        get => !IsDisks;
        // Setting IsTyres flips IsDisks. The NotifyPropertyChangedFor attribute on isDisks raises
        // the change notification for IsTyres.
        set => IsDisks = !value;
    }

    [ObservableProperty] private TireSupplier? supplier;
    [ObservableProperty] private string? sizeText;

    [ObservableProperty] private string season = Seasons[0];
    [ObservableProperty] private string studs = StudsChoices[0];

    [ObservableProperty] private string? diskDiameter, diskWidth, diskBolts, diskEt, diskDia;
    [ObservableProperty] private string quantityText = "4";

    [ObservableProperty] private List<TireFoundRow> rows = [];
    [ObservableProperty] private string? status;
    [ObservableProperty] private bool isBusy;

    partial void OnSeasonChanged(string value) => Filter();

    /// <summary>
    /// A quantity is accepted only when TryQty succeeds, the value is positive, and it divides by
    /// 1000. Otherwise the getter throws, so every read of this property validates the field again.
    /// </summary>
    private long Quantity => WorkRow.TryQty(QuantityText, out var quantity) && quantity > 0 && quantity % 1000 == 0
        ? quantity
        : throw new ServiceException("«Сколько» — целое число больше нуля.");

    /// <summary>
    /// Holds the last unfiltered search result. Rows is the season-filtered view of it.
    /// </summary>
    private List<TireFoundRow> _all = [];

    [RelayCommand]
    private async Task Find()
    {
        // Ignores repeated clicks while a request is running.
        if (IsBusy) return;
        Error = null;
        try
        {
            var supplier = Supplier ?? throw new ServiceException("Выберите поставщика.");
            var quantity = Quantity;
            IsBusy = true;
            Status = $"Спрашиваю у «{supplier.Name}»…";

            List<TireFound> found;
            if (IsDisks)
            {
                // Диски не бывают летними/зимними — сезон при поиске дисков не передаём.
                var diameter = Number(DiskDiameter, "Диаметр")
                    ?? throw new ServiceException("Укажите диаметр диска, например 16.");
                int? fasteners = null;
                decimal? pcd = null;
                if (!string.IsNullOrWhiteSpace(DiskBolts))
                {
                    // The Cyrillic letter, "*" and "×" are all turned into "x" before splitting.
                    // For example, "5*114,3" becomes parts "5" and "114,3", which gives fasteners
                    // 5 and pcd 114.3.
                    var parts = DiskBolts!.Trim().ToLowerInvariant()
                        .Replace('х', 'x').Replace('*', 'x').Replace('×', 'x').Split('x', StringSplitOptions.TrimEntries);
                    if (parts.Length != 2 || !int.TryParse(parts[0], out var holes)
                        || Number(parts[1], "Разболтовка") is not { } pcdValue)
                        throw new ServiceException("Разболтовка — как «5x114.3»: число отверстий и диаметр их окружности.");
                    fasteners = holes;
                    pcd = pcdValue;
                }
                var query = new DiskQuery(Number(DiskWidth, "Ширина"), diameter, fasteners, pcd,
                    Number(DiskEt, "ET"), Number(DiskDia, "DIA"));
                (found, _) = await _tires.FindDisksAsync(supplier.Id, query, quantity);
            }
            else
            {
                var parsed = TireSizes.Parts(SizeText)
                    ?? throw new ServiceException("Размер шины — как «205/55 R16» (можно «205 55 16»).");
                // This runs only after Parts succeeds, so an unparsable size stays in the field
                // unchanged.
                SizeText = TireSizes.Normalize(SizeText); // полный вид в поле, не сырая «куча чисел»
                var studsOnly = Studs == StudsChoices[1] ? true : Studs == StudsChoices[2] ? false : (bool?)null;
                var query = new TyreQuery(parsed.Width, parsed.Profile, parsed.Rim, studsOnly);
                (found, _) = await _tires.FindTyresAsync(supplier.Id, query, quantity);
            }

            var today = _clock.Now;
            // Every row from one search receives the same quantity and timestamp.
            _all = found.Select(f => new TireFoundRow(f, quantity, today)).ToList();
            Filter();
        }
        catch (ServiceException ex)
        {
            Error = ex.Message;
            Status = null;
        }
        finally
        {
            // Also runs when Quantity throws before IsBusy was set, which simply leaves IsBusy
            // false.
            IsBusy = false;
        }
    }

    private void Filter()
    {
        var concrete = Seasons.Skip(1).ToList();
        // A row is kept if its season starts with the chosen one, or if it matches none of the
        // concrete seasons. For example, with "зимние" chosen, a row whose season starts with
        // "зимние" stays, a "летние…" row is dropped, and a row with an empty season stays.
        Rows = IsDisks || Season == Seasons[0]
            ? _all
            : _all.Where(r => r.Season.StartsWith(Season, StringComparison.Ordinal)
                              || !concrete.Any(s => r.Season.StartsWith(s, StringComparison.Ordinal))).ToList();
        // The "nothing found" message depends on _all, not Rows, so a season filter that hides
        // every row still reports a count of 0.
        Status = _all.Count == 0
            ? "Ничего не нашлось — проверьте размер (для дисков — уберите лишние условия)."
            : $"Найдено: {Rows.Count}, дешёвые сверху. Цена клиенту — по наценке (Настройки → «Цены и оплата»). Отметьте нужное галочкой.";
    }

    /// <summary>Необязательное положительное число из поля: пустое — null, иначе ошибка с подсказкой.</summary>
    private static decimal? Number(string? text, string what)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // A comma is accepted as the decimal separator, so "114,3" parses as 114.3. Zero and
        // negative values are rejected along with unparsable text.
        if (!decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture,
                out var value) || value <= 0)
            throw new ServiceException($"«{what}» — число, например {(what == "ET" ? "45" : "16")}.");
        return value;
    }

    /// <summary>
    /// Выбранное становится позициями заявки — в момент добавления, по цене из строки найденного.
    /// </summary>
    protected override async System.Threading.Tasks.Task SaveAsync()
    {
        var supplier = Supplier ?? throw new ServiceException("Выберите поставщика.");
        // Only rows still visible after season filtering count, so a ticked row hidden by the
        // current filter is not added.
        var picked = Rows.Where(r => r.Take).ToList();
        if (picked.Count == 0) throw new ServiceException("Отметьте галочкой, что добавить.");
        var quantity = Quantity;
        var chosen = new List<(Product, long, long?)>();
        // Products are resolved one at a time, and all of them get the quantity read at save time.
        foreach (var row in picked)
            chosen.Add((await _tires.ProductForAsync(supplier.Id, row.Found.Item, IsDisks), quantity, row.SalePrice));
        // Chosen is replaced only after every lookup succeeds. If any ProductForAsync call throws,
        // the previous list is kept.
        Chosen = chosen;
    }
}
