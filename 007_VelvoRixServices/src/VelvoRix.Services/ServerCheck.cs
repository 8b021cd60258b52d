using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Npgsql;

namespace VelvoRix.Services;

/// <summary>
/// One line of the connection check for support: the step, its result
/// (true — passed, false — failed, null — not checked) and the explanation.
/// </summary>
public sealed record ServerCheckStep(string Title, bool? Ok, string Text)
{
    public string Mark => Ok is true ? "✓" : Ok is false ? "✗" : "—";
    public override string ToString() => $"{Mark} {Title}: {Text}";
}

/// <summary>
/// Step-by-step check of the connection to the database server: address, network,
/// port, password and the program base. Each failed step gets its own explanation,
/// so an unreachable host, a closed port, a wrong password and a missing base
/// look different to the user and to support.
/// </summary>
public static class ServerCheck
{
    public const string NotFoundHint =
        "Сервер не нашёлся. Проверьте: программа на компьютере-сервере открыта; " +
        "компьютеры в одной сети (один роутер, не гостевой Wi-Fi); VPN выключен — " +
        "здесь и на сервере; брандмауэр Windows на сервере не блокирует программу. " +
        "Можно ввести адрес вручную (он показан на сервере: Настройки → " +
        "«Несколько компьютеров») и нажать «Проверить связь».";

    /// <summary>
    /// The first PostgreSQL, socket or timeout error in the chain of inner exceptions:
    /// the outer ones only say that the operation failed.
    /// </summary>
    public static Exception Cause(Exception ex)
    {
        Exception? found = null;
        for (Exception? e = ex; e is not null; e = e.InnerException)
            if (e is PostgresException or SocketException or TimeoutException && found is null)
                found = e;

        return found ?? ex;
    }

    /// <summary>A connection error as a message for the user.</summary>
    public static string Explain(Exception ex, ServerConnection server)
    {
        var cause = Cause(ex);
        return cause switch
        {
            PostgresException { SqlState: PostgresErrorCodes.InvalidPassword }
                => $"Неверный пароль подключения к серверу {server.Where}. Пароль показан на сервере: " +
                   "Настройки → «Несколько компьютеров».",
            PostgresException { SqlState: PostgresErrorCodes.InvalidAuthorizationSpecification }
                => $"Сервер {server.Where} не пускает этот компьютер: он пускает только компьютеры своей локальной сети. " +
                   "Подключите этот компьютер к той же сети (тот же роутер, без VPN).",
            PostgresException { SqlState: PostgresErrorCodes.InvalidCatalogName }
                => $"На сервере {server.Where} нет базы «{server.Database}».",
            PostgresException { SqlState: PostgresErrorCodes.CannotConnectNow }
                => $"Сервер {server.Where} ещё запускается — подождите минуту и повторите.",
            PostgresException { SqlState: PostgresErrorCodes.TooManyConnections }
                => $"К серверу {server.Where} подключено слишком много компьютеров — закройте программу на лишних.",
            SocketException { SocketErrorCode: SocketError.ConnectionRefused }
                => $"Компьютер {server.Host} отвечает, но не принимает подключения на порту {server.Port}: служба «АвтоПост Сервер» " +
                   "на нём не запущена или порт не тот (обычно 5432). На сервере: Настройки → «Несколько компьютеров».",
            SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData }
                => $"Компьютер «{server.Host}» не найден в сети: проверьте адрес. Надёжнее IP-адрес — он " +
                   "показан на сервере: Настройки → «Несколько компьютеров».",
            SocketException { SocketErrorCode: SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostUnreachable }
                => $"Сеть до компьютера {server.Host} недоступна: этот компьютер не в той сети (другой Wi-Fi, кабель, включён VPN).",
            _ => NoAnswer(server),
        };
    }

    private static string NoAnswer(ServerConnection server)
        => $"Компьютер {server.Where} не отвечает. Проверьте: компьютер-сервер включён и программа на нём открыта; " +
           "оба компьютера в одной сети (один роутер, не гостевой Wi-Fi); VPN выключен — и здесь, и на сервере; брандмауэр Windows на сервере " +
           $"пускает порт {server.Port} (программа открывает его сама, когда делает компьютер сервером).";

    /// <summary>
    /// One pass of the check. The steps go in order, each one needs the previous:
    /// no port without an address, no base without the password. Once a step fails,
    /// the remaining ones are listed as not checked.
    /// </summary>
    public static async Task<List<ServerCheckStep>> RunAsync(
        ServerConnection server, TimeSpan? wait = null, CancellationToken cancel = default)
    {
        var timeout = wait ?? TimeSpan.FromSeconds(3);
        var steps = new List<ServerCheckStep>();

        void PendingSteps(string[] titles)
            => steps.AddRange(titles.Select(t => new ServerCheckStep(t, null, "не проверялось")));

        // DNS separately from the port: «the address is not found», «the port is closed» and «the password is not suitable» are different answers.
        IPAddress[] addresses;
        try
        {
            addresses = IPAddress.TryParse(server.Host, out var ip)
                ? [ip]
                : await Dns.GetHostAddressesAsync(server.Host, cancel);
            if (addresses.Length == 0) throw new SocketException((int)SocketError.HostNotFound);
            steps.Add(new ServerCheckStep("Адрес", true, string.Join(", ", addresses.Select(a => a.ToString()))));
        }
        catch (SocketException ex)
        {
            steps.Add(new ServerCheckStep("Адрес", false, Explain(ex, server)));
            PendingSteps(["Сеть", "Порт", "Пароль", "База программы"]);
            return steps;
        }

        var (sameLan, vpn) = Network(addresses);
        // A loopback address is this computer itself; otherwise a server outside
        // the local subnets usually means a VPN or another router.
        steps.Add(new ServerCheckStep("Сеть", sameLan || IPAddress.IsLoopback(addresses[0]) ? true : null,
            (!sameLan && !IPAddress.IsLoopback(addresses[0])
                ? "сервер не в локальной сети этого компьютера" +
                  (vpn is not null ? $" — включён VPN («{vpn}»): выключите его" : "") +
                  " (так бывает и при нескольких роутерах — тогда порт покажет, есть ли связь)"
                : "сервер в сети этого компьютера")));

        using (var client = new TcpClient(addresses[0].AddressFamily))
        {
            try
            {
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                limit.CancelAfter(timeout);
                await client.ConnectAsync(addresses[0], server.Port, limit.Token);
                steps.Add(new ServerCheckStep("Порт", true, $"{server.Port} принимает подключения"));
            }
            catch (Exception ex) when ((ex is SocketException or OperationCanceledException) && !cancel.IsCancellationRequested)
            {
                steps.Add(new ServerCheckStep("Порт", false, Explain(ex is SocketException se ? se : new TimeoutException(), server)));
                PendingSteps(["Пароль", "База программы"]);
                return steps;
            }
        }

        try
        {
            var info = await ServerTransferService.ProbeAsync(server);
            steps.Add(new ServerCheckStep("Пароль", true, "сервер пускает этот компьютер"));
            steps.Add(new ServerCheckStep("База программы", info.HasProgramBase,
                info.HasProgramBase
                    ? $"«{info.Organization ?? "без названия"}», нарядов: {info.Orders}"
                    : "базы программы на сервере ещё нет — сначала «Сделать этот компьютер сервером» на основном компьютере"));
        }
        catch (ServiceException ex)
        {
            var auth = Cause(ex) is PostgresException { SqlState: PostgresErrorCodes.InvalidPassword or PostgresErrorCodes.InvalidAuthorizationSpecification };
            steps.Add(new ServerCheckStep("Пароль", auth ? false : null, auth ? ex.Message : "не проверялось"));
            steps.Add(new ServerCheckStep("База программы", auth ? null : false, auth ? "не проверялось" : ex.Message));
        }

        return steps;
    }

    /// <summary>
    /// Whether the server is in one of this computer's IPv4 subnets, and the name of
    /// an active VPN adapter, if any — a VPN is a common reason the server's port
    /// can't be reached.
    /// </summary>
    private static (bool SameLan, string? Vpn) Network(IReadOnlyList<IPAddress> addresses)
    {
        var sameLan = false;
        string? vpn = null;

        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                         .Where(n => n.OperationalStatus == OperationalStatus.Up))
            {
                var name = nic.Name + " " + nic.Description;
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel
                    || new[] { "vpn", "wireguard", "openvpn", "tap-", "tun", "cisco", "fortinet", "kaspersky", "proton", "outline" }
                        .Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase)))
                    vpn ??= nic.Name;

                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var mask = unicast.IPv4Mask;
                    if (mask is null) continue;
                    if (addresses.Any(a => a.AddressFamily == AddressFamily.InterNetwork && SameSubnet(a, unicast.Address, mask)))
                        sameLan = true;
                }
            }
        }
        catch (NetworkInformationException)
        {
        }

        return (sameLan, vpn);
    }

    private static bool SameSubnet(IPAddress a, IPAddress b, IPAddress mask)
    {
        var x = a.GetAddressBytes();
        var y = b.GetAddressBytes();
        // Addresses and mask must be of the same length.
        if (x.Length != mask.GetAddressBytes().Length || y.Length != mask.GetAddressBytes().Length)
            return false;
        return x.Zip(y, mask.GetAddressBytes()).All(t => (t.First & t.Third) == (t.Second & t.Third));
    }
}
