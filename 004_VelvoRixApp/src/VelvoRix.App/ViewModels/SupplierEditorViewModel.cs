/*
 * Edits one supplier's basic details and, when an API service is passed in, its connection to the
 * supplier's API. The constructor copies the entity into observable fields and selects the choice
 * that matches the stored kind. Changing the kind refreshes every derived flag and hint and may
 * replace the address. Testing and saving both build a SupplierApiForm from the current fields.
 * Saving checks that form first, then stores the basic data, then stores the connection under the
 * returned id. The order-options dialog opens only when nothing connection-related has changed
 * since the card was saved.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Suppliers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Карточка поставщика: основные данные плюс (в полной карточке)
/// разъём с API поставщика.
/// </summary>
public partial class SupplierEditorViewModel : EditorViewModel
{
    private readonly SupplierService _suppliers;
    /// <summary>
    /// When null, the card is the simplified dialog: HasApi, CanOrder and every connection field
    /// are turned off, and saving touches only the basic data.
    /// </summary>
    private readonly SupplierApiService? _api;
    private readonly SupplierOrderingService? _ordering;
    /// <summary>
    /// Null means a new supplier. The field is never replaced after saving (Saved holds the
    /// result), so Title and the checks keep comparing against the entity passed in.
    /// </summary>
    private readonly Supplier? _supplier;
    /// <summary>Путь к журналу последней проверки разъёма.</summary>
    private string? _testLog;

    public SupplierEditorViewModel(SupplierService suppliers, Supplier? supplier, SupplierApiService? api = null,
                                   SupplierOrderingService? ordering = null)
    {
        _suppliers = suppliers;
        _api = api;
        _ordering = ordering;
        _supplier = supplier;
        Name = supplier?.Name ?? "";
        Inn = supplier?.Inn;
        Phone = supplier?.Phone;
        Email = supplier?.Email;
        ContactPerson = supplier?.ContactPerson;
        Note = supplier?.Note;
        // There is one choice for every enum value, so the lookup below always finds a match,
        // falling back to None for a new supplier.
        ApiKinds = Enum.GetValues<SupplierApiKind>()
                       .Select(k => new Choice<SupplierApiKind>(k, AuditFormatter.EnumCaption(k)))
                       .ToList();
        // Assigning the kind runs OnSelectedApiKindChanged while ApiAddress is still empty, so it
        // fills in a default address. The next line then overwrites that with the stored value,
        // even when the stored value is null.
        SelectedApiKind = ApiKinds.First(k => k.Value == (supplier?.ApiKind ?? SupplierApiKind.None));
        ApiAddress = supplier?.ApiAddress;
        ApiLogin = supplier?.ApiLogin;
    }

    public override string Title => _supplier is null ? "Новый поставщик" : _supplier.Name;

    /// <summary>Разъём есть только в полной карточке: упрощённый диалог — без него.</summary>
    public bool CanSetApi => _api is not null;

    /// <summary>Карточка с разъёмом нужна шире обычной.</summary>
    public override double DialogWidth => CanSetApi ? 1000 : base.DialogWidth;

    [ObservableProperty] private string name = "";
    [ObservableProperty] private string? inn;
    [ObservableProperty] private string? phone;
    [ObservableProperty] private string? email;
    [ObservableProperty] private string? contactPerson;
    [ObservableProperty] private string? note;

    public List<Choice<SupplierApiKind>> ApiKinds { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRossko), nameof(IsAbcp), nameof(IsAutoEuro), nameof(UsesLogin), nameof(UsesKey), nameof(HasApi),
                              nameof(Secret1Hint), nameof(Secret2Hint), nameof(AddressHint), nameof(CanOrder))]
    private Choice<SupplierApiKind> selectedApiKind;

    public bool IsRossko => SelectedApiKind.Value == SupplierApiKind.Rossko;
    /// <summary>
    /// A kind counts as this family whenever AbcpSite.Of returns a site for it, so several enum
    /// values can share this flag.
    /// </summary>
    public bool IsAbcp => AbcpSite.Of(SelectedApiKind.Value) is not null;
    public bool IsAutoEuro => SelectedApiKind.Value == SupplierApiKind.AutoEuro;
    public bool UsesLogin => SupplierApiService.UsesLogin(SelectedApiKind.Value);
    /// <summary>
    /// Always false in the simplified dialog, whatever kind is selected.
    /// </summary>
    public bool HasApi => CanSetApi && SelectedApiKind.Value != SupplierApiKind.None;
    /// <summary>
    /// The key field shows only for kinds that use neither a login nor the two-secret scheme
    /// checked by IsRossko.
    /// </summary>
    public bool UsesKey => !UsesLogin && !IsRossko;

    [ObservableProperty] private string? apiAddress;
    [ObservableProperty] private string? apiLogin;
    [ObservableProperty] private string? newSecret1;
    [ObservableProperty] private string? newSecret2;

    [ObservableProperty] private string? testResult;
    [ObservableProperty] private bool testFailed;
    [ObservableProperty] private bool isTesting;

    /// <summary>
    /// True only when editing an existing supplier whose stored kind equals the given kind and
    /// whose stored secret is non-null. If the user switches away from the stored kind, the hints
    /// go back to instructions, because the saved secret belongs to the other kind.
    /// </summary>
    private bool SavedFor(SupplierApiKind kind, string? secret) =>
        _supplier is not null && _supplier.ApiKind == kind && secret is not null;

    /// <summary>Пояснение к первому полю разъёма для выбранного у поставщика способа.</summary>
    public string Secret1Hint
    {
        get
        {
            // The saved notice takes priority over the kind-specific instructions.
            if (SavedFor(SelectedApiKind.Value, _supplier?.ApiSecret1))
                return "Сохранён (зашифрован). Введите новый, только чтобы заменить.";
            if (IsRossko) return "Из личного кабинета Росско (раздел API) или у персонального менеджера.";
            if (IsAutoEuro) return "Из письма АвтоЕвро: API включается в личном кабинете shop.autoeuro.ru, ключ приходит на почту.";
            return SelectedApiKind.Value switch
            {
                SupplierApiKind.Armtek => "Логин и пароль от ЭТП Армтек (etp.armtek.ru). Доступ к веб-сервисам для этого логина " +
                                          "включает менеджер Армтека.",
                SupplierApiKind.Autotrade => "API-ключ Автотрейда (32 знака) — его даёт менеджер. Пароль от сайта sklad.autotrade.su сюда не подходит.",
                SupplierApiKind.ForumAuto => "Логин и пароль веб-сервиса Форум-Авто — их выдают при подключении к сервису (попросите менеджера); это не вход на сайт.",
                SupplierApiKind.ShateM => "Ключ API Шате-М — его выдаёт менеджер (он же включает доступ к WebApi). Отправляя заказ из программы, вы соглашаетесь " +
                                          "с условиями поставок и политикой обработки персональных данных Шате-М — так требует их API.",
                SupplierApiKind.Autopiter => "Логин — номер клиента на сайте autopiter.ru, пароль — от сайта. Доступ к веб-сервису, " +
                                             "если его нет, включает менеджер Автопитера.",
                SupplierApiKind.Ixora => "Ключ безопасности (AuthCode) Иксоры — его выдаёт менеджер после заявки на веб-сервис. В заявке нужен постоянный IP " +
                                          "этого компьютера: с другого IP Иксора не ответит.",
                SupplierApiKind.FourTochki => "Логин и пароль от кабинета b2b.4tochki.ru; доступ к веб-сервису включает менеджер. Цены в «Что заказать» — по коду " +
                                              "4tochki: товар узнаёт его после первого прихода от 4tochki; шины и диски подбираются по размеру.",
                _ => "Пароль от сайта поставщика."
            };
        }
    }

    /// <summary>
    /// Only this one kind is checked for a saved second secret, so for any other kind the hint
    /// always gives the generic text.
    /// </summary>
    public string Secret2Hint => SavedFor(SupplierApiKind.Rossko, _supplier?.ApiSecret2)
        ? "Сохранён (зашифрован). Введите новый, только чтобы заменить."
        : "Второй ключ — там же, где первый.";

    /// <summary>Где у поставщика стоит адрес его API — подсказка под полем.</summary>
    public string AddressHint => IsRossko ? "Обычно api.rossko.ru — один для всех регионов. Можно вставить и адрес личного кабинета " +
                                              "(https://msk.rossko.ru/personal/orders), — заказы всё равно берутся с api.rossko.ru."
        : IsAutoEuro ? "Обычно api.autoeuro.ru."
        : SelectedApiKind.Value switch
        {
            SupplierApiKind.Armtek => "Обычно ws.armtek.ru (в Беларуси — ws.armtek.by).",
            SupplierApiKind.Autotrade => "Обычно api2.autotrade.su.",
            SupplierApiKind.ForumAuto => "Обычно api.forum-auto.ru.",
            SupplierApiKind.ShateM => "Обычно api.shate-m.ru.",
            SupplierApiKind.Autopiter => "Обычно service.autopiter.ru.",
            SupplierApiKind.Ixora => "Обычно ws.ixora-auto.ru.",
            SupplierApiKind.FourTochki => "Обычно api-b2b.4tochki.ru.",
            SupplierApiKind.Autorus => "Обычно autorus.public.api.abcp.ru (Авторусь Логистика, b2b.autorus.ru). Заказ через API — только с постоянного IP, " +
                                          "который вы сообщили Авторусь.",
            _ => IsAbcp ? "Адрес API вида …public.api.abcp.ru — его даёт менеджер поставщика вместе с доступом. Поставщик может пускать в API только с постоянного " +
                          "IP — сообщите ему IP этого компьютера."
                        : ""
        };

    /// <summary>
    /// Built anew on each call from the current fields, so a test or save sees every edit made up
    /// to that moment.
    /// </summary>
    private SupplierApiForm ApiForm() => new(SelectedApiKind.Value, ApiAddress, ApiLogin, NewSecret1, NewSecret2);

    [RelayCommand]
    private async Task TestApi()
    {
        // The command can still be invoked when the connection is hidden or set to None, so it
        // returns without touching the result fields.
        if (_api is null || !HasApi) return;
        IsTesting = true;
        TestResult = "Проверяю…";
        TestFailed = false;
        try
        {
            // A new supplier passes a null id, and a blank name is replaced by a fixed placeholder
            // so the test still gets a label.
            var result = await _api.TestAsync(_supplier?.Id, string.IsNullOrWhiteSpace(Name) ? "Поставщик" : Name, ApiForm());
            TestFailed = !result.Ok;
            TestResult = result.Message;
            _testLog = result.LogPath;
            // HasTestLog is computed rather than generated, so its change must be raised by hand.
            OnPropertyChanged(nameof(HasTestLog));
        }
        catch (ServiceException ex)
        {
            // Only ServiceException is shown as a result; other exceptions propagate, while the
            // finally block still clears IsTesting.
            TestFailed = true;
            TestResult = ex.Message;
        }
        finally
        {
            IsTesting = false;
        }
    }

    /// <summary>Доставка и оплата для заказа — если выбранный разъём умеет заказывать.</summary>
    public bool CanOrder => _ordering is not null && HasApi && _ordering.CanOrder(SelectedApiKind.Value);

    [RelayCommand]
    private async Task OrderOptions()
    {
        // This guards against a stale command call, because CanOrder also requires an ordering
        // service and a kind that can order.
        if (_ordering is null || !CanOrder) return;
        // Диалог открывается по адресу и учётке, уже сохранённым у поставщика.
        // Несохранённую правку здесь не подхватить, поэтому её проверяем и говорим,
        // что делать, — а не молча читать по старому адресу.
        if (_supplier is null || _supplier.ApiKind != SelectedApiKind.Value ||
            NewSecret1 is { Length: not 0 } || NewSecret2 is { Length: not 0 } ||
            ApiAddress != _supplier.ApiAddress)
        {
            TestFailed = true;
            TestResult = "Сначала сохраните карточку с ключами («Сохранить»), затем откройте её снова — " +
                         "и «Доставка и оплата для заказа…».";
            return;
        }
        // The null-forgiving operators rely on the checks above, which return whenever either
        // value is null.
        var vm = new SupplierOrderOptionsViewModel(_ordering!, _supplier!);
        vm.StartAsync();
        Views.EditDialog.Open(vm);
    }

    [RelayCommand]
    private void OpenTestLog()
    {
        // The /select argument opens the containing folder with the log file highlighted. Nothing
        // happens if the file has been deleted since the test.
        if (_testLog is not null && File.Exists(_testLog))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{_testLog}\"") { UseShellExecute = true });
    }

    /// <summary>Есть журнал последней проверки — его можно показать в проводнике.</summary>
    public bool HasTestLog => _testLog is not null;

    /// <summary>После сохранения — созданный (или отредактированный) поставщик.</summary>
    public Supplier? Saved { get; private set; }

    protected override async Task SaveAsync()
    {
        // Проверяем способ до записи — чтобы не сохранить заведомо мёртвый разъём.
        if (_api is not null)
            await _api.CheckAsync(_supplier?.Id, ApiForm());

        // Id 0 stands for a new supplier in SupplierData; existing ones keep their id.
        var data = new SupplierData(_supplier?.Id ?? 0, Name, Inn, Phone, Email, ContactPerson, Note);
        // Saved is assigned before the connection is stored, so if the API save then throws, the
        // basic record is already written and Saved points to it.
        Saved = await _suppliers.SaveAsync(data);
        // The connection is stored under Saved.Id, so a new supplier's freshly assigned id is
        // used.
        if (_api is not null)
            await _api.SaveAsync(Saved.Id, ApiForm());
    }

    partial void OnSelectedApiKindChanged(Choice<SupplierApiKind> value)
    {
        TestResult = null; // результат проверки относился к другому разъёму
        // Only an empty address, or one that IsDefaultAddress recognises, is replaced, so an
        // address the user typed survives kind changes. For example, switching from one kind with
        // its default filled in to another replaces it with the second kind's default.
        if (string.IsNullOrWhiteSpace(ApiAddress) || SupplierApiService.IsDefaultAddress(ApiAddress))
            ApiAddress = SupplierApiService.DefaultAddress(value.Value);
    }
}
