/*
 * Drives the server settings page. LoadAsync fills the bindable properties from the user session
 * and, on a server-based setup, from the saved server connection. Three commands act on the
 * result: MakeServer installs a server on this machine and moves the database to it, Connect runs
 * a connection dialog, and SaveRole writes this PC's role setting. Each command restarts the
 * application once its change is made. IsIdle gates all three commands and is cleared only while
 * MakeServer runs.
 */
using VelvoRix.Services;
using VelvoRix.Services.Licensing;
using VelvoRix.Licensing;
using VelvoRix.PhoneLink;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Настройки → «Сервер и компьютеры»: выбор одного из трёх путей — сделать этот компьютер сервером,
/// подключиться к серверу или сменить роль компьютера.
/// </summary>
public partial class ServerSettingsViewModel(AppPaths paths, SettingsService settings,
    ServerTransferService transfer, UserSession session, LicenseService license) : ObservableObject, ILoadable
{
    /// <summary>
    /// IsIdle is the CanExecute for all three path commands, and NotifyCanExecuteChangedFor makes
    /// them re-query it, so their buttons disable while MakeServer is working.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(MakeServerCommand), nameof(ConnectCommand),
        nameof(SaveRoleCommand))]
    public partial bool IsIdle { get; set; } = true;

    /// <summary>
    /// These are computed from paths and raise no change notifications, so bindings see the value
    /// read at binding time.
    /// </summary>
    public bool IsServerBase => paths.IsServerBase;
    public bool IsOnePc => !paths.IsServerBase;

    [ObservableProperty]
    public partial string? Where { get; set; }

    [ObservableProperty]
    public partial bool IsHere { get; set; }

    [ObservableProperty]
    public partial string? Addresses { get; set; }

    [ObservableProperty]
    public partial string? Password { get; set; }

    [ObservableProperty]
    public partial bool PasswordShown { get; set; }

    [ObservableProperty]
    public partial bool IsMain { get; set; }

    [ObservableProperty]
    public partial bool IsOffice { get; set; }

    [ObservableProperty]
    public partial string? Status { get; set; }

    [ObservableProperty]
    public partial string? Error { get; set; }

    // ── загрузка и «глаз» ─────────────────────────────────

    public Task LoadAsync()
    {
        Error = null;
        Status = null;
        PasswordShown = false;
        // The role is reset from the session on every load, which discards unsaved role edits;
        // IsMain is kept as the inverse of IsOffice.
        IsOffice = session.IsOfficePc;
        IsMain = !IsOffice;
        // On a single-PC base there is no connection to read, so Where, IsHere, Addresses and
        // Password keep their previous values.
        if (!paths.IsServerBase) return Task.CompletedTask;

        ServerConnection? current = null;
        // A ServiceException is shown in Error, but loading continues with current null, which
        // gives IsHere false and the fallback Where text.
        try { current = ServerConnection.Load(paths.DataDir); }
        catch (ServiceException ex) { Error = ex.Message; }
        IsHere = current?.IsHere == true;
        Where = IsHere ? "этого компьютера (служба «АвтоПост Сервер»)"
            : current?.Where ?? "из переменной VELVORIX_POSTGRES (разработка)";

        if (current is { IsHere: true })
        {
            // The result is the machine name followed by its local addresses; a port suffix is
            // appended only when the port is not 5432.
            Addresses = $"{Environment.MachineName} ({string.Join(", ", PhoneLinkServer.LocalAddresses(false))})"
                + (current.Port == 5432 ? "" : $", порт {current.Port}");
            Password = current.Password;
        }
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void ShowPassword() => PasswordShown = true;

    // ── пути ──────────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task MakeServer()
    {
        // Moving the database ends with a restart, so the command refuses to start while any
        // document window or order page is open.
        if (System.Windows.Application.Current.Windows.OfType<DocumentWindow>().Any() || OrderPages.AnyOpen)
        {
            Dialogs.Warning("Сначала закройте открытые наряды и документы — программа потом откроется заново.");
            return;
        }
        if (!Dialogs.Confirm(
            "Сделать этот компьютер сервером для нескольких компьютеров?\n\n"
            + "• Поставится служба «АвтоПост Сервер». Она работает, даже когда программа закрыта, — нужно только, "
            + "чтобы этот компьютер был включён. Windows спросит разрешение администратора.\n"
            + "• База этого компьютера переедет на сервер (перед этим — резервная копия). Файл базы останется в папке "
            + "данных под другим именем.\n"
            + "• Программа откроется заново. Этот компьютер останется основным (приёмка).\n\n"
            + "Другие компьютеры потом подключаются здесь же — «Подключиться к серверу» — с паролем, который покажет "
            + "этот экран." + SoloKeyWarning(), false)) return;

        // IsIdle is restored only on ServiceException; on success the app restarts, and any other
        // exception propagates with IsIdle still false.
        IsIdle = false;
        Error = null;
        try
        {
            Status = "Ставлю сервер — Windows спросит разрешение администратора…";
            var connection = await ServerHost.MakeHereAsync(paths);
            // Each progress message from the move replaces Status as it arrives.
            await transfer.MoveAsync(connection, new Progress<string>(text => Status = text));
            Dialogs.Info("Готово: база — на сервере «АвтоПост Сервер» этого компьютера. Программа откроется заново.");
            ((App)System.Windows.Application.Current).Restart();
        }
        catch (ServiceException ex)
        {
            Status = null;
            Error = ex.Message;
            IsIdle = true;
        }
    }

    /// <summary>
    /// Предупреждение для владельца «Соло»: с базой на сервере его ключ не действует.
    /// </summary>
    private string SoloKeyWarning()
    {
        var state = license.Current;
        // With no license state, no key or a non-Solo edition, an empty string is returned and the
        // confirmation text is unchanged.
        if (state?.Key?.Edition != LicenseEdition.Solo) return "";
        return "\n\nВнимание: ваш ключ «Соло» — для одного компьютера, с базой на сервере он не действует. Нужен ключ "
            + "«Мульти»: у организации — Настройки → «Лицензия» → «Перейти на «Мульти»…», частному мастеру — через "
            + "поддержку"
            + (state.Status == LicenseStatus.Misfit ? "." : ": до него программа будет только показывать и печатать.");
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private void Connect()
    {
        // If the dialog is not confirmed, nothing happens and there is no restart.
        if (!EditDialog.Open(new ServerConnectViewModel(paths, settings))) return;
        Dialogs.Info("Подключено. Программа откроется заново — уже с базой на сервере.");
        ((App)System.Windows.Application.Current).Restart();
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task SaveRole()
    {
        // No setting is written and there is no restart when the selected role matches the
        // session's current role.
        if (IsOffice == session.IsOfficePc) { Status = "Роль этого компьютера не изменилась."; return; }
        // An office PC stores "office"; the main PC stores null.
        await settings.SetAsync("Pc.Role", IsOffice ? "office" : null);
        Dialogs.Info("Программа откроется заново — уже как " + (IsOffice ? "клиентский" : "основной") + " компьютер.");
        ((App)System.Windows.Application.Current).Restart();
    }
}
