using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using VelvoRix.Services.Suppliers;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace VelvoRix.Services;

/// <summary>
/// Where the server database lives.
///
/// Almost every installation runs its own database on the same PC as the application, and then the
/// choice never even comes up — <c>IsHere</c>: change nothing, the software behaves exactly as it
/// always did. Only a second PC needs an address; that is what the file is for.
/// </summary>
/// <remarks>
/// <para>
/// Kept as a file in the data folder and chosen at start-up, before the database exists,
/// because it is what decides WHICH database to open.
/// </para>
/// </remarks>
public sealed record ServerConnection(string Host, int Port, string Database, string Username, string Password)
{
    public const string FileName = "server.json";
    public const int DefaultPort = 5432;
    public const string DefaultDatabase = "velvorix";
    public const string DefaultUser = "velvorix";

    public string ConnectionString => new NpgsqlConnectionStringBuilder
    {
        Host = Host,
        Port = Port,
        Database = Database,
        Username = Username,
        Password = Password,
        Timeout = 5, // a dead address is discovered in seconds, not the driver's 15, before a form opens
    }.ToString();

    /// <summary>This exact PC: "localhost", "127.0.0.1", "::1", or its own name.</summary>
    public bool IsHere
    {
        get
        {
            var h = Host;
            if (h is "localhost" or "127.0.0.1" or "::1") return true;
            // Machine names are compared without regard to case, as Windows treats them.
            return string.Equals(Host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>"пк-01" / "пк-01:5433" — what the settings screen shows.</summary>
    public string Where => Port == DefaultPort ? Host : $"{Host}:{Port}";

    public static string PathIn(string dataDir) => Path.Combine(dataDir, FileName);

    /// <summary>Null when there is no such file — no one here has asked for it, and nothing changes.</summary>
    public static ServerConnection? Load(string dataDir)
    {
        var path = PathIn(dataDir);
        if (!File.Exists(path)) return null;

        Stored? stored;
        try
        {
            stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            throw new ServiceException($"Файл подключения к серверу повреждён ({path}).", ex);
        }

        // A file with no host is an error, not null: null means only that there is no file.
        if (stored is null || string.IsNullOrWhiteSpace(stored.Host))
            throw new ServiceException($"В файле подключения к серверу нет адреса сервера ({path}).");

        var password = OperatingSystem.IsWindows() ? new DpapiSecretProtector().Unprotect(stored.Password ?? "") : null;
        if (password is null)
            // Wrong account — say what to do about it.
            throw new ServiceException("Пароль подключения к серверу сохранён другим пользователем Windows — подключитесь к серверу заново.");

        // A file with no database or user name gets the defaults.
        return new ServerConnection(stored.Host, stored.Port, stored.Database ?? DefaultDatabase, stored.Username ?? DefaultUser, password);
    }

    public void Save(string dataDir)
    {
        // The password is stored only in Windows-protected form, so nothing is written elsewhere.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        Directory.CreateDirectory(dataDir);

        var stored = new Stored(Host, Port, Database, Username, new DpapiSecretProtector().Protect(Password));
        var path = PathIn(dataDir);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".tmp", path, overwrite: true); // never left half-written: it is read before the database exists
    }

    private sealed record Stored(string? Host, int Port, string? Database, string? Username, string? Password);
}

/// <summary>What the database server itself answers on the local network.</summary>
public sealed record FoundServer(string Address, string Pc, int Port, string Database, string Organization);

/// <summary>
/// The server answers who it is — nobody types anything on the other PCs.
/// </summary>
/// <remarks>
/// <para>
/// UDP only, with a timeout: a port that is not answering must never stop a start-up —
/// the client will still connect to the address it already knows.
/// </para>
/// </remarks>
public static class ServerDiscovery
{
    /// <summary>The port the server answers on — kept away from PostgreSQL's own (5432).</summary>
    public const int Port = 47822;

    private const string Request = "VELVORIX-SERVER-1?";

    /// <summary>False when the port is already taken on this PC — nothing else here is affected.</summary>
    public static bool Answer(Func<FoundServer> describe, CancellationToken stop, ILogger? log = null, int port = Port)
    {
        UdpClient udp;
        try
        {
            // The port is bound on every address, so requests arrive from all of this PC's
            // networks.
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
        }
        catch (SocketException ex)
        {
            // Something else owns the port on this PC — the rest of the software does not depend on it.
            log?.LogWarning(ex, "Server discovery port {Port} is busy — the other PCs find this server by its address only", port);
            return false;
        }

        // Disposing the socket is what wakes a pending receive once stop is signalled; the loop
        // then ends on ObjectDisposedException.
        stop.Register(udp.Dispose);

        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    var got = await udp.ReceiveAsync(stop);
                    // Anything other than the exact request text is dropped without a reply, so
                    // strangers on the port get nothing back.
                    if (System.Text.Encoding.ASCII.GetString(got.Buffer) != Request) continue;

                    // describe runs for each request, so every answer reflects the state at that
                    // moment. The reply goes to the sender's own port.
                    await udp.SendAsync(JsonSerializer.SerializeToUtf8Bytes(describe()), got.RemoteEndPoint, stop);
                }
                catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { break; }
                catch (SocketException) { } // one odd packet does not stop the answering
            }
        }, stop);

        return true;
    }

    public static async Task<List<FoundServer>> FindAsync(TimeSpan wait, IReadOnlyList<IPEndPoint>? to = null)
    {
        // The address the answer came from is the one to use: on a PC with a VPN and a second
        // network address, that is the one the other PCs can reach.
        using var udp = new UdpClient(0) { EnableBroadcast = true };
        var request = System.Text.Encoding.ASCII.GetBytes(Request);
        to ??= Broadcasts().Select(b => new IPEndPoint(b, Port)).ToList();

        foreach (var ep in to)
        {
            try { await udp.SendAsync(request, ep); }
            catch (SocketException) { } // a PC with no network of that kind — it answers on the rest
        }

        var found = new List<FoundServer>();
        // The wait covers all the answers together. The loop ends only when it runs out, so a
        // search always takes the full wait.
        using var stop = new CancellationTokenSource(wait);
        while (true)
        {
            UdpReceiveResult got;
            try { got = await udp.ReceiveAsync(stop.Token); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }

            try
            {
                var it = JsonSerializer.Deserialize<FoundServer>(got.Buffer);
                // Whatever address the server put in its own answer is never kept.
                if (it is not null) found.Add(it with { Address = got.RemoteEndPoint.Address.ToString() });
            }
            catch (JsonException) { } // a stranger on the port — not one of us
        }

        // One server can answer both the general and the directed broadcast, so it arrives twice;
        // the same address and port count once.
        return found.DistinctBy(s => (s.Address, s.Port)).OrderBy(s => s.Pc, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static List<IPAddress> Broadcasts()
    {
        // 255.255.255.255 reaches the local segment; the directed ones reach every network this PC has.
        var all = new List<IPAddress> { IPAddress.Broadcast };
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;

            foreach (var a in nic.GetIPProperties().UnicastAddresses)
            {
                // Only IPv4 has broadcast addresses, and an address with no mask gives no network
                // to compute one for.
                if (a.Address.AddressFamily != AddressFamily.InterNetwork || a.IPv4Mask is null) continue;
                var ip = a.Address.GetAddressBytes();
                var mask = a.IPv4Mask.GetAddressBytes();
                all.Add(new IPAddress(ip.Select((b, i) => (byte)(b | ~mask[i])).ToArray()));
            }
        }
        // Two interfaces on the same network give the same broadcast address, so it is sent to
        // only once.
        return all.Distinct().ToList();
    }
}
