/*
 * Holds the view models for a tabbed settings screen. The shell view model owns fourteen section
 * view models and chooses one by tab index. The requisites tab is loaded up front; other tabs load
 * when first selected, and the indices of loaded form tabs are kept in a set. Before the screen is
 * left, each of those forms is compared with a copy loaded from the service to find unsaved edits.
 * The salary and norm-hour sections keep the last saved value to decide what to write, and the
 * theme section ignores the change events its own loading raises.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

using Microsoft.Extensions.DependencyInjection;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VelvoRix.App.ViewModels;

public partial class SalarySettingsViewModel(VelvoRix.Services.SalaryPeriodsService periods, VelvoRix.Data.IClock clock) : ObservableObject, ILoadable
{
    private VelvoRix.Services.SalaryPeriodsService _periods = periods;
    /// <summary>
    /// The last periods read from the service, or Default until LoadAsync runs. Save compares the
    /// editor's periods against this value to skip a write when nothing changed.
    /// </summary>
    private VelvoRix.Services.SalaryPeriods _saved = VelvoRix.Services.SalaryPeriods.Default;

    /// <summary>
    /// Built once, using the clock's time at construction. Later loads replace the editor's
    /// contents instead of creating a new editor.
    /// </summary>
    public SalaryPeriodsEditor Salary { get; } = new(clock.Now);

    [ObservableProperty]
    public partial string? Error { get; set; }

    [ObservableProperty]
    public partial string? Status { get; set; }

    public async Task LoadAsync()
    {
        _saved = await _periods.GetAsync();
        Salary.Load(_saved);
        // Only Error is cleared. Save calls this method and then sets Status, so its message is
        // not wiped.
        Error = null;
    }

    [RelayCommand]
    private async Task Save()
    {
        Status = null;
        Error = null;
        // A ServiceException thrown anywhere in this block goes to Error, and Status stays empty.
        try
        {
            var periods = Salary.ToPeriods();
            DateTime? since = null;
            // When the periods equal the saved ones, SaveAsync is not called and since stays null,
            // so the status has no date part.
            if (periods != _saved)
            {
                since = await _periods.SaveAsync(periods);
            }
            // Reloading refreshes _saved as well as the editor. A second Save without edits then
            // compares equal and writes nothing.
            await LoadAsync();
            Status = "Сохранено." +
                     (since is { } day ? $" Новые месяцы оклада и плана — с {day:dd.MM.yyyy}: что начислено раньше, считается по-старому." : "");
        }
        catch (VelvoRix.Services.ServiceException exception)
        {
            Error = exception.Message;
        }
    }

    [RelayCommand]
    private static void OpenPositions()
    {
        // The static default weak-reference messenger carries the request to open the references
        // page on its positions tab. No instance state is used, so the method can be static.
        WeakReferenceMessenger.Default.Send(new NavigateMessage("Справочники", ReferencesPageViewModel.PositionsTab));
    }
}

/// <summary>Оболочка «Настроек»: вкладки идут в том порядке, в каком они встречаются сотруднику, а не по важности.</summary>
public partial class SettingsPageViewModel : ObservableObject, ILoadable, ITabbedPage, INavigationTarget
{
    /// <summary>
    /// Each constant is also an index into Sections, so the fifteen values 0–14 must keep the same
    /// order as that array.
    /// </summary>
    public const int RequisitesTab = 0;
    public const int WorkingHoursTab = 1;
    public const int PricesTab = 2;
    public const int SalaryTab = 3;
    public const int PrintTab = 4;
    public const int ServerTab = 5;
    public const int PhoneTab = 6;
    public const int AddonsTab = 7;
    public const int AccountingTab = 8;
    public const int BackupTab = 9;
    public const int RecycleBinTab = 10;
    public const int AppearanceTab = 11;
    public const int UpdatesTab = 12;
    public const int LicenseTab = 13;
    public const int HelpTab = 14;

    /// <summary>Названия и пояснения к вкладкам — в одном порядке с их номерами.</summary>
    private static readonly (string Title, string Note)[] Sections =
    [
        ("Сервис и реквизиты", "Название, ИНН, адрес и банк — для документов; с какой техникой работает сервис."),
        ("Рабочее время и посты", "Часы работы по дням недели и посты «Записи»."),
        ("Цены и оплата", "Как считаются работы и запчасти и какими способами платят клиенты."),
        ("Зарплата", "Когда платим и за какой месяц считаем оклад и план мастера."),
        ("Документы и печать", "Логотип и условия на заказ-наряде, копии при печати, номер первого наряда."),
        ("Несколько компьютеров", "Одна база на всех: основной компьютер сервиса и те, что к нему подключаются."),
        ("Телефон приёмки", "Звонки и снимки с телефона, привязанного к этому компьютеру."),
        ("Дополнения", "Платные дополнения и ИИ-помощник: что дают и как настроены."),
        ("Выгрузка в 1С", "Файл для бухгалтерии: продажи, поступления и деньги за период."),
        ("Резервные копии", "Копии базы на этом компьютере и куда ещё они уходят."),
        ("Корзина", "Удалённое — здесь: его можно вернуть."),
        ("Оформление", "Светлая или тёмная тема — или как в Windows."),
        ("Обновления", "Новые версии программы: проверка и установка."),
        ("Лицензия", "Лицензия, дополнения и ключ."),
        ("Справка и поддержка", "Справка, обучение и вопрос разработчику."),
    ];

    /// <summary>
    /// Indices of form tabs (those FormOf returns) loaded since the last reset. Only these are
    /// checked for unsaved edits, and only these are protected from being reloaded over the user's
    /// input.
    /// </summary>
    private readonly HashSet<int> _forms = [];

    public SettingsPageViewModel(
        RequisitesSettingsViewModel requisites, WorkingHoursSettingsViewModel workingHours,
        PricesSettingsViewModel prices, SalarySettingsViewModel salary, PrintSettingsViewModel print,
        ServerSettingsViewModel server, PhoneSettingsViewModel phone, AddonsSettingsViewModel addons,
        AccountingSettingsViewModel accounting, BackupSettingsViewModel backup, RecycleBinViewModel recycleBin,
        AppearanceSettingsViewModel appearance, UpdateSettingsViewModel updates, LicenseSettingsViewModel license)
    {
        Requisites = requisites;
        WorkingHours = workingHours;
        Prices = prices;
        Salary = salary;
        Print = print;
        Server = server;
        Phone = phone;
        Addons = addons;
        Accounting = accounting;
        Backup = backup;
        RecycleBin = recycleBin;
        Appearance = appearance;
        Updates = updates;
        License = license;
    }

    public RequisitesSettingsViewModel Requisites { get; }

    public WorkingHoursSettingsViewModel WorkingHours { get; }

    public PricesSettingsViewModel Prices { get; }

    public SalarySettingsViewModel Salary { get; }

    public PrintSettingsViewModel Print { get; }

    public ServerSettingsViewModel Server { get; }

    public PhoneSettingsViewModel Phone { get; }

    public AddonsSettingsViewModel Addons { get; }

    public AccountingSettingsViewModel Accounting { get; }

    public BackupSettingsViewModel Backup { get; }

    public RecycleBinViewModel RecycleBin { get; }

    public AppearanceSettingsViewModel Appearance { get; }

    public UpdateSettingsViewModel Updates { get; }

    public LicenseSettingsViewModel License { get; }

    /// <summary>С какой вкладки открыть «Настройки»: по умолчанию — с реквизитов сервиса.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Current), nameof(SectionTitle), nameof(SectionNote))]
    public partial int SelectedTabIndex { get; set; }

    /// <summary>Заголовок открытого раздела.</summary>
    public string SectionTitle => Sections[Math.Clamp(SelectedTabIndex, 0, Sections.Length - 1)].Title;

    /// <summary>Подпись под заголовком раздела.</summary>
    public string SectionNote => Sections[Math.Clamp(SelectedTabIndex, 0, Sections.Length - 1)].Note;

    /// <summary>
    /// Вкладка на полную высоту: сетки цен, зарплат и резервных копий сами прокручиваются.
    /// </summary>
    public object? Current => SelectedTabIndex switch
    {
        PricesTab => Prices,
        SalaryTab => Salary,
        BackupTab => Backup,
        _ => null
    };

    public async Task LoadAsync()
    {
        // Clearing the set makes every form tab count as unopened, so each one will load again
        // from the service when it is selected.
        _forms.Clear();

        // Вкладки тянутся по мере открытия; первая — всегда снимок.
        await Requisites.LoadAsync();
        _forms.Add(RequisitesTab);
        if (SelectedTabIndex != RequisitesTab)
        {
            // ReloadTab is async void and is not awaited, so LoadAsync can finish before the
            // selected tab has loaded.
            ReloadTab(SelectedTabIndex);
        }
    }

    /// <summary>
    /// The navigation target is ignored; opening the screen always performs a full load.
    /// </summary>
    public Task OpenAsync(object? target) => LoadAsync();

    /// <summary>Форма, которая стоит на вкладке сейчас, или null.</summary>
    private ILoadable? FormOf(int index) => index switch
    {
        RequisitesTab => Requisites,
        WorkingHoursTab => WorkingHours,
        PricesTab => Prices,
        SalaryTab => Salary,
        PrintTab => Print,
        _ => null
    };

    /// <summary>
    /// Правда — то, что сохранено в базе: только её и спрашиваем.
    /// Уйти можно, если на вкладке ничего не меняли или пользователь сказал «не сохранять».
    /// </summary>
    public async Task<bool> CanLeaveAsync()
    {
        var unsaved = new List<int>();
        // The indices are walked in ascending order, so the names list follows tab order and
        // unsaved[0] is the lowest-numbered unsaved tab.
        foreach (var index in _forms.Order())
        {
            try
            {
                ILoadable? shown = FormOf(index);
                if (shown is null)
                {
                    continue;
                }

                // A form of the same concrete type is taken from the container and loaded from the
                // service. Its FormPrint is then compared with that of the form on screen, and a
                // difference marks the tab unsaved.
                ILoadable saved = (ILoadable)App.Services!.GetRequiredService(shown.GetType());
                await saved.LoadAsync();
                if (FormPrint.Of(shown) != FormPrint.Of(saved))
                {
                    unsaved.Add(index);
                }
            }
            catch (Exception exception) when (exception is VelvoRix.Services.ServiceException or InvalidOperationException || VelvoRix.Data.AppDbContext.IsSerializationFailure(exception))
            {
                // Проверить не вышло — остаётся как было: лучше не спросить, чем выгнать из-за сбоя.
            }
        }
        if (unsaved.Count == 0)
        {
            return true;
        }

        var names = string.Join(", ", unsaved.Select(index => $"«{Sections[index].Title}»"));
        // Choose returns the index of the pressed button, and 0 is "return and save".
        if (Dialogs.Choose(
            $"В «Настройках» есть несохранённые изменения: {names}.",
            "Вернуться и сохранить", "Не сохранять") == 0)
        {
            // This tab is already in _forms, so ReloadTab returns early and the user's edits stay
            // on screen.
            SelectedTabIndex = unsaved[0];
            return false;
        }

        // With the set emptied, reopening a discarded tab reloads it from the service instead of
        // showing the abandoned edits.
        _forms.Clear();
        return true;
    }

    /// <summary>
    /// На вкладке, которую открывают впервые, сначала берут то, что сохранено:
    /// иначе она показала бы последний снимок, взятый когда-то давно.
    /// </summary>
    private async void ReloadTab(int index)
    {
        // A form tab loads only on its first selection since the last reset; later selections
        // return here and keep the edits. Non-form tabs such as server or backup load on every
        // selection.
        ILoadable? form = FormOf(index);
        if (form is not null && !_forms.Add(index))
        {
            return;
        }

        // RequisitesTab and HelpTab map to null, so selecting them loads nothing here. Requisites
        // are loaded only by LoadAsync.
        ILoadable? target = index switch
        {
            WorkingHoursTab => WorkingHours,
            PricesTab => Prices,
            SalaryTab => Salary,
            PrintTab => Print,
            ServerTab => Server,
            PhoneTab => Phone,
            AddonsTab => Addons,
            AccountingTab => Accounting,
            BackupTab => Backup,
            RecycleBinTab => RecycleBin,
            AppearanceTab => Appearance,
            UpdatesTab => Updates,
            LicenseTab => License,
            _ => null
        };
        if (target is not null)
        {
            await target.LoadAsync();
        }
    }

    /// <summary>
    /// Every change to the selected tab passes through ReloadTab, including the change made by
    /// CanLeaveAsync.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value) => ReloadTab(value);
}

/// <summary>«Настройки → Прайс работ → Нормо-часы»: работа считается по цене или по нормо-часу.</summary>
public partial class NormHoursSettingsViewModel(VelvoRix.Services.NormHoursService normHours) : ObservableObject, ILoadable
{
    private VelvoRix.Services.NormHoursService _normHours = normHours;
    /// <summary>
    /// Until LoadAsync runs, the saved state reads as price-based with rate 0. Under that state,
    /// choosing prices changes nothing, and choosing hours would open the conversion dialog.
    /// </summary>
    private VelvoRix.Services.NormHoursSettings _saved = new(false, 0);

    [ObservableProperty]
    public partial bool ByPrices { get; set; } = true;

    [ObservableProperty]
    public partial bool ByHours { get; set; }

    [ObservableProperty]
    public partial string HourRate { get; set; } = "";

    [ObservableProperty]
    public partial string? Error { get; set; }

    [ObservableProperty]
    public partial string? Status { get; set; }

    public async Task LoadAsync()
    {
        _saved = await _normHours.GetAsync();
        ByHours = _saved.ByHours;
        ByPrices = !_saved.ByHours;
        // A rate of 0 or less shows an empty field instead of "0".
        HourRate = _saved.HourRate > 0 ? VelvoRix.Services.Money.ToInput(_saved.HourRate) : "";
        Error = null;
    }

    [RelayCommand]
    private async Task Save()
    {
        Status = null;
        Error = null;
        try
        {
            var done = await ApplyAsync();
            // Null means the user cancelled a dialog. Nothing is reloaded, so the radio choice and
            // rate typed by the user remain as they are.
            if (done is null)
            {
                return;
            }
            await LoadAsync();
            // An empty result means nothing had to change; it is reported as a plain "Saved."
            Status = done.Length > 0 ? done : "Сохранено.";
        }
        catch (VelvoRix.Services.ServiceException exception)
        {
            Error = exception.Message;
        }
    }

    /// <summary>
    /// Применяет выбранную схему работ: по ценам или по нормо-часу. Возвращает итог — null, если перешли
    /// и отказались, пустой текст, если менять ничего не пришлось.
    /// </summary>
    public async Task<string?> ApplyAsync()
    {
        string? done = null;
        // Switching back to prices happens only when the saved scheme is by hours. Positions paid
        // per norm-hour are listed in the confirmation, and the extra text is empty when there are
        // none.
        if (ByPrices && _saved.ByHours)
        {
            var hourly = await _normHours.HourPositionsAsync();
            var extra = hourly.Count == 0 ? ""
                : "\n\nДолжности «За нормо-час» (" + string.Join(", ", hourly) + ") по новым нарядам ничего не получат — смените им схему оплаты: Справочники → Должности.";
            if (!Dialogs.Confirm("Считать работы по ценам?\n\nРаботы останутся с теми ценами, что сейчас в прайсе; часы в новых нарядах считаться не будут. Наряды, уже оформленные по часам, не меняются." + extra))
            {
                return null;
            }
            await _normHours.SwitchToPricesAsync();
            done = "Работы считаются по ценам.";
        }
        else if (ByHours)
        {
            var rate = VelvoRix.Services.Money.Parse(HourRate, "Стоимость нормо-часа");
            // Moving from prices to hours goes through a conversion dialog that receives the
            // service, the rate and a preview for that rate. Closing it without confirming returns
            // null.
            if (!_saved.ByHours)
            {
                if (!EditDialog.Open(new NormConversionViewModel(_normHours, rate, await _normHours.PreviewAsync(rate))))
                {
                    return null;
                }
                done = "Работы считаются по нормо-часам: нормы прайса посчитаны из цен.";
            }
            else if (rate != _saved.HourRate)
            {
                if (!Dialogs.Confirm($"Стоимость нормо-часа — {VelvoRix.Services.Money.FormatRub(rate)}?\n\nЦены работ по норме в прайсе пересчитаются (кроме групп со своей стоимостью часа и работ с фиксированной ценой). В нарядах цены остаются, какие были."))
                {
                    return null;
                }
                await _normHours.SetHourRateAsync(rate);
                done = "Стоимость нормо-часа сохранена, цены прайса пересчитаны.";
            }
        }
        // null from the branches means no change was needed, so an empty string is returned; the
        // cancel paths have already returned null.
        return done ?? "";
    }
}

/// <summary>«Настройки → Оформление»: светлая или тёмная тема — или как в Windows.</summary>
public partial class AppearanceSettingsViewModel(VelvoRix.Services.SettingsService settings) : ObservableObject, ILoadable
{
    /// <summary>
    /// True while LoadAsync sets the three flags. Each flag change fires its handler, and this
    /// guard stops those changes from writing the theme back.
    /// </summary>
    private bool _loading;

    [ObservableProperty]
    public partial bool IsLight { get; set; }

    [ObservableProperty]
    public partial bool IsDark { get; set; }

    [ObservableProperty]
    public partial bool IsSystem { get; set; }

    public Task LoadAsync()
    {
        _loading = true;
        IsLight = AppTheme.Choice == ThemeChoice.Light;
        IsDark = AppTheme.Choice == ThemeChoice.Dark;
        IsSystem = AppTheme.Choice == ThemeChoice.System;
        _loading = false;
        return Task.CompletedTask;
    }

    private async void Choose(bool chosen, ThemeChoice choice)
    {
        // Only a flag turning on and naming a different theme triggers a save. The previous option
        // turning off arrives with chosen false and is ignored.
        if (chosen && !_loading && choice != AppTheme.Choice)
        {
            await AppTheme.SetAsync(settings, choice);
        }
    }

    partial void OnIsLightChanged(bool value) => Choose(value, ThemeChoice.Light);

    partial void OnIsDarkChanged(bool value) => Choose(value, ThemeChoice.Dark);

    partial void OnIsSystemChanged(bool value) => Choose(value, ThemeChoice.System);
}
