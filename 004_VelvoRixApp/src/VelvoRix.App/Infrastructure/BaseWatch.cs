using VelvoRix.Data;
using VelvoRix.Services;
using VelvoRix.App.ViewModels;
using VelvoRix.App.Views;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Windows;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Follows the state of the base on the server: waits while the main PC works with it, asks before updating it
/// for this version, restarts after a restore from a backup copy and updates the program when the base is newer.
/// </summary>
public static class BaseWatch
{
    /// <summary>
    /// Set while a check runs, so an overlapping call returns at once instead of opening a second
    /// wait window or dialog. The finally block always clears it.
    /// </summary>
    private static bool _following;

    private static BaseStateService State => App.Services.GetRequiredService<BaseStateService>();

    /// <summary>Before the building of the scheme: blocks while the main PC works with the base, answers whether to continue. No — the program closes without changes.</summary>
    public static async Task<bool> WaitAtStartAsync()
    {
        var check = await State.CheckAsync();
        // No busy PC means continue without any window. Otherwise the wait window decides,
        // re-checking through the same CheckAsync.
        return check.BusyBy == null || BaseBusyWindow.WaitWhile(check, State.CheckAsync);
    }

    /// <summary>When the base must be updated for this version while the program is open on other PCs, asks first; false — close without changes.</summary>
    public static async Task<bool> ConfirmBaseUpdateAsync()
    {
        var session = App.Services.GetRequiredService<UserSession>();
        // The office PC never asks. The short-circuit also skips the NeedsUpdateAsync query there.
        var nothingToConfirm = session.IsOfficePc || !await App.Services.GetRequiredService<DatabaseInitializer>().NeedsUpdateAsync();
        if (nothingToConfirm) return true;
        var others = await State.OtherPcsAsync();
        // With no other PCs open, the base is updated without asking.
        return others.Count == 0
            || Dialogs.Confirm(
                $"Программа обновлена до версии {AppUpdater.CurrentVersion} — базу на сервере нужно обновить под неё.\n\n" +
                $"Сейчас программа открыта ещё на: {string.Join(", ", others)}. Там она остановится на минуту-две, потом обновится сама.\n\n" +
                "Обновить базу сейчас? «Нет» — программа закроется, база не изменится.",
                false);
    }

    /// <summary>While the program works — checks that the base did not change (the update came from another PC).</summary>
    public static async Task FollowAsync()
    {
        if (_following) return;
        _following = true;
        try
        {
            var check = await State.CheckAsync();
            if (check.BusyBy != null)
            {
                if (!BaseBusyWindow.WaitWhile(check, State.CheckAsync)) { App.ExitNow(0); return; }
                // Checked again after the wait, because the main PC may have updated or restored
                // the base meanwhile.
                check = await State.CheckAsync();
            }
            // An outdated program takes precedence over a restore, because a restart would still
            // run the old version.
            if (check.ProgramOutdated)
                await UpdateProgramAsync(check.BaseVersion);
            else if (check.Restored)
            {
                Dialogs.Info("Основной компьютер восстановил базу из резервной копии. Программа откроется заново — уже с данными из копии.");
                ((App)Application.Current).Restart();
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the next call checks again.
            Log.Warning(ex, "The state of the base on the server was not checked");
        }
        finally { _following = false; }
    }

    /// <summary>The base is newer than this program — Yes: install the new version from the update source and exit; no: exit.</summary>
    public static async Task UpdateForNewerBaseAsync(string message)
    {
        var updater = App.Services.GetRequiredService<AppUpdater>();
        // Any answer other than the first button, including closing the dialog, exits with code 1.
        if (Dialogs.Choose(
                $"{message}\n\nЗдесь установлена версия {AppUpdater.CurrentVersion}. Обновить программу сейчас? Новая версия скачается из канала обновлений, установится, и программа откроется снова. База не изменится.",
                "Обновить сейчас", "Закрыть") != 0)
        {
            App.ExitNow(1);
            return;
        }
        string? problem;
        do
        {
            UpdateProgressWindow? window = null;
            try
            {
                UpdateSettings settings;
                try
                {
                    settings = await updater.SettingsAsync();
                }
                catch (Exception ex) when (ex is not ServiceException)
                {
                    Log.Warning(ex, "The settings of updates are not read from the newer base: the site, the main channel");
                    settings = new UpdateSettings(UpdateSourceKind.Web, null, UpdateChannel.Main);
                }
                var update = await updater.CheckAsync(settings);
                if (update == null)
                {
                    Dialogs.Error(
                        $"В канале обновлений ({settings.Where}) нет версии новее {AppUpdater.CurrentVersion}. " +
                        "Базу открывала программа новее той, что есть в канале, — обратитесь к разработчику.\n\nПрограмма закроется.");
                    App.ExitNow(1);
                    return;
                }
                window = UpdateProgressWindow.Open();
                await updater.InstallAsync(update, window.Report);
                // A successful install leaves without ExitNow.
                return;
            }
            catch (ServiceException ex) { problem = ex.Message; window?.Close(); }
            catch (Exception ex)
            {
                Log.Error(ex, "The update for the newer base failed");
                problem = $"Не удалось обновить программу: {ex.Message}";
                window?.Close();
            }
            Log.Warning("The update for the newer base failed: {Problem}", problem);
        } while (Dialogs.Choose(problem + "\n\nПроверьте интернет и попробуйте ещё раз. Без обновления программа с этой базой не откроется.",
                            "Повторить", "Закрыть") == 0);
        App.ExitNow(1);
    }

    public static async Task UpdateProgramAsync(string? version)
    {
        Dialogs.Info($"Основной компьютер обновил программу{(version == null ? "" : $" до версии {version}")}. " +
            $"Здесь установлена {AppUpdater.CurrentVersion} — она сейчас обновится и откроется снова.");
        var updater = App.Services.GetRequiredService<AppUpdater>();
        try
        {
            // A missing update becomes a ServiceException so it takes the same error path. The
            // settings are read only to name the source in the message.
            var update = await updater.CheckAsync()
                ?? throw new ServiceException("Новой версии программы нет в канале обновлений (" +
                    (await updater.SettingsAsync()).Where + "). Проверьте Настройки → Обновления на основном компьютере.");
            var window = UpdateProgressWindow.Open();
            await updater.InstallAsync(update, window.Report);
        }
        catch (ServiceException ex)
        {
            Log.Error(ex, "The program did not update after the main PC");
            Dialogs.Error(ex.Message + "\n\nС базой работает более новая версия программы, поэтому эта программа закроется.");
            App.ExitNow(1);
        }
    }
}
