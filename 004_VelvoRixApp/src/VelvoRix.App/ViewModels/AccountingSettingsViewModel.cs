/*
 * Backs the screen that exports sales, payments and, when chosen, supplier receipts to
 * 1С:Бухгалтерия as an EnterpriseData XML file. LoadAsync fills the observable fields from the
 * organization and the stored export settings. After that, each field change runs through its
 * generated On…Changed hook into Changed, which refreshes the period caption and saves the
 * settings that Current rebuilds from the fields. Preview shows a summary and warnings for the
 * chosen period. ExportFile asks for a path, writes the file, remembers its folder and opens
 * Explorer on it.
 */
using System.IO;
using System.Collections.ObjectModel;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Accounting;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace VelvoRix.App.ViewModels;

/// <summary>Экспорт в 1С:Бухгалтерию.</summary>
public partial class AccountingSettingsViewModel : ObservableObject, ILoadable
{
    private readonly AccountingExportService _export;
    private readonly OrganizationService _organizations;
    private readonly SettingsService _settings;
    private readonly IClock _clock;
    /// <summary>
    /// Keeps saves from overlapping, since Changed is async void and can be fired again before the
    /// previous SaveSettingsAsync finishes.
    /// </summary>
    private readonly SemaphoreSlim _saving = new(1, 1);

    /// <summary>
    /// Set while LoadAsync copies stored values into the fields, so the change hooks don't save
    /// half-loaded settings back.
    /// </summary>
    private bool _loading;

    [ObservableProperty] private bool _isPrivate;

    // Период.
    [ObservableProperty] private bool _lastMonth = true;
    [ObservableProperty] private bool _thisMonth;
    [ObservableProperty] private bool _lastQuarter;
    [ObservableProperty] private bool _thisQuarter;
    [ObservableProperty] private bool _custom;
    /// <summary>
    /// LoadAsync fills these with the resolved dates of whatever period is stored, but Current
    /// keeps them only when Custom is on.
    /// </summary>
    [ObservableProperty] private DateTime? _from;
    [ObservableProperty] private DateTime? _to;
    [ObservableProperty] private string _periodText = "";

    // Покупатели в розницу.
    [ObservableProperty] private bool _retailBuyer = true;
    [ObservableProperty] private bool _eachPerson;

    // Способы оплаты.
    [ObservableProperty] private bool _cash = true;
    [ObservableProperty] private bool _card = true;
    [ObservableProperty] private bool _bank;
    [ObservableProperty] private bool _transfer;

    // Приходы от поставщиков.
    [ObservableProperty] private bool _receipts;

    // Версия формата «1.21» подходит почти всем.
    [ObservableProperty] private string _formatVersion = "1.21";

    /// <summary>
    /// Offers one choice per EnterpriseData.Versions entry; only "1.21" gets the recommended
    /// caption, and every other version gets the alternative one.
    /// </summary>
    public IReadOnlyList<FormatChoice> Formats { get; } = EnterpriseData.Versions
        .Select(v => new FormatChoice(v, v == "1.21"
            ? $"EnterpriseData {v} — 1С:Бухгалтерия, обновлённая с декабря 2025 года (подходит почти всем)"
            : $"EnterpriseData {v} — 1С:Бухгалтерия, обновлённая с осени 2026 года (если бухгалтер попросит)"))
        .ToList();

    [ObservableProperty] private string? _summary;
    /// <summary>
    /// Cleared and refilled rather than replaced, so bindings keep the same collection instance.
    /// </summary>
    public ObservableCollection<string> Warnings { get; } = [];
    [ObservableProperty] private string? _error;

    public AccountingSettingsViewModel(
        AccountingExportService export,
        OrganizationService organizations,
        SettingsService settingsStore,
        IClock clock)
    {
        _export = export;
        _organizations = organizations;
        _settings = settingsStore;
        _clock = clock;
    }

    public async Task LoadAsync()
    {
        _loading = true;
        try
        {
            Organization? org = await _organizations.GetAsync();
            // A missing organization counts as not private.
            IsPrivate = org?.IsPrivate ?? false;

            AccountingExportSettings settings = await _export.SettingsAsync();

            LastMonth    = settings.Period == ExportPeriodKind.LastMonth;
            ThisMonth    = settings.Period == ExportPeriodKind.CurrentMonth;
            LastQuarter  = settings.Period == ExportPeriodKind.LastQuarter;
            ThisQuarter  = settings.Period == ExportPeriodKind.CurrentQuarter;
            Custom       = settings.Period == ExportPeriodKind.Arbitrary;
            (DateTime from, DateTime to) = settings.Dates(_clock.Now.Date);
            From = from;
            To   = to;

            // If the stored value is neither option, both flags stay false, and Current then
            // treats that as NotIndividuals.
            RetailBuyer = settings.Persons == PersonBuyers.NotIndividuals;
            EachPerson  = settings.Persons == PersonBuyers.Individuals;

            Cash     = settings.Cash;
            Card     = settings.Card;
            Bank     = settings.Bank;
            Transfer = settings.Transfer;

            Receipts = settings.Receipts;

            FormatVersion = settings.FormatVersion;

            Summary = null;
            Warnings.Clear();
            Error = null;
        }
        finally
        {
            // Reset in finally so a failed load doesn't leave every later change silently unsaved.
            _loading = false;
        }

        // Run after the flag drops, because Changed skipped the caption refresh during loading.
        ShowPeriod();
    }

    /// <summary>
    /// Rebuilds settings from the fields. The period flags are checked in the order ThisMonth,
    /// LastQuarter, ThisQuarter, Custom, and anything else, including all flags off, means
    /// LastMonth. From and To are kept only for Custom and cut to the date.
    /// </summary>
    private AccountingExportSettings Current => new()
    {
        Period = ThisMonth ? ExportPeriodKind.CurrentMonth :
                 LastQuarter ? ExportPeriodKind.LastQuarter :
                 ThisQuarter ? ExportPeriodKind.CurrentQuarter :
                 Custom ? ExportPeriodKind.Arbitrary :
                          ExportPeriodKind.LastMonth,
        From = Custom ? From?.Date : null,
        To = Custom ? To?.Date : null,
        Persons = EachPerson ? PersonBuyers.Individuals : PersonBuyers.NotIndividuals,
        Cash = Cash,
        Card = Card,
        Bank = Bank,
        Transfer = Transfer,
        Receipts = Receipts,
        FormatVersion = FormatVersion,
    };

    /// <summary>
    /// Makes the five period flags act as a radio group. Only a flag turning on matters: it clears
    /// the other four, whose hooks then return early with value false, so one pick saves once.
    /// </summary>
    private void PickedPeriod(bool on, string chosen)
    {
        if (!on) return;

        LastMonth   = chosen == nameof(LastMonth);
        ThisMonth   = chosen == nameof(ThisMonth);
        LastQuarter = chosen == nameof(LastQuarter);
        ThisQuarter = chosen == nameof(ThisQuarter);
        Custom      = chosen == nameof(Custom);

        Changed();
    }

    /// <summary>
    /// For the two buyer options, only the option turning on saves, so switching between them
    /// causes a single save instead of two.
    /// </summary>
    private void Picked(bool on)
    {
        if (on) Changed();
    }

    partial void OnLastMonthChanged(bool value) => PickedPeriod(value, nameof(LastMonth));
    partial void OnThisMonthChanged(bool value) => PickedPeriod(value, nameof(ThisMonth));
    partial void OnLastQuarterChanged(bool value) => PickedPeriod(value, nameof(LastQuarter));
    partial void OnThisQuarterChanged(bool value) => PickedPeriod(value, nameof(ThisQuarter));
    partial void OnCustomChanged(bool value) => PickedPeriod(value, nameof(Custom));

    partial void OnFromChanged(DateTime? value) => Changed();
    partial void OnToChanged(DateTime? value) => Changed();

    /// <summary>
    /// Setting RetailBuyer true clears EachPerson. That hook gets false, skips its own clearing and
    /// saving, and then this one saves once.
    /// </summary>
    partial void OnRetailBuyerChanged(bool value)
    {
        if (value) EachPerson = false;
        Picked(value);
    }

    partial void OnEachPersonChanged(bool value)
    {
        if (value) RetailBuyer = false;
        Picked(value);
    }

    /// <summary>
    /// Unlike the radio groups, these checkboxes save both when ticked and when cleared.
    /// </summary>
    partial void OnCashChanged(bool value) => Changed();
    partial void OnCardChanged(bool value) => Changed();
    partial void OnBankChanged(bool value) => Changed();
    partial void OnTransferChanged(bool value) => Changed();
    partial void OnReceiptsChanged(bool value) => Changed();
    partial void OnFormatVersionChanged(string value) => Changed();

    /// <summary>
    /// Async void so the synchronous property hooks can start it.
    /// </summary>
    private async void Changed()
    {
        if (_loading) return;

        ShowPeriod();

        // The summary and warnings describe the previous settings, so they are dropped as soon as
        // anything changes.
        Summary = null;
        Warnings.Clear();

        await _saving.WaitAsync();
        try
        {
            // Cleared only once this save holds the semaphore, so the error shown belongs to the
            // latest save.
            Error = null;
            await _export.SaveSettingsAsync(Current);
        }
        catch (ServiceException e)
        {
            Error = e.Message;
        }
        finally
        {
            _saving.Release();
        }
    }

    private void ShowPeriod()
    {
        AccountingExportSettings settings = Current;

        // A custom period without both dates shows a prompt instead of resolving dates.
        if (settings.Period == ExportPeriodKind.Arbitrary && (From is null || To is null))
        {
            PeriodText = "Выберите даты «с» и «по».";
            return;
        }

        (DateTime from, DateTime to) = settings.Dates(_clock.Now.Date);

        // The quarter number comes from the first month. For example, a start in August gives (8 −
        // 1) / 3 + 1 = 3. A custom period gets no title.
        string title = settings.Period switch
        {
            ExportPeriodKind.LastMonth or ExportPeriodKind.CurrentMonth => $"{RuDates.MonthTitle(from)}: ",
            ExportPeriodKind.LastQuarter or ExportPeriodKind.CurrentQuarter => $"{(from.Month - 1) / 3 + 1} квартал {from.Year}: ",
            _ => "",
        };

        PeriodText = $"{title}с {from:dd.MM.yyyy} по {to:dd.MM.yyyy}";
    }

    [RelayCommand]
    private async Task Preview()
    {
        Error = null;
        Summary = null;
        Warnings.Clear();

        try
        {
            AccountingExportSettings settings = Current;
            (DateTime from, DateTime to) = settings.Dates(_clock.Now.Date);

            // Errors raised while building appear in Error, and the summary stays empty.
            AccountingExport data = await _export.BuildAsync(from, to, settings, true);

            Summary = Describe(data);
            foreach (string w in data.Warnings) Warnings.Add(w);
        }
        catch (ServiceException e)
        {
            Error = e.Message;
        }
    }

    [RelayCommand]
    private async Task ExportFile()
    {
        // Earlier results are cleared before anything else, so a cancelled dialog leaves an empty
        // panel.
        Error = null;
        Summary = null;
        Warnings.Clear();

        AccountingExportSettings settings = Current;

        // Checked before the dialog opens, so the user isn't asked for a file name when the range
        // is incomplete.
        if (settings.Period == ExportPeriodKind.Arbitrary && (From is null || To is null))
        {
            Error = "Выберите даты «с» и «по».";
            return;
        }

        (DateTime from, DateTime to) = settings.Dates(_clock.Now.Date);

        // Stores the last used folder under this key. The dialog falls back to My Documents when
        // it is empty or no longer exists.
        string folder = await _settings.GetAsync("Accounting.Folder");

        var dialog = new SaveFileDialog
        {
            Title = "Файл для 1С:Бухгалтерии",
            Filter = "Файл для 1С (*.xml)|*.xml",
            FileName = $"Для 1С с {from:dd.MM.yyyy} по {to:dd.MM.yyyy}.xml",
            InitialDirectory = !string.IsNullOrEmpty(folder) && Directory.Exists(folder)
                ? folder
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };

        // A cancelled dialog exports nothing.
        if (dialog.ShowDialog() != true) return;

        try
        {
            (AccountingExport data, EnterpriseDataFile file) =
                await _export.FileAsync(from, to, settings);

            // File.Create overwrites an existing file. The using block closes the stream before
            // the folder is saved and Explorer opens it.
            using (FileStream stream = File.Create(dialog.FileName))
                file.Save(stream);

            // The folder is remembered only after the file was written successfully.
            await _settings.SetAsync("Accounting.Folder", Path.GetDirectoryName(dialog.FileName));

            Summary = Describe(data) + Environment.NewLine + Environment.NewLine +
                      $"Файл сохранён: {dialog.FileName}" + Environment.NewLine +
                      "Бухгалтер загружает его в 1С: Администрирование → Синхронизация данных → «Загрузка данных EnterpriseData». " +
                      "Документы приходят непроведёнными — бухгалтер проверяет и проводит их сам.";

            // Combines warnings from building the export with the entries the file reports as
            // skipped.
            foreach (string w in data.Warnings.Concat(file.Skipped)) Warnings.Add(w);

            // Opens Explorer with the saved file selected.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{dialog.FileName}\"")
            {
                UseShellExecute = true,
            });
        }
        catch (ServiceException e)
        {
            Error = e.Message;
        }
        catch (IOException e)
        {
            // IOException from creating or writing the file is shown with a prefix instead of
            // escaping the command.
            Error = $"Не удалось записать файл: {e.Message}";
        }
    }

    /// <summary>
    /// Builds the multi-line text for the summary panel. An empty export gives one sentence for the
    /// range. Otherwise it lists sales count and gross total, adds VAT unless VatMode is None, then
    /// payments summed per channel in enum order, receipts when there are any, and counts of
    /// parties and items.
    /// </summary>
    private static string Describe(AccountingExport data)
    {
        if (data.IsEmpty)
            return $"С {data.From:dd.MM.yyyy} по {data.To:dd.MM.yyyy} нет ни реализаций, ни оплат.";

        var lines = new List<string>();

        lines.Add($"Реализаций: {data.Sales.Count} на {Money.FormatRub(data.Sales.Sum(s => s.GrossTotal))}" +
                  (data.Vat == VatMode.None ? " (без НДС)" : $", НДС {Money.FormatRub(data.Sales.Sum(s => s.VatTotal))}"));

        if (data.Payments.Count > 0)
        {
            IEnumerable<string> byChannel = data.Payments
                .GroupBy(p => p.Channel)
                .OrderBy(g => g.Key)
                .Select(g => $"{Caption(g.Key)} — {Money.FormatRub(g.Sum(p => p.Amount))}");

            lines.Add($"Оплат: {data.Payments.Count} ({string.Join(", ", byChannel)})");
        }

        if (data.Receipts.Count > 0)
            lines.Add($"Приходов от поставщиков: {data.Receipts.Count} на {Money.FormatRub(data.Receipts.Sum(r => r.Total))}");

        lines.Add($"Контрагентов: {data.Parties.Count()}, номенклатуры: {data.Items.Count()}");

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Any type other than Cash, Card or Bank is shown as transfers.
    /// </summary>
    private static string Caption(CashAccountType type) => type switch
    {
        CashAccountType.Cash => "наличные",
        CashAccountType.Card => "терминал",
        CashAccountType.Bank => "расчётный счёт",
        _ => "переводы",
    };
}
