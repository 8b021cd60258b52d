/*
 * Runs a five-step first-run setup wizard. It holds the form state for every step, validates only
 * the current step when moving forward, and on Finish or SkipRest revalidates steps 1 through N
 * before saving them through the injected services. Step is the central state: changing it raises
 * notifications for every step-derived property the view binds to. LoadAsync fills the requisites,
 * payment accounts, salary periods, cloud folders and backup settings. The _masterAdded and
 * _paymentsShown flags stop repeated saves from adding a second master and stop later visits to
 * step 4 from resetting payment choices. A successful save raises CloseRequested with true.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Первичная настройка: пять шагов.</summary>
public partial class SetupViewModel : ObservableObject
{
    /// <summary>
    /// Services are read in LoadAsync and written in FinishAsync. The per-step checks in Check
    /// never call them.
    /// </summary>
    private readonly OrganizationService _organizations;
    private readonly EmployeeService _employees;
    private readonly NormHoursService _normHours;
    private readonly CarCatalogService _catalog;
    private readonly WorkingHoursService _workingHours;
    private readonly NamedReferenceService<Post> _posts;
    private readonly NamedReferenceService<CashAccount> _accounts;
    private readonly MarkupService _markup;
    private readonly SalaryPeriodsService _salaryPeriods;
    private readonly OrderNumberService _numbers;
    private readonly SettingsService _settings;

    public SetupViewModel(OrganizationService organizations, EmployeeService employees, NormHoursService normHours, CarCatalogService catalog,
        WorkingHoursService workingHours, NamedReferenceService<Post> posts, NamedReferenceService<CashAccount> accounts, MarkupService markup,
        SalaryPeriodsService salaryPeriods, OrderNumberService numbers, SettingsService settings, BackupSettingsViewModel backup, IClock clock)
    {
        _organizations = organizations;
        _employees = employees;
        _normHours = normHours;
        _catalog = catalog;
        _workingHours = workingHours;
        _posts = posts;
        _accounts = accounts;
        _markup = markup;
        _salaryPeriods = salaryPeriods;
        _numbers = numbers;
        _settings = settings;
        // The kind can be chosen here. Requisites.IsPrivate later sets the default master name and
        // whether switchable cash accounts start disabled on step 4.
        Requisites = new RequisitesEditorViewModel { CanChooseKind = true };
        Vehicles = new ServiceVehiclesChoice();
        // WeekDays flattens these three parts into day schedules, and only each working part's
        // first day is checked for open and close times.
        Week = [
            new WeekPart("Будни, пн–пт", [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday]),
            new WeekPart("Суббота", [DayOfWeek.Saturday]),
            new WeekPart("Воскресенье", [DayOfWeek.Sunday])
        ];
        // The editor is seeded with the current time. LoadAsync then loads the stored periods into
        // it.
        Salary = new SalaryPeriodsEditor(clock.Now);
        Backup = backup;
    }

    public RequisitesEditorViewModel Requisites { get; }
    public ServiceVehiclesChoice Vehicles { get; }

    /// <summary>
    /// Next increments Step and Back decrements it, never below 1. The attribute list re-notifies
    /// every property that derives from Step, so adding a new step-based property means adding it
    /// here too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRequisitesStep), nameof(IsMasterStep), nameof(IsWorkStep), nameof(IsMoneyStep), nameof(IsBackupStep),
        nameof(CanGoBack), nameof(IsLastStep), nameof(HasNext), nameof(CanSkipRest), nameof(StepText),
        nameof(StepTitle), nameof(StepNote), nameof(Steps))]
    public partial int Step { get; set; } = 1;

    /// <summary>
    /// Must match the number of entries in StepTitles, because StepTitle indexes that array by Step
    /// - 1.
    /// </summary>
    public const int LastStep = 5;

    /// <summary>Шаги по порядку — карточки слева в мастере.</summary>
    public IReadOnlyList<SetupStepItem> Steps =>
        StepTitles.Select((title, i) => new SetupStepItem(i + 1, title, i + 1 < Step, i + 1 == Step)).ToList();

    /// <summary>Короткое название текущего шага.</summary>
    public string StepTitle => StepTitles[Math.Clamp(Step, 1, LastStep) - 1];

    /// <summary>Пояснение к текущему шагу.</summary>
    public string StepNote => Step switch
    {
        1 => "Эти данные попадут в заказ-наряды и документы. Поля с * обязательны.",
        2 => "Под ним вы будете входить в программу — по PIN.",
        3 => "По этому строится «Запись»: колонки постов и рабочие часы.",
        4 => "Как платят клиенты, наценка на запчасти и когда платим зарплату.",
        _ => "Копии базы делаются каждый день и при закрытии программы. Чтобы не потерять данные вместе с компьютером, пусть они уходят ещё и в облако."
    };

    /// <summary>
    /// Unparsable text counts as 0, and the value is clamped to 0..49 before adding one. For
    /// example, "abc" becomes "1" and "60" becomes "50".
    /// </summary>
    [RelayCommand]
    private void MorePosts() => PostCount = (Math.Clamp(int.TryParse(PostCount, out var х) ? х : 0, 0, 49) + 1).ToString();

    /// <summary>
    /// Unparsable text counts as 0, and the result never goes below 0. For example, "5" becomes "4"
    /// and "" becomes "0".
    /// </summary>
    [RelayCommand]
    private void FewerPosts() => PostCount = Math.Max(0, (int.TryParse(PostCount, out var x) ? x : 0) - 1).ToString();

    public bool IsRequisitesStep => Step == 1;
    public bool IsMasterStep => Step == 2;
    public bool IsWorkStep => Step == 3;
    public bool IsMoneyStep => Step == 4;
    public bool IsBackupStep => Step == 5;
    public bool CanGoBack => Step > 1;
    public bool IsLastStep => Step == LastStep;
    public bool HasNext => Step < LastStep;
    /// <summary>«Дальше всё можно сделать позже» — со шага «Как работает сервис» и до последнего,
    /// где этот же переход оформлен как «Готово».</summary>
    public bool CanSkipRest => Step is >= 3 and < LastStep;

    /// <summary>
    /// Any Step other than 1 to 4 falls to the step 5 text.
    /// </summary>
    public string StepText
    {
        get => Step switch
        {
            1 => $"Шаг 1 из {LastStep}. Кто будет работать в программе — эти данные попадут в заказ-наряды. Поля со звёздочкой обязательны.",
            2 => $"Шаг 2 из {LastStep}. Первый мастер — под ним вы будете входить в программу.",
            3 => $"Шаг 3 из {LastStep}. Как работает сервис — по этому строится «Запись». Поменять можно потом: Настройки → «Рабочее время и посты» и «Цены и оплата».",
            4 => $"Шаг 4 из {LastStep}. Деньги и зарплата. Поменять можно потом: Настройки → «Цены и оплата» и «Зарплата».",
            _ => $"Шаг 5 из {LastStep}. Копии базы делаются каждый день и при закрытии программы и хранятся на этом компьютере. " +
                 "Чтобы не потерять данные вместе с компьютером, пусть они уходят ещё и в облако."
        };
    }

    // Для шага 2: сначала мастер, потом PIN.
    [ObservableProperty]
    public partial string MasterName { get; set; } = "";

    /// <summary>
    /// Has no initializer, so it stays null until the view writes it, and is passed as-is to
    /// AddMasterAsync.
    /// </summary>
    [ObservableProperty]
    public partial string MasterPhone { get; set; }

    /// <summary>
    /// Holds the message of a ServiceException caught in Next or FinishAsync. Both clear it before
    /// trying again.
    /// </summary>
    [ObservableProperty]
    public partial string? Error { get; set; }

    public SalaryPeriodsEditor Salary { get; }
    /// <summary>
    /// Not observable. Check validates the format of the trimmed Pin but compares the untrimmed Pin
    /// and PinRepeat, so "1234 " and "1234" do not match.
    /// </summary>
    public string Pin { get; set; } = "";
    public string PinRepeat { get; set; } = "";

    // ---------- Шаг 3: как работает сервис ----------

    /// <summary>
    /// Рабочее время — по частям недели: будни, суббота, воскресенье.
    /// </summary>
    public IReadOnlyList<WeekPart> Week { get; }

    /// <summary>
    /// Kept as text for the input box. Posts() parses it and accepts 0..30 only.
    /// </summary>
    [ObservableProperty]
    public partial string PostCount { get; set; } = "0";

    [ObservableProperty]
    public partial bool ByPrices { get; set; } = true;

    /// <summary>
    /// Only ByHours is read here. ByPrices is just the other bound option.
    /// </summary>
    [ObservableProperty]
    public partial bool ByHours { get; set; }

    /// <summary>
    /// Rate() accepts only positive values from Money.Parse that divide evenly by 100. Anything
    /// else raises a ServiceException.
    /// </summary>
    [ObservableProperty]
    public partial string HourRate { get; set; } = "";

    // ---------- Шаг 4: цены и зарплата ----------

    [ObservableProperty]
    public partial ObservableCollection<PaymentChoice> Payments { get; set; } = [];

    /// <summary>
    /// Only MarkupOne is read. When it is false, Markup() returns null and no rule is saved.
    /// </summary>
    [ObservableProperty]
    public partial bool MarkupOne { get; set; }

    [ObservableProperty]
    public partial bool MarkupLater { get; set; } = true;

    /// <summary>
    /// Parsed by Percent.Parse with an upper limit of 1000.
    /// </summary>
    [ObservableProperty]
    public partial string MarkupPercent { get; set; } = "";

    /// <summary>Номер первого заказ-наряда.</summary>
    [ObservableProperty]
    public partial string FirstNumber { get; set; } = "1";

    // ---------- Шаг 5: облако ----------

    public BackupSettingsViewModel Backup { get; }

    /// <summary>
    /// Filled by CloudFolders.Find in LoadAsync. HasClouds is re-notified whenever this list
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasClouds))]
    public partial IReadOnlyList<CloudFolder> Clouds { get; set; } = [];

    public bool HasClouds => Clouds.Count > 0;

    [ObservableProperty]
    public partial CloudFolder? SelectedCloud { get; set; }

    [ObservableProperty]
    public partial bool CloudFound { get; set; }

    /// <summary>
    /// ChosenCloud reads the options in the order CloudFound, CloudOther, CloudYandex. CloudLater
    /// is never read: when none of the others applies, the result is null.
    /// </summary>
    [ObservableProperty]
    public partial bool CloudYandex { get; set; }

    [ObservableProperty]
    public partial bool CloudOther { get; set; }

    [ObservableProperty]
    public partial bool CloudLater { get; set; } = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OtherFolderText))]
    public partial string? OtherFolder { get; set; }

    public string OtherFolderText => OtherFolder ?? "папка не выбрана";

    /// <summary><c>true</c> — настройка сохранена: перейти на вход.</summary>
    public event Action<bool>? CloseRequested;

    /// <summary>
    /// Requires every service and Backup to be ready. The order only matters for cloud selection,
    /// which reads Clouds right after it is set.
    /// </summary>
    public async Task LoadAsync()
    {
        Requisites.Load(await _organizations.GetAsync());
        Payments = PaymentChoice.Of(await _accounts.ListAsync());
        Salary.Load(await _salaryPeriods.GetAsync());
        Clouds = CloudFolders.Find();
        SelectedCloud = Clouds.FirstOrDefault();
        // The "found cloud" option is preselected only when the first detected folder has one of
        // these two names. Otherwise CloudLater stays on.
        if (SelectedCloud?.Name is "Яндекс Диск" or "Облако Mail.ru")
        {
            CloudFound = true;
            CloudLater = false;
        }
        await Backup.LoadAsync();
    }

    /// <summary>«Дальше» с текущего шага — с проверкой только его полей.</summary>
    [RelayCommand]
    private void Next()
    {
        // A ServiceException from Check leaves Step unchanged and shows the message.
        try
        {
            Check(Step);
            Error = null;
            // У ИП первым мастером по умолчанию становится сам владелец.
            if (Step == 1 && Requisites.IsPrivate && string.IsNullOrWhiteSpace(MasterName))
                MasterName = Requisites.OwnerName?.Trim() ?? "";
            // The owner-name default is applied before the increment, so step 2 opens with
            // MasterName already filled for a private owner.
            Step++;
            // При первом входе на шаг 4 у ИП наличные, которые можно выключить, выключаются;
            // при следующих проходах выбор не сбрасывается.
            if (Step == 4 && !_paymentsShown)
            {
                // Set before the loop, so returning to step 4 after Back never disables cash
                // accounts again, even if the user turned them back on.
                _paymentsShown = true;
                if (Requisites.IsPrivate)
                    foreach (var pay in Payments.Where(p => p.Account.Type == CashAccountType.Cash && p.CanSwitch))
                        pay.IsActive = false;
            }
        }
        catch (ServiceException ex) { Error = ex.Message; }
    }

    [RelayCommand]
    private void Back()
    {
        Error = null;
        // Back skips validation, so edits on the current step are kept unchecked until Next or
        // Finish.
        if (Step > 1) Step--;
    }

    /// <summary>Сохранить шаги до текущего; остальное можно настроить потом в Настройках.</summary>
    [RelayCommand]
    private Task SkipRest() => FinishAsync(Step);

    /// <summary>«Готово» на последнем шаге — всё сразу.</summary>
    [RelayCommand]
    private Task Finish() => FinishAsync(LastStep);

    [RelayCommand]
    private void PickOtherFolder()
    {
        var folder = BackupSettingsViewModel.PickCloudFolder(OtherFolder);
        // A null result means the dialog was cancelled. The previous folder and option are kept.
        if (folder == null) return;
        OtherFolder = folder;
        CloudOther = true;
    }

    // ---------- Проверка шага перед «Дальше»/«Готово» ----------

    private void Check(int step)
    {
        // Each case only validates by throwing, and its parsed values are discarded. FinishAsync
        // calls the same helpers again to get the values it saves.
        switch (step)
        {
            case 1:
                // Builds the entity only to validate it. FinishAsync builds it again to save.
                var errors = RequisitesValidator.Validate(Requisites.ToEntity());
                if (errors.Count > 0) throw new ServiceException(string.Join(Environment.NewLine, errors));
                break;
            case 2:
                if (string.IsNullOrWhiteSpace(MasterName)) throw new ServiceException("Укажите ФИО мастера.");
                if (!PinHasher.IsValidFormat(Pin.Trim())) throw new ServiceException("PIN — от 4 до 8 цифр.");
                if (Pin != PinRepeat) throw new ServiceException("PIN и повтор PIN не совпадают.");
                break;
            case 3:
                WeekDays();
                Posts();
                Rate();
                break;
            case 4:
                Markup();
                // Called only for its validation exception. The periods are rebuilt when saving.
                Salary.ToPeriods();
                PrintSettingsViewModel.ParseFirstNumber(FirstNumber);
                break;
            case 5:
                ChosenCloud();
                break;
        }
    }

    /// <summary>
    /// Returns the days of every part, including non-working ones, so the saved schedule covers all
    /// seven days. The check rejects a working part whose close time is not after its open time,
    /// such as an open of 9:00 and a close of 9:00.
    /// </summary>
    private List<DaySchedule> WeekDays()
    {
        var days = Week.SelectMany(w => w.ToDays()).ToList();
        // Проверяется первый день каждой рабочей части недели.
        foreach (var part in Week.Where(w => w.Works))
        {
            var day = part.ToDays().First();
            if (day.Close <= day.Open) throw new ServiceException($"{part.Caption}: закрытие должно быть позже открытия.");
        }
        return days;
    }

    private int Posts()
    {
        // Input is trimmed before parsing: " 5 " gives 5, while "31" or "-1" raises an error.
        if (!int.TryParse(PostCount.Trim(), out var posts) || posts is < 0 or > 30)
            throw new ServiceException("Постов — число от 0 до 30.");
        return posts;
    }

    private long Rate()
    {
        // Returns 0 when billing is not by hours. FinishAsync only calls Rate() when ByHours is
        // set.
        if (!ByHours) return 0;
        var rate = Money.Parse(HourRate, "Стоимость нормо-часа");
        if (rate <= 0 || rate % 100 != 0) throw new ServiceException("Стоимость нормо-часа — в целых рублях, больше нуля, например 2000.");
        return rate;
    }

    private decimal? Markup()
    {
        if (!MarkupOne) return null;
        return Percent.Parse(MarkupPercent, "Наценка", 1000m);
    }

    /// <summary>Папка облака из списка или папка из «Выбрать папку…»; <c>null</c> — «Потом».</summary>
    private string? ChosenCloud()
    {
        // Each branch throws if its option is chosen but has no folder, so "found" without a
        // selection cannot pass step 5.
        if (CloudFound) return SelectedCloud?.Path ?? throw new ServiceException("Выберите облако из списка или «Потом».");
        if (CloudOther) return OtherFolder ?? throw new ServiceException("Нажмите «Выбрать папку…» или выберите «Потом».");
        // Выбран Яндекс, но вход не выполнен — не даём пропустить шаг молча.
        if (CloudYandex && !Backup.YandexConnected) throw new ServiceException("Нажмите «Войти в Яндекс…» или выберите «Потом».");
        return null;
    }

    // ---------- Сохранение ----------

    /// <summary>Проверяет и сохраняет шаги 1..<paramref name="upTo"/>.</summary>
    private async Task FinishAsync(int upTo)
    {
        // Checks for steps 1..upTo all run before the first save, so invalid input never leaves a
        // partial save. A failure in a service midway does leave the earlier saves in place.
        Error = null;
        try
        {
            // SkipRest on step 3 validates steps 1..3, and Finish validates all five steps.
            for (var i = 1; i <= upTo; i++) Check(i);

            // Реквизиты сохраняются всегда.
            await _organizations.SaveAsync(Requisites.ToEntity());

            // Один мастер — под ним входят в программу.
            if (!_masterAdded)
            {
                // The flag is set only after the call succeeds. If a later save throws, retrying
                // does not add a second master.
                await _employees.AddMasterAsync(MasterName, MasterPhone, Pin.Trim());
                _masterAdded = true;
            }

            // Steps 3 and later are saved only when the wizard reached them or is finishing.
            // Skipped steps keep whatever the database already has.
            if (upTo >= 3)
            {
                // WeekDays() runs again here, so the saved schedule matches the one just
                // validated.
                await _workingHours.SaveAsync(WeekDays());

                // Посты — «Пост 1», «Пост 2»… Есть посты — не пересоздает.
                if ((await _posts.ListAsync()).Count == 0)
                    for (var i = 1; i <= Posts(); i++)
                    {
                        // Each iteration saves one post named by its number. Existing posts are
                        // never touched, so PostCount is ignored when any post exists.
                        var n = i;
                        await _posts.SaveAsync(0, $"Пост {n}", p => p.IsActive = true);
                    }

                // Переход на нормо-часы — только если он ещё не сделан.
                if (ByHours && !(await _normHours.GetAsync()).ByHours)
                    await _normHours.SwitchToHoursAsync(Rate(), new HashSet<int>());

                // Saves the vehicle choice on every finish from step 3 on, with no check for an
                // existing value.
                await _catalog.SetServicedAsync(Vehicles.Value);
            }

            if (upTo >= 4)
            {
                // Stores the active state of each payment choice, including cash accounts switched
                // off for a private owner.
                await PaymentChoice.SaveAsync(Payments, _accounts);

                var markup = Markup();
                // A single markup rule is created only when no rules exist yet, so a repeated
                // finish does not add another one.
                if (markup != null && (await _markup.GetRulesAsync()).Count == 0)
                    await _markup.SaveRuleAsync(0, 0, markup.Value, 100);

                // Periods are rebuilt from the editor. They were validated by the same call in
                // Check.
                await _salaryPeriods.SaveAsync(Salary.ToPeriods(), true);

                // Первый номер заказ-наряда — пока его ещё можно задать.
                if (await _numbers.CanSetAsync()) await _numbers.SetFirstAsync(PrintSettingsViewModel.ParseFirstNumber(FirstNumber));
            }

            if (upTo >= 5)
            {
                // A null result, as with "later" or a connected Yandex option, leaves the stored
                // backup folder unchanged.
                var folder = ChosenCloud();
                if (folder != null) await _settings.SetAsync("Backup.CloudFolder", folder);
            }

            // Raised only after every save succeeded. On any ServiceException the window stays
            // open with Error set.
            CloseRequested?.Invoke(true);
        }
        catch (ServiceException ex) { Error = ex.Message; }
    }

    /// <summary>Мастер уже добавлен — повторное сохранение не создаёт второго.</summary>
    private bool _masterAdded;

    /// <summary>Наличные у ИП уже выключались при первом входе на шаг 4.</summary>
    private bool _paymentsShown;

    /// <summary>
    /// Indexed by Step - 1 in both StepTitle and Steps, where card i + 1 is marked done when it is
    /// before Step and current when it equals Step.
    /// </summary>
    private static readonly string[] StepTitles = ["Сервис и реквизиты", "Первый мастер", "Как работает сервис", "Цены и зарплата", "Резервные копии"];
}
