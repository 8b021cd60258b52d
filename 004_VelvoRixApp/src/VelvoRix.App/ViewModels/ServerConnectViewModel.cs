/*
 * Connects this computer to a database server. The user can search the network, pick a found
 * server or type an address, port and password, and check the link step by step. Find replaces
 * Found and selects the first entry, and the selection handler copies that entry's address and
 * port into the fields. Check and SaveAsync both build the connection through Connection, which
 * validates the input and throws ServiceException with text meant for the user. SaveAsync probes
 * the server and refuses when it has no program base. After the user confirms, it saves the
 * connection into the data directory and then the "Pc.Role" setting.
 */
using System.IO;
using VelvoRix.App.Infrastructure;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Подключиться к серверу — на компьютере, который не будет основным: он ищет сервер в сети
/// сам, список — ниже, и можно ввести адрес вручную.
/// </summary>
public partial class ServerConnectViewModel : EditorViewModel
{
    private readonly AppPaths _paths;
    private readonly SettingsService _settings;

    public ServerConnectViewModel(AppPaths paths, SettingsService settings)
    {
        _paths = paths;
        _settings = settings;

        this.Found = [];
        // The port is held as text for the input field and is only parsed in Connection.
        this.Port = 5432.ToString();
        this.IsOffice = true; // IsOffice — по умолчанию; это подключение к серверу
    }

    public override string Title => "Подключение к серверу";

    public override string SubmitCaption => "Подключиться";

    public override double DialogWidth => 600;

    /// <summary>Нашедшиеся серверы — список после поиска. Для привязки.</summary>
    [ObservableProperty] public partial List<FoundServer> Found { get; set; }

    /// <summary>
    /// HasFound is computed, so bindings see it change only because OnFoundChanged raises its
    /// notification.
    /// </summary>
    public bool HasFound => Found.Count > 0;

    [RelayCommand]
    private async Task Find()
    {
        FoundText = "Ищу сервер в сети…";

        // Found is replaced by the list returned after a two-second search, which also triggers
        // OnFoundChanged.
        Found = await ServerDiscovery.FindAsync(TimeSpan.FromSeconds(2), null);
        // Selecting the first result fills Address and Port; an empty list gives null, which the
        // handler ignores, so manual entries stay.
        SelectedFound = Found.FirstOrDefault();
        // With exactly one server the hint is cleared, because its details are already filled in;
        // zero gives troubleshooting advice, and two or more ask the user to choose.
        FoundText = Found.Count switch
        {
            0 => "Сервер не нашёлся. Проверьте: программа на компьютере-сервере открыта; компьютеры в одной сети (один роутер, не гостевой Wi-Fi); VPN выключен — здесь и на сервере; брандмауэр Windows на сервере не блокирует программу. Можно ввести адрес вручную (он показан на сервере: Настройки → «Несколько компьютеров») и нажать «Проверить связь».",
            1 => null,
            _ => "Нашлось несколько серверов — выберите свой по названию сервиса.",
        };
    }

    /// <summary>Выбранный нашедшийся сервер — подставляется в адрес и порт.</summary>
    [ObservableProperty] public partial FoundServer SelectedFound { get; set; }

    /// <summary>Что показать после поиска — строка состояния или совет.</summary>
    [ObservableProperty] public partial string FoundText { get; set; }

    /// <summary>Адрес сервера — компьютера в сети; вводится вручную или подставляется после поиска.</summary>
    [ObservableProperty] public partial string Address { get; set; }

    /// <summary>Порт сервера — по умолчанию PostgreSQL.</summary>
    [ObservableProperty] public partial string Port { get; set; }

    /// <summary>Пароль — он же показан на сервере.</summary>
    [ObservableProperty] public partial string Password { get; set; }

    /// <summary>Этот компьютер — клиентский (руководитель, бухгалтер), не основной.</summary>
    [ObservableProperty] public partial bool IsOffice { get; set; }

    [ObservableProperty] public partial bool IsMain { get; set; }

    partial void OnFoundChanged(List<FoundServer> value)
    {
        OnPropertyChanged(nameof(HasFound));
    }

    partial void OnSelectedFoundChanged(FoundServer? value)
    {
        // Null comes from an empty search result or a cleared selection; returning keeps whatever
        // the user typed.
        if (value == null)
            return;

        Address = value.Address;
        Port = value.Port.ToString();
    }

    /// <summary>Проверить связь — от сети до входа в базу.</summary>
    [ObservableProperty] public partial string CheckText { get; set; }

    [RelayCommand]
    private async Task Check()
    {
        Error = null;

        ServerConnection connection;
        try
        {
            // A validation error goes to Error and ends the check before any network work starts.
            connection = Connection();
        }
        catch (ServiceException ex)
        {
            Error = ex.Message;
            return;
        }

        CheckText = $"Проверяю связь с {connection.Where}…";

        var steps = await ServerCheck.RunAsync(connection);
        // Each step goes on its own line; the closing success line is added only when every step
        // has Ok exactly true, so a false or unset Ok suppresses it.
        CheckText = string.Join("\n", steps) + (steps.All(s => s.Ok == true) ? "\n\nСвязь есть — можно подключаться." : "");
    }

    private ServerConnection Connection()
    {
        // Fields are checked in order (address, port, password), and the first failure is thrown.
        // For example, "70000" parses but exceeds 65535, and "abc" fails to parse, so both give
        // the port message.
        var address = !string.IsNullOrWhiteSpace(Address)
                          ? Address.Trim()
                          : throw new ServiceException("Укажите адрес сервера (имя компьютера или IP).");

        if (!int.TryParse(Port, out var port) || port is < 1 or > 65535)
            throw new ServiceException("Порт — число от 1 до 65535 (обычно 5432).");

        var password = !string.IsNullOrWhiteSpace(Password)
                           ? Password.Trim()
                           : throw new ServiceException("Введите пароль — он показан на сервере.");

        return new ServerConnection(address, port, "velvorix", "velvorix", password);
    }

    /// <summary>Сохранить подключение — и новый режим этого компьютера.</summary>
    protected override async Task SaveAsync()
    {
        // Unlike in Check, validation exceptions from Connection are not caught here.
        var connection = Connection();
        var info = await ServerTransferService.ProbeAsync(connection);

        if (!info.HasProgramBase)
            throw new ServiceException("На сервере ещё нет базы программы. Сначала на основном компьютере: Настройки → «Несколько компьютеров» → «Сделать этот компьютер сервером».");

        // The note is added only when this computer has its own database file and is not itself
        // using the server base.
        var detach = !_paths.IsServerBase && File.Exists(_paths.DatabasePath)
                         ? "\n\nБаза этого компьютера останется в папке данных нетронутой — программа просто перестанет её открывать."
                         : "";

        // The question names the organization (or a placeholder when it is null), the server, the
        // order count and the role chosen by IsOffice.
        if (!Dialogs.Confirm($"Подключиться к базе «{info.Organization ?? "без названия"}» на {connection.Where} (нарядов: {info.Orders})?\n\n" +
                             $"Этот компьютер будет {(IsOffice ? "клиентским (руководитель, бухгалтер)" : "основным (приёмка)")}.{detach}",
                             false))
        {
            // Declining throws OperationCanceledException, so neither the connection nor the role
            // is saved.
            throw new OperationCanceledException();
        }

        connection.Save(_paths.DataDir);
        // The role is stored as "office" when IsOffice is set and as null otherwise; it is written
        // after the connection.
        await _settings.SetAsync("Pc.Role", IsOffice ? "office" : null);
    }
}
