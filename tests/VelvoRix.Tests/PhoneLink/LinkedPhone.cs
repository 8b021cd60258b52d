/*
 * Starts a test host with the phone-link server bound to loopback on free ports and an empty
 * temporary app folder. It opens a pairing invitation and then plays the phone: an HttpClient that
 * accepts only the server certificate whose fingerprint matches the invitation. Callers use
 * StartAsync first, then PairAsync before any authorized call, because PairAsync puts the bearer
 * token on the shared client. LinkAsync takes that token to open the WebSocket, and SendAsync and
 * ReceiveAsync exchange single JSON text frames. DisposeAsync stops the server, disposes the host
 * and deletes the app folder.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using VelvoRix.Phone.Contracts;
using VelvoRix.PhoneLink;
using VelvoRix.Services.Suppliers;

namespace VelvoRix.Tests.PhoneLink;

/// <summary>Программа с сервером телефона, как её поднимает App (AddVelvoRixCore + AddPhoneLink, на loopback),
/// и телефон: HTTPS к ПК, доверяет только сертификату с отпечатком из QR спарки.</summary>
public sealed class LinkedPhone : IAsyncDisposable
{
    /// <summary>
    /// Private, so a LinkedPhone exists only through StartAsync, which fills Invitation and Http
    /// right after construction.
    /// </summary>
    private LinkedPhone(TestHost host, PhoneLinkOptions options) => (Host, Options) = (host, options);

    public TestHost Host { get; }
    public PhoneLinkOptions Options { get; }
    /// <summary>
    /// Looked up from the host's services each time it is read.
    /// </summary>
    public PhoneLinkServer Server => Host.Get<PhoneLinkServer>();
    /// <summary>
    /// Null until StartAsync assigns it; the null-forgiving initializer only silences the compiler.
    /// </summary>
    public PairingInvitation Invitation { get; private set; } = null!;
    public HttpClient Http { get; private set; } = null!;

    public static async Task<LinkedPhone> StartAsync()
    {
        // Set for the whole process before FromEnvironment reads it, so the server binds to
        // loopback; later tests in the same process see the same value.
        Environment.SetEnvironmentVariable(PhoneLinkOptions.BindVariable, "loopback");
        // Each port comes from FreePort, and the app folder is a fresh temp directory, so one
        // test's files never show up in another test's folder.
        var options = PhoneLinkOptions.FromEnvironment() with
        {
            HttpsPort = FreePort(), DownloadPort = FreePort(), DiscoveryPort = FreePort(),
            AppFolder = Directory.CreateTempSubdirectory("velvorix-apk-").FullName,
        };
        var host = await TestHost.StartAsync(s => s
            .AddSingleton<ISecretProtector>(new SecretProtector.AesSecretProtector())
            .AddPhoneLink(options));
        var phone = new LinkedPhone(host, options);
        // Pairing is opened before the client is built because Pinned compares every server
        // certificate against Invitation.Fingerprint.
        phone.Invitation = await phone.Server.BeginPairingAsync();
        // The callback replaces normal chain validation: the server's certificate passes only when
        // its fingerprint equals the invitation's.
        phone.Http = new HttpClient(new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = phone.Pinned } })
        {
            BaseAddress = new Uri($"https://127.0.0.1:{options.HttpsPort}"),
        };
        return phone;
    }

    /// <summary>
    /// Ignores the chain and the policy errors; returns true only for a non-null certificate whose
    /// raw data fingerprints to the value from the invitation.
    /// </summary>
    private bool Pinned(object _, System.Security.Cryptography.X509Certificates.X509Certificate? certificate,
        System.Security.Cryptography.X509Certificates.X509Chain? __, System.Net.Security.SslPolicyErrors ___) =>
        certificate != null && PhoneProtocol.Fingerprint(certificate.GetRawCertData()) == Invitation.Fingerprint;

    /// <summary>Спарка кодом из QR; дальше телефон ходит со своим токеном.</summary>
    public async Task<string> PairAsync()
    {
        // Sends the invitation code with a device name; EnsureSuccessStatusCode turns a refusal
        // into an exception here.
        var answer = await Http.PostAsJsonAsync("/api/phone/pair", new PairRequest(Invitation.Code, "Redmi"), PhoneProtocol.Json);
        answer.EnsureSuccessStatusCode();
        var token = (await answer.Content.ReadFromJsonAsync<PairResponse>(PhoneProtocol.Json))!.Token;
        // From here on every request on Http carries this token.
        Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return token;
    }

    /// <summary>Живая связь телефона с ПК.</summary>
    public async Task<ClientWebSocket> LinkAsync(string token)
    {
        var socket = new ClientWebSocket();
        // The WebSocket handshake does not go through Http, so it needs its own Authorization
        // header and the same certificate pin.
        socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        socket.Options.RemoteCertificateValidationCallback = Pinned;
        await socket.ConnectAsync(new Uri($"wss://127.0.0.1:{Options.HttpsPort}/api/phone/link"), CancellationToken.None);
        return socket;
    }

    public static Task SendAsync(WebSocket socket, LinkMessage message) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, PhoneProtocol.Json), WebSocketMessageType.Text, true, CancellationToken.None);

    public static async Task<LinkMessage> ReceiveAsync(WebSocket socket)
    {
        // One receive into a 16 KiB buffer, and only the bytes of that first part are parsed. The
        // 10-second token makes a missing reply fail the test instead of hanging it.
        var buffer = new byte[16 * 1024];
        var part = await socket.ReceiveAsync(buffer, new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        return JsonSerializer.Deserialize<LinkMessage>(buffer.AsSpan(0, part.Count), PhoneProtocol.Json)!;
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free loopback port, which is released when the socket is
    /// disposed, before the server binds it.
    /// </summary>
    private static int FreePort()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    /// <summary>
    /// The client is disposed first, then the server is stopped before the host goes, and the app
    /// folder is deleted last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await Server.StopAsync();
        await Host.DisposeAsync();
        Directory.Delete(Options.AppFolder, true);
    }
}
