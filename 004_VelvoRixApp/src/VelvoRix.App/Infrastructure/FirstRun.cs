using System.IO;
using VelvoRix.Services;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Applies, at the first start, the choice made in the installer: this computer alone,
/// a client of the main computer (server), or the server itself.
/// </summary>
public static class FirstRun
{
    /// <returns><c>true</c> — the window should be shown.</returns>
    public static async Task<bool> ApplyAsync(AppPaths paths)
    {
        // With no installer choice, or the single mode, there is nothing to apply and the window
        // opens normally.
        var choice = SetupChoice.Read(paths.DataDir);
        if (choice is null || choice.Mode == "single")
        {
            // Either there was no installer choice at all, or this computer works alone
            SetupChoice.Forget(paths.DataDir);
            return true;
        }
        Log.Information("The installer chose {Mode} ({Role})", choice.Mode, choice.Role);
        var settings = App.Services.GetRequiredService<SettingsService>();

        if (paths.IsServerBase)
        {
            // The base is already the server's: only the role of a client is stored
            if (choice.Mode == "client") await settings.SetAsync("Pc.Role", choice.IsOffice ? "office" : null);

            SetupChoice.Forget(paths.DataDir);
            return true;
        }

        if (choice.Mode == "client")
        {
            // This computer works with the server's base: offer to connect now;
            // without a connection the program closes and asks again next time
            var connect = new VelvoRix.App.ViewModels.ServerConnectViewModel(paths, settings) { IsOffice = choice.IsOffice, IsMain = !choice.IsOffice };
            if (VelvoRix.App.Views.EditDialog.Open(connect))
            {
                SetupChoice.Forget(paths.DataDir);
                ((App)System.Windows.Application.Current).Restart();
                return false;
            }
            // The choice is kept on purpose, so the next start offers the connection again.
            Log.Information("Not connected to a server at the first start: asked again at the next start");
            Dialogs.Info("Программа на этом компьютере работает с базой главного компьютера (сервера) и без подключения к нему не откроется. При следующем запуске она снова предложит подключиться.\n\nСервер находится в сети, когда главный компьютер включён и программа на нём открыта; адрес и пароль — на главном компьютере: Настройки → «Несколько компьютеров».");
            System.Windows.Application.Current.Shutdown();
            return false;
        }

        // Otherwise make this computer the server, moving an existing base onto it
        try
        {
            await VelvoRix.App.Views.WorkWindow.RunAsync("Делаю этот компьютер сервером", async progress =>
            {
                progress.Report("Ставлю службу «АвтоПост Сервер» — Windows спросит разрешение администратора…");
                var server = await ServerHost.MakeHereAsync(paths);
                // An existing local database file is moved onto the new server. Without one, only
                // the server settings are saved.
                if (File.Exists(paths.DatabasePath))
                    await App.Services.GetRequiredService<ServerTransferService>().MoveAsync(server, progress);
                else
                    server.Save(paths.DataDir);
            });
            await settings.SetAsync("Pc.Role", null);
            SetupChoice.Forget(paths.DataDir);
            // Restart to open the program on the server's base
            ((App)System.Windows.Application.Current).Restart();
            return false;
        }
        catch (Exception e)
        {
            // The choice is forgotten even on failure, so the next start does not try again. The
            // program opens on the local base.
            SetupChoice.Forget(paths.DataDir);
            Log.Error(e, "The server was not made at the first start");
            Dialogs.Error((e is ServiceException ? e.Message : $"Не получилось: {e.Message}\n\nПодробности — в папке {paths.LogsDir}.") +
                "\n\nПрограмма откроется на этом компьютере сама по себе, с его базой. Сделать его сервером можно потом: Настройки → «Несколько компьютеров».");
            return true;
        }
    }
}
