/*
 * Sets up a local database server through a second, elevated copy of the running program, with
 * JSON files carrying the request one way and the outcome back. MakeHereAsync returns an existing
 * server when one is found for the data folder; otherwise it writes a request file, starts the
 * program with SetupArgument and that path under "runas", waits for it to exit and reads the file
 * with ".result" appended. RunSetup handles the other side, writing that result file with port and
 * password on success or with an error message on failure. Both files are deleted afterwards,
 * whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using VelvoRix.Services;

namespace VelvoRix.App.Infrastructure
{
    /// <summary>
    /// Установка локального сервера базы данных: отдельным процессом программы с правами
    /// администратора, итог — через файл.
    /// </summary>
    public static class ServerHost
    {
        /// <summary>Флаг процесса: поднять сервер по запросу из файла.</summary>
        public const string SetupArgument = "--server-setup";

        /// <summary>
        /// Shape of the result file: Error is null on success, while a failure stores port 0 and no
        /// password.
        /// </summary>
        private sealed record Outcome(int Port, string? Password, string? Error);

        /// <summary>Процесс мастера: поднять сервер из запроса и сообщить итог.</summary>
        public static int RunSetup(string requestFile)
        {
            // Same naming rule as the result path MakeHereAsync reads, so both processes agree
            // without passing a second path.
            var result = requestFile + ".result";
            try
            {
                var request = JsonSerializer.Deserialize<ServerSetupRequest>(File.ReadAllText(requestFile))
                    ?? throw new ServiceException("Пустой запрос на установку сервера.");
                // Run synchronously because the method returns an exit code.
                var outcome = ServerSetup.RunAsync(request).GetAwaiter().GetResult();
                File.WriteAllText(result, JsonSerializer.Serialize(new Outcome(outcome.Port, outcome.Password, null)));
                return 0;
            }
            catch (Exception ex)
            {
                // Any exception, including a missing or unreadable request file, becomes an error
                // message and exit code 1; if this write itself fails, the exception escapes.
                File.WriteAllText(result, JsonSerializer.Serialize(new Outcome(0, null, ex.Message)));
                return 1;
            }
        }

        /// <summary>Поднимает сервер на этом компьютере или возвращает уже поднятый.</summary>
        /// <remarks>
        /// Запускает программу с флагом <see cref="SetupArgument"/> и запросом прав администратора.
        /// </remarks>
        public static async Task<ServerConnection> MakeHereAsync(AppPaths paths)
        {
            var data = ServerSetup.HomeIn(paths.DataDir);
            var existing = ServerSetup.Existing(data);
            // A server already present is reused without elevation and without writing a request
            // file.
            if (existing is not null) { return Here(existing); }
            var request = new ServerSetupRequest(
                ServerSetup.FindBinaries() ?? throw new ServiceException("В этой установке программы нет серверной части (PostgreSQL). Она ставится установщиком программы с выбором «Несколько компьютеров — этот компьютер главный»."),
                ServerSetup.DefaultProgramFolder, data, ServerSetup.FreePort(5432), true);
            // A fresh Guid in the name keeps separate attempts from sharing request or result
            // files.
            var file = Path.Combine(paths.DataDir, $"server-setup-{Guid.NewGuid():N}.json");
            await File.WriteAllTextAsync(file, JsonSerializer.Serialize(request));
            try
            {
                var self = new ProcessStartInfo(Environment.ProcessPath!, $"{SetupArgument} \"{file}\"")
                {
                    UseShellExecute = true,
                    Verb = "runas",    // запрос прав администратора; отказ — ошибка 1223 ниже.
                };
                using var process = Process.Start(self) ?? throw new ServiceException("Не удалось запустить установку сервера.");
                // The exit code is not checked; the result file alone decides success.
                await process.WaitForExitAsync();
                var outcome = JsonSerializer.Deserialize<Outcome>(await File.ReadAllTextAsync(file + ".result"))
                    ?? throw new ServiceException("Установка сервера не сообщила, чем закончилась.");
                // The elevated process's message is rethrown here as this process's error.
                if (outcome.Error is not null) { throw new ServiceException(outcome.Error); }
                return Here(new ServerSetupResult(outcome.Port, outcome.Password));
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                throw new ServiceException("Без прав администратора сервер не поставить: Windows спросила разрешение, и его не дали.");
            }
            catch (FileNotFoundException)
            {
                // A missing result file means the elevated process ended before writing its
                // outcome.
                throw new ServiceException("Установка сервера оборвалась, не сообщив причину. Подробности — в журнале Windows.");
            }
            finally
            {
                // File.Delete does not throw when the file does not exist, so cleanup also works
                // after early failures.
                File.Delete(file);
                File.Delete(file + ".result");
            }
        }

        /// <summary>
        /// The connection always points to localhost with the port and password from the setup; the
        /// two other values are fixed.
        /// </summary>
        private static ServerConnection Here(ServerSetupResult made) =>
            new("localhost", made.Port, "velvorix", "velvorix", made.Password);
    }
}
