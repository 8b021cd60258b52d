/*
 * Runs the PC side of the link with a paired phone. It hosts a Kestrel web app that serves a JSON
 * API over HTTPS using the stored certificate and the APK over plain HTTP on a second port,
 * answers UDP discovery datagrams, and keeps a WebSocket link to the phone. StartAsync and
 * StopAsync share one semaphore and build or tear down the web host and the UDP listener together.
 * The pairing endpoint consumes a one-time code, and every other API route first passes a
 * bearer-token filter. Requests sent to the phone park a TaskCompletionSource in _dials under a
 * fresh id, and the link loop completes it when the phone's reply carries that id back. _device
 * and _link feed Report, which rebuilds Status and raises StatusChanged.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using VelvoRix.Data.Entities;
using VelvoRix.Phone.Contracts;
using VelvoRix.Services;
using VelvoRix.Services.Sip;

namespace VelvoRix.PhoneLink;

/// <summary>Что телефон читает из QR спарки: адреса ПК, порт, одноразовый код и отпечаток сертификата.</summary>
public sealed record PairingInvitation(IReadOnlyList<string> Hosts, int Port, string Code, string Fingerprint)
{
    public string Format() => $"velvorix://pair?h={string.Join(',', Hosts)}&p={Port}&c={Code}&f={Fingerprint}";
}

/// <summary>
/// Сервер ПК для телефона приёмки: HTTPS API (Kestrel), APK на отдельном порту, ответ на поиск по сети (UDP)
/// и живая связь (WebSocket с <see cref="LinkMessage"/>): ПК просит телефон набрать номер, телефон сообщает о звонках.
/// </summary>
public sealed class PhoneLinkServer(PhoneLinkOptions options, PhoneDeviceService devices, PairingSecrets secrets,
    PhoneCertificateStore certificates, PhoneDataService data, CallLogService calls, ILogger<PhoneLinkServer> log)
{
    /// <summary>Сколько ждать, пока телефон ответит на просьбу позвонить.</summary>
    private static readonly TimeSpan DialWait = TimeSpan.FromSeconds(10);

    /// <summary>Сколько ждать, пока телефон ответит на закрытие связи; молчащему связь обрывается.</summary>
    private static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// One holder at a time, so concurrent StartAsync and StopAsync calls cannot build two hosts or
    /// dispose a host while it is starting.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Pending phone requests keyed by the id sent in the message. AskAsync adds an entry and
    /// removes it in finally; LinkAsync completes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<DialResultDto>> _dials = new();
    /// <summary>
    /// Built with a two-minute span and used only by ChangeAsync to answer a repeated
    /// Idempotency-Key.
    /// </summary>
    private readonly RecentChanges _recent = new(TimeSpan.FromMinutes(2));
    private WebApplication? _app;
    private UdpClient? _discovery;
    /// <summary>
    /// The current WebSocket. A newer connection overwrites it, and LinkAsync clears it only if it
    /// still holds that loop's own socket.
    /// </summary>
    private WebSocket? _link;
    private PhoneDevice? _device;

    public PhoneLinkStatus Status { get; private set; } = PhoneLinkStatus.None;

    public event Action? StatusChanged;
    public event Action<PhoneDevice>? Paired;
    public event Action<PhoneCall, CallDto>? CallReported;
    public event Action? DataChanged;

    /// <summary>При запуске программы: сервер поднимается, только если телефон уже привязан.</summary>
    public async Task StartIfPairedAsync()
    {
        await devices.ClaimEarlierAsync();
        _device = await devices.ActiveAsync();
        // Reports before starting, so the UI gets a status even when no phone is paired and the
        // server stays down.
        Report();
        if (_device != null) await StartAsync();
    }

    /// <summary>Новая спарка: сервер поднят, секрет выдан; прежний секрет больше не годен.</summary>
    public async Task<PairingInvitation> BeginPairingAsync()
    {
        // The server must be listening before the code is handed out, so that the phone can reach
        // /api/phone/pair as soon as it scans the QR.
        await StartAsync();
        var certificate = await certificates.GetOrCreateAsync();
        // Fingerprint of the same certificate Kestrel serves over HTTPS, so the phone can check
        // that it reached this PC.
        return new PairingInvitation(LocalAddresses(options.LoopbackOnly), options.HttpsPort, secrets.Issue(),
            PhoneCertificateStore.FingerprintOf(certificate));
    }

    public void CancelPairing() => secrets.Cancel();

    /// <summary>Отвязать телефон: спарки этого ПК гаснут, сервер останавливается.</summary>
    public async Task UnpairAsync()
    {
        // The code is cancelled before revoking, so no outstanding code can pair a phone during
        // the revoke. _device is cleared before StopAsync, whose closing Report then publishes
        // PhoneLinkStatus.None.
        secrets.Cancel();
        await devices.RevokeAsync();
        _device = null;
        await StopAsync();
    }

    /// <summary>Ссылки на APK по адресам этого ПК.</summary>
    public IEnumerable<string> DownloadLinks() =>
        LocalAddresses(options.LoopbackOnly).Select(a => $"http://{a}:{options.DownloadPort}/app");

    public Task<List<PhoneDevice>> OtherPhonesAsync() => devices.OthersAsync();

    /// <summary>IPv4-адреса ПК в сети (для QR и ссылок).</summary>
    public static IReadOnlyList<string> LocalAddresses(bool loopback) => loopback
        ? ["127.0.0.1"]
        : NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.Address.ToString()).Distinct().ToList();

    /// <summary>Просит телефон набрать номер и ждёт его ответа.</summary>
    public async Task<DialResult> DialAsync(string number, string? name, CancellationToken cancel = default)
    {
        // A 32-character hex id (format "N"). The phone echoes it in its result, which lets
        // LinkAsync find this request in _dials.
        var id = Guid.NewGuid().ToString("N");
        return await AskAsync(new LinkMessage(LinkTypes.Dial) { Dial = new DialDto(id, number, name) }, id, DialOutcome.Dialing, cancel);
    }

    /// <summary>Просит телефон показать во весь экран QR подписки клиента на MAX.</summary>
    public async Task<DialResult> ShowQrAsync(int clientId, string client, CancellationToken cancel = default)
    {
        var id = Guid.NewGuid().ToString("N");
        return await AskAsync(new LinkMessage(LinkTypes.ShowQr) { Qr = new ShowQrDto(id, clientId, client) }, id, DialOutcome.Shown, cancel);
    }

    /// <summary>
    /// Shared by DialAsync and ShowQrAsync. If the phone answers Ok, the result is the caller's
    /// success outcome; otherwise the phone's error becomes Failed, a 10-second silence becomes
    /// NoAnswer, and a socket failure becomes NotConnected.
    /// </summary>
    private async Task<DialResult> AskAsync(LinkMessage message, string id, DialOutcome done, CancellationToken cancel)
    {
        // Both checks come before anything is registered, so a refused request leaves nothing in
        // _dials.
        if (_device == null) return new DialResult(DialOutcome.NoPhone, "Телефон приёмки не привязан.");
        if (_link is not { State: WebSocketState.Open } link)
            return new DialResult(DialOutcome.NotConnected, "Телефон приёмки не на связи.");
        // With RunContinuationsAsynchronously, TrySetResult in the link loop does not run this
        // caller's continuation inline on the receive loop.
        var answer = new TaskCompletionSource<DialResultDto>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before sending, so a reply that arrives quickly still finds its
        // waiter.
        _dials[id] = answer;
        try
        {
            await SendAsync(link, message, cancel);
            // WaitAsync throws TimeoutException after DialWait. Cancellation throws
            // OperationCanceledException, which neither catch below handles, so it reaches the
            // caller.
            var result = await answer.Task.WaitAsync(DialWait, cancel);
            return result.Ok
                ? new DialResult(done) { Note = result.Note }
                : new DialResult(DialOutcome.Failed, result.Error ?? "Телефон не смог выполнить просьбу.");
        }
        catch (TimeoutException) { return new DialResult(DialOutcome.NoAnswer, "Телефон не ответил."); }
        catch (WebSocketException) { return new DialResult(DialOutcome.NotConnected, "Телефон приёмки не на связи."); }
        finally { _dials.TryRemove(id, out _); }
    }

    public async Task StartAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Calling StartAsync while a host exists does nothing; BeginPairingAsync relies on
            // this when the server is already up.
            if (_app != null) return;
            var certificate = await certificates.GetOrCreateAsync();
            var builder = WebApplication.CreateSlimBuilder();
            // Removes the framework's logging providers, so the host writes nothing through them.
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k =>
            {
                if (options.LoopbackOnly)
                {
                    k.Listen(IPAddress.Loopback, options.HttpsPort, l => l.UseHttps(certificate));
                    k.Listen(IPAddress.Loopback, options.DownloadPort);
                }
                else
                {
                    k.ListenAnyIP(options.HttpsPort, l => l.UseHttps(certificate));
                    k.ListenAnyIP(options.DownloadPort);
                }
            });
            var app = builder.Build();
            app.UseWebSockets();
            Map(app);
            // _app is assigned only after the host has started, so a failed bind leaves it null
            // and a later call tries again.
            await app.StartAsync();
            _app = app;
            _discovery = new UdpClient(new IPEndPoint(options.LoopbackOnly ? IPAddress.Loopback : IPAddress.Any, options.DiscoveryPort));
            // Runs in the background without being awaited; the loop ends when StopAsync disposes
            // this client.
            _ = AnswerDiscoveryAsync(_discovery);
        }
        finally { _gate.Release(); }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Disposing the client makes the pending ReceiveAsync throw, which ends
            // AnswerDiscoveryAsync.
            _discovery?.Dispose();
            _discovery = null;
            // The close handshake gets CloseWait (2 s). A timeout or a socket error aborts the
            // socket instead, so StopAsync cannot hang on a silent phone.
            if (_link is { State: WebSocketState.Open } link)
                try { await link.CloseAsync(WebSocketCloseStatus.NormalClosure, null, new CancellationTokenSource(CloseWait).Token); }
                catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException) { link.Abort(); }
            if (_app != null) { await _app.StopAsync(); await _app.DisposeAsync(); }
            _app = null;
        }
        finally { _gate.Release(); }
        // Runs after the semaphore is released, so StatusChanged handlers run without the gate
        // held.
        Report();
    }

    private void Map(WebApplication app)
    {
        // Pattern for the HTTPS port under any host name. It keeps API routes off the download
        // port, and the /app route below is held to the download port the same way.
        var api = $"*:{options.HttpsPort}";
        app.MapGet("/app", () =>
        {
            // The APK is looked up on each request, so a file placed later is served without
            // restarting.
            var apk = Path.Combine(options.AppFolder, "Phone-App.apk");
            return File.Exists(apk)
                ? Results.File(apk, "application/vnd.android.package-archive", "Phone-App.apk")
                : Results.NotFound("Приложение для телефона не найдено на этом ПК.");
        }).RequireHost($"*:{options.DownloadPort}");

        app.MapGet("/api/phone/hello", () => Json(new HelloDto("VelvoRix",
            typeof(PhoneLinkServer).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"))).RequireHost(api);
        app.MapPost("/api/phone/pair", async (HttpRequest http) =>
        {
            // An empty or null JSON body gives a null request, and its code then reaches
            // TryConsume as null.
            var request = await http.ReadFromJsonAsync<PairRequest>(PhoneProtocol.Json);
            if (!secrets.TryConsume(request?.Code))
                return Json(new ErrorDto("Код привязки неверен или устарел — начните привязку на ПК заново.", "pair-refused"), 403);
            // The returned token is what the phone later sends as "Bearer <token>". The new device
            // becomes _device, and its status is reported before Paired fires.
            var (device, token) = await devices.PairAsync(request!.DeviceName);
            _device = device;
            Report();
            Paired?.Invoke(device);
            return Json(new PairResponse(token));
        }).RequireHost(api);

        // Всё дальше — только для сопряжённого телефона, на адресе API.
        var paired = app.MapGroup("").AddEndpointFilter(OnlyPairedAsync).RequireHost(api);
        paired.MapGet("/api/phone/session", () => Json(data.Session()));
        // A missing date query parameter falls back to today's date.
        paired.MapGet("/api/phone/day", async (DateTime? date) => Json(await data.DayAsync(date ?? DateTime.Today)));
        // Writes go through ChangeAsync: the body is read inside it, so a repeated Idempotency-Key
        // can be answered by _recent, and a ServiceException becomes an ErrorDto.
        paired.MapPut("/api/phone/appointments/{id:int}", async (int id, HttpRequest http) =>
            await ChangeAsync(http, async () => Json(await data.SaveAppointmentAsync(id,
                (await http.ReadFromJsonAsync<AppointmentSaveDto>(PhoneProtocol.Json))!))));
        paired.MapPost("/api/clients", async (HttpRequest http) =>
            await ChangeAsync(http, async () => Json(await data.AddClientAsync(
                (await http.ReadFromJsonAsync<ClientSaveDto>(PhoneProtocol.Json))!))));
        paired.MapGet("/api/phone/orders", async (DateTime? date) => Json(await data.OrdersAsync(date ?? DateTime.Today)));
        // Reads wrapped in AnswerAsync turn a ServiceException into an ErrorDto; unwrapped reads
        // let it escape as a server error.
        paired.MapGet("/api/phone/orders/{id:int}", async (int id) => await AnswerAsync(async () => Json(await data.OrderAsync(id))));
        paired.MapPost("/api/phone/orders", async (HttpRequest http) =>
            await ChangeAsync(http, async () => Json(await data.SaveOrderAsync(
                (await http.ReadFromJsonAsync<OrderSaveDto>(PhoneProtocol.Json))!))));
        paired.MapGet("/api/clients/{id:int}", async (int id) => await AnswerAsync(async () => Json(await data.ClientAsync(id))));
        paired.MapPost("/api/clients/{id:int}/cars", async (int id, HttpRequest http) =>
            await ChangeAsync(http, async () => Json(await data.AddCarAsync(id,
                (await http.ReadFromJsonAsync<CarSaveDto>(PhoneProtocol.Json))!))));
        paired.MapGet("/api/phone/catalog", async () => Json(await data.CatalogAsync()));
        paired.MapGet("/api/phone/clients/{id:int}/work-catalog", async (int id) =>
            await AnswerAsync(async () => Json(await data.WorkCatalogAsync(id))));
        paired.MapGet("/api/phone/calls", async () => Json(await data.CallsAsync()));
        paired.MapGet("/api/phone/clients/{id:int}/max-qr", async (int id) => await AnswerAsync(async () => Json(await data.MaxQrAsync(id))));
        paired.MapGet("/api/phone/booking", async (DateTime? date) => Json(await data.BookingAsync(date ?? DateTime.Today)));
        paired.MapGet("/api/phone/order-form", async () => Json(await data.OrderFormAsync()));
        paired.MapGet("/api/phone/owners", async (string phone, string? car) => Json(await data.OwnersAsync(phone, car)));
        paired.MapPost("/api/phone/record-order", async (int appointmentId, HttpRequest http) =>
            await ChangeAsync(http, async () => Json(await data.RecordOrderAsync(appointmentId,
                (await http.ReadFromJsonAsync<RecordOrderRequest>(PhoneProtocol.Json))!))));
        paired.MapGet("/api/phone/shift-notes", async () => Json(await data.ShiftNotesAsync()));
        paired.MapPost("/api/phone/shift-notes", async (HttpRequest http) =>
            await ChangeAsync(http, async () => Json(await data.AddShiftNoteAsync(
                (await http.ReadFromJsonAsync<VoiceTextDto>(PhoneProtocol.Json))!))));
        // The voice endpoints use AnswerAsync, not ChangeAsync, so they get no Idempotency-Key
        // replay and do not raise DataChanged.
        paired.MapPost("/api/phone/voice-booking", async (HttpRequest http) => await AnswerAsync(async () =>
            Json(await data.VoiceBookingAsync((await http.ReadFromJsonAsync<VoiceTextDto>(PhoneProtocol.Json))!))));
        paired.MapPost("/api/phone/voice-order", async (HttpRequest http) => await AnswerAsync(async () =>
            Json(await data.VoiceOrderAsync((await http.ReadFromJsonAsync<VoiceOrderRequestDto>(PhoneProtocol.Json))!))));
        paired.MapGet("/api/clients", async (string? search) => Json(await data.ClientsAsync(search)));
        paired.MapGet("/api/phone/products", async (string? search) => Json(await data.ProductsAsync(search)));
        paired.MapPost("/api/phone/orders/{id:int}/photos", async (int id, string? kind, HttpRequest http) =>
            await ChangeAsync(http, async () =>
            {
                // The whole request body is buffered in memory as the photo bytes before being
                // handed to AddPhotoAsync.
                using var jpeg = new MemoryStream();
                await http.Body.CopyToAsync(jpeg);
                return Json(await data.AddPhotoAsync(id, kind, jpeg.ToArray()));
            }));
        // Map accepts any HTTP method for the WebSocket upgrade, and the group filter applies, so
        // the link needs a valid bearer token too.
        paired.Map("/api/phone/link", LinkAsync);
    }

    /// <summary>Только привязанный телефон: токен в заголовке Authorization: Bearer.</summary>
    private async ValueTask<object?> OnlyPairedAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var header = context.HttpContext.Request.Headers.Authorization.ToString();
        // header[7..] strips "Bearer ". The prefix is compared with ordinal case, so "bearer abc"
        // finds no device and gets 401.
        var device = header.StartsWith("Bearer ", StringComparison.Ordinal) ? await devices.FindAsync(header[7..]) : null;
        if (device == null)
            return Json(new ErrorDto("Телефон не привязан к этому ПК.", "unpaired"), 401);
        // Runs for every authorized request, before the endpoint itself.
        await devices.TouchAsync(device.Id);
        return await next(context);
    }

    /// <summary>Изменение с телефона: повтор с тем же Idempotency-Key получает прежний ответ.</summary>
    private Task<IResult> ChangeAsync(HttpRequest http, Func<Task<IResult>> change) => AnswerAsync(async () =>
    {
        var result = await _recent.RunAsync(http.Headers["Idempotency-Key"].FirstOrDefault(), change);
        // Fires after every successful change, replayed ones included. A ServiceException skips it
        // because the exception goes straight to AnswerAsync.
        DataChanged?.Invoke();
        return result;
    });

    /// <summary>Отказ служб — телефону ErrorDto с текстом как есть.</summary>
    private static async Task<IResult> AnswerAsync(Func<Task<IResult>> answer)
    {
        try { return await answer(); }
        catch (ServiceException ex)
        {
            // The error code comes from a PhoneRefusal, otherwise "refused". The status is 409 for
            // a ConflictException and 400 otherwise; a ConflictException that is not a
            // PhoneRefusal gives "refused" with 409.
            return Json(new ErrorDto(ex.Message, ex is PhoneRefusal refusal ? refusal.Code : "refused"),
                ex is ConflictException ? 409 : 400);
        }
    }

    /// <summary>Живая связь: один телефон на связи; он отвечает на «dial» и «show-qr» и сообщает «call».</summary>
    private async Task LinkAsync(HttpContext http)
    {
        // Plain HTTP requests to the link route get 400 and no socket.
        if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
        using var socket = await http.WebSockets.AcceptWebSocketAsync();
        // A new connection replaces the stored link without closing the previous socket; that
        // socket's loop keeps running until it ends.
        _link = socket;
        Report();
        try
        {
            // The loop ends when ReceiveAsync returns null, which happens on a close frame or a
            // JSON "null" payload.
            while (await ReceiveAsync(socket) is { } message)
            {
                switch (message.Type)
                {
                    // A result whose id is no longer in _dials, for example after a timeout, is
                    // dropped.
                    case LinkTypes.DialResult when message.Result is { } result:
                        if (_dials.TryGetValue(result.Id, out var waiting)) waiting.TrySetResult(result);
                        break;
                    case LinkTypes.Call when message.Call is { } call:
                        // The call is written to the call log before the event is raised and
                        // before the acknowledgement carrying the call's id is sent back.
                        var saved = await calls.RecordAsync(PhoneLine.Report(call));
                        CallReported?.Invoke(saved, call);
                        await SendAsync(socket, new LinkMessage(LinkTypes.CallAck) { Ack = call.Id }, CancellationToken.None);
                        // Входящий звонит: телефону — карточка звонящего, если номер в базе.
                        if (call is { Incoming: true, State: CallState.Ringing } && await data.CallerAsync(call.Number) is { } card)
                            await SendAsync(socket, new LinkMessage(LinkTypes.Caller) { Caller = card }, CancellationToken.None);
                        break;
                    // Types not listed in the switch are ignored.
                    case LinkTypes.Ping:
                        await SendAsync(socket, new LinkMessage(LinkTypes.Pong) { SentAt = DateTime.Now }, CancellationToken.None);
                        break;
                }
            }
        }
        catch (WebSocketException ex) { log.LogInformation(ex, "Связь с телефоном прервалась"); }
        finally
        {
            // The check keeps a closing older socket from clearing a newer link.
            if (_link == socket) _link = null;
            Report();
        }
    }

    private static async Task<LinkMessage?> ReceiveAsync(WebSocket socket)
    {
        // Frames are read in 16 KB chunks and appended until EndOfMessage, so a longer message is
        // assembled from several reads.
        var buffer = new byte[16 * 1024];
        using var text = new MemoryStream();
        while (true)
        {
            var part = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (part.MessageType == WebSocketMessageType.Close) return null;
            text.Write(buffer, 0, part.Count);
            if (part.EndOfMessage) break;
        }
        return JsonSerializer.Deserialize(text.ToArray(), PhoneJsonContext.Default.LinkMessage);
    }

    /// <summary>
    /// Each message goes out as one complete UTF-8 text frame.
    /// </summary>
    private static Task SendAsync(WebSocket socket, LinkMessage message, CancellationToken cancel) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, PhoneJsonContext.Default.LinkMessage),
            WebSocketMessageType.Text, true, cancel);

    /// <summary>Поиск ПК по сети: на любой запрос — имя программы и порт HTTPS.</summary>
    private async Task AnswerDiscoveryAsync(UdpClient udp)
    {
        // The reply is built once, and every datagram gets it whatever its content: with HTTPS
        // port 5443 it is {"product":"VelvoRix","port":5443}.
        var answer = Encoding.UTF8.GetBytes($"{{\"product\":\"VelvoRix\",\"port\":{options.HttpsPort}}}");
        try
        {
            while (true)
            {
                var request = await udp.ReceiveAsync();
                await udp.SendAsync(answer, request.RemoteEndPoint);
            }
        }
        catch (Exception ex) when (ex is ObjectDisposedException or SocketException) { }
    }

    private void Report()
    {
        // Without a device, Status is None. Otherwise the connected flag is true only while the
        // stored socket is Open.
        Status = _device == null ? PhoneLinkStatus.None
            : new PhoneLinkStatus(true, _device.Name, _link is { State: WebSocketState.Open }, _device.LastSeenAt);
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// Every API response, errors included, is serialized with the shared PhoneProtocol.Json
    /// options.
    /// </summary>
    private static IResult Json<T>(T value, int status = 200) => Results.Json(value, PhoneProtocol.Json, statusCode: status);
}
