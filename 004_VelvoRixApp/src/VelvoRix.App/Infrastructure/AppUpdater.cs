/*
 * Finds out whether a newer release exists and installs it through Velopack. Stored settings
 * become an UpdateSettings value, which selects either a signed local folder source or the
 * built-in web source. CheckAsync returns the found release together with its manager, so
 * InstallAsync downloads and applies through that same manager. Installing downloads first. If
 * work is open, it waits until that work is closed. It then takes a pre-update backup when it can,
 * hands control to Velopack and exits the application. ConfirmAndInstallAsync is the interactive
 * path: it stops on office PCs or while orders or documents are open.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using Velopack.Sources;
using VelvoRix.App.ViewModels;
using VelvoRix.App.Views;
using VelvoRix.Data;
using VelvoRix.Services;
using VelvoRix.Services.Licensing;
using VelvoRix.Services.Updates;
using Serilog;

namespace VelvoRix.App.Infrastructure;

public sealed class AppUpdater(SettingsService settings, BackupService backups, UserSession session,
    BaseStateService state, CheckInService checkIns, RealDate realDate, LicenseService license)
{
    public static bool IsInstalled => installed.Value;

    /// <summary>
    /// Lazy, so the installed check runs once per process. Any failure counts as not installed,
    /// which makes CheckAsync refuse to run.
    /// </summary>
    private static readonly Lazy<bool> installed = new(() =>
    {
        try
        {
            return new global::Velopack.UpdateManager(
                new SimpleFileSource(new DirectoryInfo(AppContext.BaseDirectory))).IsInstalled;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not tell whether the program is installed");
            return false;
        }
    });

    /// <summary>Version of this build: the InformationalVersion without its build metadata ("…+sha").</summary>
    public static string CurrentVersion { get; } = ReadVersion();

    /// <summary>
    /// SourceAsync throws when this is null, and CheckInOnSite silently skips.
    /// </summary>
    public static string? BuiltInUrl => WebUpdateSource.Normalize("https://updates.velvorix.example/velvorix");

    /// <summary>Settings as stored: the source kind, the folder and the chosen channel.</summary>
    public async Task<UpdateSettings> SettingsAsync()
    {
        var folder = await settings.GetAsync("Update.Folder");
        // Any stored channel other than "test", including a missing one, means Main.
        var channel = await settings.GetAsync("Update.Channel") == "test" ? UpdateChannel.Test : UpdateChannel.Main;
        // A missing or unknown source value is decided by the folder. For example, no
        // "Update.Source" but a stored folder gives Folder, and an empty folder gives Web.
        var source = await settings.GetAsync("Update.Source") switch
        {
            "folder" => UpdateSourceKind.Folder,
            "web" or "drive" or "none" => UpdateSourceKind.Web, // none/drive are the old choices
            _ => string.IsNullOrWhiteSpace(folder) ? UpdateSourceKind.Web : UpdateSourceKind.Folder,
        };
        return new UpdateSettings(source, folder, channel);
    }

    public async Task SaveAsync(UpdateSettings value)
    {
        // The session check runs before any setting is written, so a refused save changes nothing.
        session.DemandReception("менять настройки обновлений");
        await settings.SetAsync("Update.Source", value.Kind == UpdateSourceKind.Folder ? "folder" : "web");
        // A blank folder is stored as null, so SettingsAsync's fallback treats it as absent.
        await settings.SetAsync("Update.Folder", string.IsNullOrWhiteSpace(value.Folder) ? null : value.Folder);
        // The URL setting is cleared on every save. SettingsAsync never reads it, and the web
        // address comes only from BuiltInUrl.
        await settings.SetAsync("Update.Url", null);
        await settings.SetAsync("Update.Channel", value.Channel == UpdateChannel.Test ? "test" : "main");
    }

    /// <summary>The new version announced in this channel, if any.</summary>
    public async Task<AvailableUpdate?> CheckAsync(UpdateSettings? value = null)
    {
        value ??= await SettingsAsync();
        // This runs before any source is built, so a run from a build folder fails here with a
        // clear message.
        if (!IsInstalled)
            throw new ServiceException("Программа запущена не из установки (из папки сборки) — обновлять её не нужно.");

        // Folder updates still announce the PC on the site, in the background. The web source
        // announces it through the check request itself.
        if (value.Kind == UpdateSourceKind.Folder)
            CheckInOnSite(value);

        var source = await SourceAsync(value);
        var manager = new global::Velopack.UpdateManager(source);
        try
        {
            var update = await manager.CheckForUpdatesAsync();
            // The licence follow-up runs only after a successful check. A ServiceException from it
            // passes through the first catch unchanged.
            await license.FollowRealDateAsync();
            // The manager travels with the result because InstallAsync must download and apply
            // through the same source.
            return update == null ? null : new AvailableUpdate(update, manager, value.Where);
        }
        catch (ServiceException)
        {
            // ServiceExceptions keep their own message. Every other failure is logged and wrapped
            // with the location it came from.
            throw;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Update check failed in {Where}", value.Where);
            throw new ServiceException($"Не удалось проверить обновления ({value.Where}):\n{ex.Message}", ex);
        }
    }

    private async Task<IUpdateSource> SourceAsync(UpdateSettings value)
    {
        if (value.Kind == UpdateSourceKind.Folder)
        {
            if (string.IsNullOrWhiteSpace(value.Folder))
                throw new ServiceException("Не указана папка с обновлениями.");
            // Checking up front turns a disconnected drive or share into a readable message
            // instead of a library error.
            if (!Directory.Exists(value.Folder))
                throw new ServiceException($"Папка с обновлениями недоступна: {value.Folder}\nПроверьте, что флешка или сетевая папка подключена.");
            // Folder releases go through the signed source, whatever the folder holds.
            return new SignedFolderSource(value.Folder);
        }
        var url = BuiltInUrl
            ?? throw new ServiceException("В этой сборке программы нет адреса сайта обновлений.");
        return new WebUpdateSource(url, value.ChannelFolder, CurrentVersion, await checkIns.GetAsync(), realDate);
    }

    /// <summary>Announces the PC on the site of updates — fire-and-forget, never blocks work.</summary>
    private void CheckInOnSite(UpdateSettings value)
    {
        var url = BuiltInUrl;
        if (url == null) return;
        // The task is discarded, so every failure is caught and logged inside it. The check never
        // waits on it.
        _ = Task.Run(async () =>
        {
            try
            {
                var source = new WebUpdateSource(url, value.ChannelFolder, CurrentVersion,
                    await checkIns.GetAsync(), realDate);
                await source.GetReleaseFeed(null, "VelvoRix", "win"); // any request announces the PC
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "No check-in on the site of updates");
            }
        });
    }

    /// <summary>Downloads the update, takes a backup, then restarts into the new version.</summary>
    public async Task InstallAsync(AvailableUpdate update, Action<int>? progress = null, Action<string>? waiting = null)
    {
        try
        {
            await update.Manager.DownloadUpdatesAsync(update.Info, progress);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Update download failed from {Where}", update.Where);
            throw new ServiceException($"Не удалось скачать обновление ({update.Where}):\n{ex.Message}", ex);
        }
        // The switch happens when the last open work is closed — fine in the middle of the day on two PCs
        if (waiting != null && OpenWork() is { } open)
        {
            // If the user quits the app while the wait runs, this Exit handler still applies the
            // downloaded release silently, without restarting.
            ExitEventHandler apply = (_, _) =>
                update.Manager.WaitExitThenApplyUpdates(update.Info.TargetFullRelease, silent: true, restart: false);
            Application.Current.Exit += apply;
            Log.Information("Update {Version} downloaded: waits until the open work is closed", update.Version);
            // Polls every two seconds and reports the current list each time, so the message
            // follows what is still open.
            while (OpenWork() is { } again)
            {
                waiting(again);
                await Task.Delay(TimeSpan.FromSeconds(2));
            }
            // The handler is unhooked once nothing is open, so the silent apply cannot run as well
            // as the normal apply below.
            Application.Current.Exit -= apply;
        }
        // The pre-update backup is skipped when backups cannot copy, and the install goes ahead
        // anyway.
        if (backups.CanCopy)
            await backups.CreateAsync(BackupKind.PreUpdate);
        Log.Information("Updating from {Current} to {Version} ({Where})",
            CurrentVersion, update.Version, update.Where);
        // Velopack waits for this process to exit, then applies the release and restarts it with
        // "--restart". Exiting the app is what lets it proceed.
        update.Manager.WaitExitThenApplyUpdates(update.Info.TargetFullRelease, restartArgs: ["--restart"]);
        ((App)Application.Current).ExitForUpdate();
    }

    /// <summary>Work that the update would lose — what to say; null when nothing is open.</summary>
    public static string? OpenWork()
    {
        // Builds a comma-joined description. For example, open orders plus a document window give
        // "наряды, документы (приход, инвентаризация…)". Null means nothing is open.
        var open = new List<string>();
        if (OrderPages.AnyOpen)
            open.Add("наряды");
        if (Application.Current.Windows.OfType<DocumentWindow>().Any())
            open.Add("документы (приход, инвентаризация…)");
        if (Application.Current.Windows.OfType<EditDialog>().Any())
            open.Add("окна (оплата, расход…)");
        return open.Count == 0 ? null : string.Join(", ", open);
    }

    public async Task ConfirmAndInstallAsync(AvailableUpdate update)
    {
        // On an office PC, the user is only told it will update itself, and nothing is installed.
        if (session.IsOfficePc)
        {
            Dialogs.Info("На клиентском компьютере программа обновляется сама — после того, как её обновят на основном компьютере (на приёмке).");
            return;
        }
        if (Application.Current.Windows.OfType<DocumentWindow>().Any() || OrderPages.AnyOpen)
        {
            Dialogs.Warning("Сначала закройте открытые наряды и документы — при обновлении программа закроется, и несохранённое пропадёт.");
            return;
        }
        var notes = update.Notes is { } n ? $"\n\n**Что нового:**\n{n}" : "";
        // Other PCs with the program open are named in the prompt.
        var others = await state.OtherPcsAsync();
        var otherNote = others.Count == 0 ? "" : $"\n\nПрограмма открыта ещё на: {string.Join(", ", others)}. " +
            "Когда база обновится, там программа обновится сама.";
        if (!Dialogs.Confirm(
                $"Обновить программу до версии {update.Version}? Сейчас установлена {CurrentVersion}.\n\n" +
                "Новая версия скачается (нужен интернет, если обновление с сайта), сохранится резервная копия базы, программа закроется, обновится и откроется снова. Данные не меняются." +
                otherNote + notes))
            return;

        // The window receives download percentages through Report and switches to a note when the
        // install has to wait.
        var window = UpdateProgressWindow.Open();
        try
        {
            await InstallAsync(update, window.Report,
                open => window.Note("Обновление скачано",
                    $"Установится само, как только вы закроете {open}: программа закроется, обновится и откроется снова."));
        }
        catch (ServiceException ex)
        {
            // Only ServiceException is caught here. It closes the progress window and shows its
            // message.
            window.Close();
            Dialogs.Error(ex.Message);
        }
    }

    private static string ReadVersion()
    {
        var assembly = typeof(AppUpdater).Assembly;
        // Fallback order: informational version, then the assembly version to three parts, then
        // "0.0.0".
        var informational = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        // "1.4.2+abc" gives "1.4.2". The test is plus > 0, so a string that starts with '+' is
        // kept whole.
        var plus = informational.IndexOf('+');
        return plus > 0 ? informational[..plus] : informational;
    }
}
