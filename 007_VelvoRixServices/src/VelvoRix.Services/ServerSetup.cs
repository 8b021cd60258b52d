using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Npgsql;

namespace VelvoRix.Services;

/// <summary>What to build on this PC.</summary>
/// <param name="AsService">register an auto start service (a PC set up as the base of the network)</param>
public sealed record ServerSetupRequest(
    string Binaries,
    string ProgramFolder,
    string Home,
    int Port,
    bool AsService);

/// <param name="Port">the port the server listens on</param>
/// <param name="Password">the password of its database for the program — the other PCs need both</param>
public sealed record ServerSetupResult(int Port, string Password);

/// <summary>
/// Setting the program's PostgreSQL server on this PC: the server's files are copied, its database is
/// created, they start — and the password and the port are recorded so that this PC opens the base by
/// itself. Done once per PC with a program of the network.
/// </summary>
public static class ServerSetup
{
    /// <summary>The service's name.</summary>
    public const string ServiceName = "VelvoRixServer";

    /// <summary>What it is called in the list of services.</summary>
    public const string ServiceTitle = "АвтоПост Сервер";

    /// <summary>The rule in the firewall: without it, the other PCs of the local network do not get in.</summary>
    public const string FirewallRule = "АвтоПост Сервер";

    /// <summary>The rule in the firewall for finding the server in the local network.</summary>
    public const string DiscoveryFirewallRule = "АвтоПост Сервер — поиск в сети";

    /// <summary>
    /// The alphabet has no '|' and no quote. Existing splits the stored "port|password" on '|', and
    /// CREATE ROLE puts the password inside a quoted SQL literal, so both rely on this.
    /// </summary>
    private const string Letters = "abcdefghjkmnpqrstuvwxyz23456789";

    private const string ProgramFile = "program.dat";

    /// <summary>The server's folder under the folder of the program's data.</summary>
    public static string HomeIn(string dataDir) => Path.Combine(dataDir, "server");

    /// <summary>Where the server's programs go by default: under the PC's program files.</summary>
    public static string DefaultProgramFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VelvoRix Server", "pgsql");

    /// <summary>The server's programs: the first of the known folders that holds them.</summary>
    public static string? FindBinaries()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new[]
        {
            Path.Combine(home, "VelvoRix-Server", "pgsql"),
            Path.Combine(AppContext.BaseDirectory, "server", "pgsql"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "VelvoRix-dev", "pgsql"),
            Path.Combine(home, "VelvoRix-dev", "pgsql"),
        }.FirstOrDefault(p => File.Exists(Path.Combine(p, "bin", "postgres.exe")));
    }

    /// <summary>The first port from the usual one that the PC does not have taken.</summary>
    public static int FreePort(int from = 5432)
    {
        // Twenty ports are tried; from 5432, that is 5432–5451. Listening on every address finds a
        // port taken on any of them.
        for (var port = from; port < from + 20; port++)
        {
            try
            {
                var probe = new TcpListener(IPAddress.Any, port);
                probe.Start();
                probe.Stop();
                return port;
            }
            catch (SocketException)
            {
                // taken — the next one
            }
        }

        throw new ServiceException($"На этом компьютере заняты порты {from}–{from + 19}: серверу некуда встать.");
    }

    /// <summary>A password that is read, even spelled out: letters without ambiguous ones.</summary>
    public static string NewPassword() =>
        string.Join("-", Enumerable.Range(0, 3).Select(_ =>
            new string(Enumerable.Range(0, 4).Select(_ => Letters[RandomNumberGenerator.GetInt32(Letters.Length)])
                .ToArray())));

    /// <summary>Sets the server up. The steps are reported to <paramref name="progress"/>.</summary>
    public static async Task<ServerSetupResult> RunAsync(
        ServerSetupRequest request, Action<string>? progress = null)
    {
        var data = Path.Combine(request.Home, "data");
        // A folder that is already filled means a server exists; without this check initdb would
        // refuse to use it or old data would be mixed in.
        if (Directory.Exists(data) && Directory.EnumerateFileSystemEntries(data).Any())
        {
            throw new ServiceException("Сервер на этом компьютере уже есть (" + data + ").");
        }

        Directory.CreateDirectory(request.Home);

        // the server's programs: its own from the program's folder
        progress?.Invoke("Копирую программы сервера…");
        // When the programs already sit in the target folder, the copy is skipped, since it would
        // copy files onto themselves.
        if (!string.Equals(Path.GetFullPath(request.Binaries), Path.GetFullPath(request.ProgramFolder),
                StringComparison.OrdinalIgnoreCase))
        {
            CopyPrograms(request.Binaries, request.ProgramFolder);
        }

        var bin = Path.Combine(request.ProgramFolder, "bin");

        // the database: its superuser's password goes into a temporary file, not on the command line
        progress?.Invoke("Создаю базу сервера…");
        // Two passwords joined make 29 characters, for example "abcd-efgh-jkmn-pqrs-tuvw-xyz2". It
        // is kept only in superuser.dat, and only on Windows.
        var superuser = NewPassword() + "-" + NewPassword();
        var passwordFile = Path.Combine(request.Home, $"initdb-{Guid.NewGuid():N}.tmp");
        await File.WriteAllTextAsync(passwordFile, superuser);
        try
        {
            await RunAsync(Path.Combine(bin, "initdb.exe"),
                ["-D", data, "-U", "postgres", "--pwfile=" + passwordFile,
                 "-A", "scram-sha-256", "-E", "UTF8", "--locale=C", "--locale-provider=icu", "--icu-locale=ru-RU"]);
        }
        finally
        {
            // The password file is deleted even when initdb fails.
            File.Delete(passwordFile);
        }

        Configure(data, request.Port, request.AsService);

        // the server itself — a service (for the network) or a background process
        progress?.Invoke("Запускаю сервер…");
        if (request.AsService)
        {
            // The service runs as NetworkService (S-1-5-20), so that account gets inherited full
            // control over the whole home, data included, before registering.
            await RunAsync("icacls.exe", [request.Home, "/grant", "*S-1-5-20:(OI)(CI)F", "/T", "/Q"]);
            await RunAsync(Path.Combine(bin, "pg_ctl.exe"),
                ["register", "-N", ServiceName, "-U", "NT AUTHORITY\\NetworkService",
                 "-D", data, "-S", "auto", "-w"]);
            await RunAsync("sc.exe", ["config", ServiceName, "DisplayName=", ServiceTitle]);
            await RunAsync("sc.exe", ["description", ServiceName,
                "База программы АвтоПост для нескольких компьютеров (PostgreSQL)."]);
            await RunAsync("sc.exe", ["start", ServiceName]);

            // the rules in the firewall: the others will not get in without them; an old rule of the
            // same name is removed first
            await RunAsync("netsh.exe", ["advfirewall", "firewall", "delete", "rule", "name=" + FirewallRule],
                check: false);
            // Only the local subnet may reach the port; the rule is removed first so that reruns
            // do not pile up copies.
            await RunAsync("netsh.exe", ["advfirewall", "firewall", "add", "rule", "name=" + FirewallRule,
                "dir=in", "action=allow", "protocol=TCP", $"localport={request.Port}",
                "profile=any", "remoteip=localsubnet"]);
            await RunAsync("netsh.exe", ["advfirewall", "firewall", "delete", "rule",
                "name=" + DiscoveryFirewallRule], check: false);
            // This is the UDP port for finding the server in the local network.
            await RunAsync("netsh.exe", ["advfirewall", "firewall", "add", "rule", "name=" + DiscoveryFirewallRule,
                "dir=in", "action=allow", "protocol=UDP", "localport=47822",
                "profile=any", "remoteip=localsubnet"]);
        }
        else
        {
            // a background process, its log beside the data
            await RunAsync(Path.Combine(bin, "pg_ctl.exe"),
                ["start", "-D", data, "-l", Path.Combine(request.Home, "server.log"), "-w"], capture: false);
        }

        // the base of the program and a user of its own — the other PCs of the network get in with it
        progress?.Invoke("Создаю базу программы…");
        var password = NewPassword();
        await using (var connection = await OpenWhenReadyAsync(new NpgsqlConnectionStringBuilder
        {
            Host = "localhost",
            Port = request.Port,
            Username = "postgres",
            Password = superuser,
            Database = "postgres",
            Pooling = false,
        }.ToString()))
        {
            await ExecuteAsync(connection, $"CREATE ROLE velvorix LOGIN PASSWORD '{password}'");
            await ExecuteAsync(connection, "CREATE DATABASE velvorix OWNER velvorix");
        }

        // the superuser's password, and the program's port and password, protected for this PC
        if (OperatingSystem.IsWindows())
        {
            // The LocalMachine scope lets any account on this PC unprotect these files, but not
            // another PC.
            await File.WriteAllBytesAsync(Path.Combine(request.Home, "superuser.dat"),
                ProtectedData.Protect(Encoding.UTF8.GetBytes(superuser), null, DataProtectionScope.LocalMachine));
            // Existing reads this file back as "port|password", for example "5432|k7mq-2hxp-r9ta".
            await File.WriteAllBytesAsync(Path.Combine(request.Home, ProgramFile),
                ProtectedData.Protect(Encoding.UTF8.GetBytes($"{request.Port}|{password}"), null,
                    DataProtectionScope.LocalMachine));
        }

        return new ServerSetupResult(request.Port, password);
    }

    /// <summary>The database this PC's server holds, if it was set up on this PC.</summary>
    public static ServerSetupResult? Existing(string home)
    {
        var file = Path.Combine(home, ProgramFile);
        // Off Windows, or when the file is missing, this reports no server; an unreadable file
        // does the same.
        if (!OperatingSystem.IsWindows() || !File.Exists(file))
        {
            return null;
        }

        try
        {
            var parts = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null,
                DataProtectionScope.LocalMachine)).Split('|');
            // Exactly two parts with a numeric port are required; anything else gives null.
            return parts is [var port, var password] && int.TryParse(port, out var p)
                ? new ServerSetupResult(p, password)
                : null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Stops this PC's server, if it stands.</summary>
    public static Task StopAsync(string programFolder, string home) =>
        RunAsync(Path.Combine(programFolder, "bin", "pg_ctl.exe"),
            ["stop", "-D", Path.Combine(home, "data"), "-m", "fast", "-w"], capture: false, check: true);

    /// <summary>
    /// Copies the server's working files: the programs whole, only the dynamic libraries of its
    /// libraries, and its shared files without the documentation and the languages other than Russian.
    /// </summary>
    private static void CopyPrograms(string from, string to)
    {
        Copy(Path.Combine(from, "bin"), Path.Combine(to, "bin"), _ => true);
        // Only the .dll files are taken from lib.
        Copy(Path.Combine(from, "lib"), Path.Combine(to, "lib"), f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
        // && binds tighter than ||, so this keeps everything outside doc and locale, plus
        // locale\ru\. For example, locale\de\x.mo is skipped and locale\ru\x.mo is copied.
        Copy(Path.Combine(from, "share"), Path.Combine(to, "share"),
            f => !f.StartsWith("doc" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && !f.StartsWith("locale" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || f.StartsWith(Path.Combine("locale", "ru") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The files of a folder into another one, those met.</summary>
    internal static void Copy(string source, string target, Func<string, bool> take)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            if (!take(relative))
            {
                continue;
            }

            var destination = Path.Combine(target, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
    }

    /// <summary>The settings of the base: the local network's PCs get in with the program's login.</summary>
    private static void Configure(string data, int port, bool network)
    {
        // The lines are appended to the end of the file, so these values apply over any earlier
        // line setting the same parameters.
        File.AppendAllLines(Path.Combine(data, "postgresql.conf"),
        [
            "",
            "# АвтоПост",
            $"listen_addresses = '{(network ? "*" : "localhost")}'",
            $"port = {port}",
            "password_encryption = scram-sha-256",
        ]);
        // pg_hba.conf is overwritten, not appended to, so only these rules admit anyone. The
        // private address ranges reach only the velvorix base as the velvorix user.
        File.WriteAllLines(Path.Combine(data, "pg_hba.conf"),
        [
            "# АвтоПост: this PC — every base; the PCs of the local network — the base of the program only.",
            "host all all 127.0.0.1/32 scram-sha-256",
            "host all all ::1/128 scram-sha-256",
            "host velvorix velvorix 10.0.0.0/8 scram-sha-256",
            "host velvorix velvorix 172.16.0.0/12 scram-sha-256",
            "host velvorix velvorix 192.168.0.0/16 scram-sha-256",
        ]);
    }

    /// <summary>Waits until the server has started: up to 60 retries, half a second apart.</summary>
    private static async Task<NpgsqlConnection> OpenWhenReadyAsync(string connectionString)
    {
        // Attempts 0 to 60 make 61 tries, about 30 seconds of waiting in all. After the last one,
        // or on any error other than NpgsqlException, the exception leaves this method.
        for (var attempt = 0; ; attempt++)
        {
            var connection = new NpgsqlConnection(connectionString);
            try
            {
                await connection.OpenAsync();
                return connection;
            }
            catch (Exception e) when (attempt < 60 && e is NpgsqlException)
            {
                await connection.DisposeAsync();
                await Task.Delay(500);
            }
        }
    }

    private static async Task ExecuteAsync(NpgsqlConnection connection, string sql)
    {
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>Runs a program; when checked, a failure is reported with its output.</summary>
    private static async Task RunAsync(string exe, IEnumerable<string> arguments,
        bool capture = true, bool check = true)
    {
        var info = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = capture,
            RedirectStandardError = capture,
        };
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        using var process = Process.Start(info)
            ?? throw new ServiceException("Не удалось запустить " + Path.GetFileName(exe) + ".");
        // Both streams are read at once, before the wait, so that a child filling one pipe cannot
        // stall while only the other is being read.
        var output = capture ? process.StandardOutput.ReadToEndAsync() : Task.FromResult("");
        var errors = capture ? process.StandardError.ReadToEndAsync() : Task.FromResult("");
        // The wait lasts up to five minutes; past that, a TimeoutException leaves this method.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(5));
        var text = (await output + "\n" + await errors).Trim();
        if (check && process.ExitCode != 0)
        {
            throw new ServiceException(
                $"Не удалось поставить сервер: {Path.GetFileName(exe)} — код {process.ExitCode}.\n{text}");
        }
    }
}

/// <summary>What the base holds — for switching over to it.</summary>
/// <param name="HasProgramBase">there is a base of this program</param>
/// <param name="Organization">the firm's name written in it</param>
public sealed record ServerBaseInfo(bool HasProgramBase, string? Organization, int Orders);
