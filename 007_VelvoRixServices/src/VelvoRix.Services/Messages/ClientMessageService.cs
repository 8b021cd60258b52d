/*
 * Queues, sends and receives client messages through a МАКС bot, and keeps each one as a
 * ClientMessage row. CarReadyAsync, WriteAsync and the timed ScheduleAsync write Queued rows.
 * SendQueuedAsync takes them oldest first, thirty at a time, and moves each to Sent, Failed or
 * NotSubscribed, or leaves it queued. ProcessAsync handles incoming updates: it ties a МАКС user
 * to a client by a signed start code or a matching phone, drops the tie on stop, and stores
 * callbacks and texts as Received rows, which RepliesAsync lists until HandleAsync marks them.
 * Settings, the sealed token, the bot's names, the first-connection moment and the signing secret
 * are kept as strings through SettingsService.
 */
using System.Text;
using System.Text.Json;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Licensing;
using VelvoRix.Services.Suppliers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace VelvoRix.Services.Messages;

/// <summary>
/// The service's voice to its clients, in МАКС, and their answers back.
///
/// <para>
/// A message is <b>queued, then sent</b>: the row sits in
/// <see cref="ClientMessageState.Queued"/> until <see cref="SendQueuedAsync"/> drains it,
/// and that is the only place a message actually leaves.
/// </para>
///
/// <para>
/// A client subscribes through the QR code printed with the order — it carries the client's
/// id signed with this garage's secret — or by sharing a phone number the service knows.
/// After five failed tries a message is not offered again.
/// </para>
/// </summary>
public sealed class ClientMessageService
{
    /// <summary>
    /// Prefix of the button payload "call:&lt;message id&gt;". The Callback branch of ProcessAsync
    /// parses it back, so both sides must build and read it the same way.
    /// </summary>
    public const string CallMePayload = "call";
    /// <summary>
    /// Format of the "Messages.Since" value. CheckAsync writes it and ScheduleAsync reads it, both
    /// with the invariant culture. If the two differ, TryParseExact fails and confirmations count
    /// from the current moment.
    /// </summary>
    private const string Day = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Each method creates its own short-lived context, so no tracked entity outlives a call.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> dbFactory;
    private readonly SettingsService settings;
    private readonly OrganizationService organizations;
    /// <summary>
    /// Works is checked before scheduling, sending and printing, which then quietly do nothing.
    /// DemandModule is called first in the methods a user triggers to queue a message.
    /// </summary>
    private readonly LicenseGate license;
    /// <summary>
    /// Every stored or compared moment comes from this clock. The one exception is the quiet-hours
    /// check in SaveSettingsAsync, which uses the clock only for the hour.
    /// </summary>
    private readonly IClock clock;
    private readonly ILogger<ClientMessageService> logger;
    /// <summary>Seals the bot token on this computer; null where that is not available.</summary>
    private readonly ISecretProtector? protector;

    /// <summary>
    /// The protector is optional. Without it, TokenAsync yields null and SetTokenAsync refuses to
    /// store a token.
    /// </summary>
    public ClientMessageService(IDbContextFactory<AppDbContext> dbFactory, SettingsService settings,
        OrganizationService organizations, LicenseGate license, IClock clock,
        ILogger<ClientMessageService> logger, ISecretProtector? protector = null)
    {
        this.dbFactory = dbFactory;
        this.settings = settings;
        this.organizations = organizations;
        this.license = license;
        this.clock = clock;
        this.logger = logger;
        this.protector = protector;
    }

    // ---------- Settings ----------

    public async Task<MessageSettings> GetSettingsAsync()
    {
        // The settings are kept as one JSON string under "Messages.Settings".
        var raw = await settings.GetAsync("Messages.Settings");
        // Nothing saved yet, so the built-in defaults apply.
        if (string.IsNullOrWhiteSpace(raw)) return MessageSettings.Default;
        // A stored JSON "null" deserializes to null and also falls back to the defaults.
        try { return JsonSerializer.Deserialize<MessageSettings>(raw) ?? MessageSettings.Default; }
        catch (JsonException)
        {
            // The stored value is unreadable: keep it aside and fall back to the defaults.
            await settings.KeepBrokenAsync("Messages.Settings", raw);
            return MessageSettings.Default;
        }
    }

    public async Task SaveSettingsAsync(MessageSettings value)
    {
            // All the checks run before anything is written, and the first failing rule throws
            // with a message for the user. A half-valid settings set is never saved.
            if (value.ReminderHour is < 0 or > 23 || value.QuietFrom is < 0 or > 23
                || value.QuietTo is < 0 or > 23)
            {
                throw new ServiceException("Часы — от 0 до 23.");
            }
            // TireDaysBefore is also the fallback day count for TiresEnding when that kind has no
            // Days of its own (see DaysOf).
            if (value.TireDaysBefore is < 1 or > 30)
            {
                throw new ServiceException("За сколько дней напоминать о сроке хранения шин — от 1 до 30.");
            }
            foreach (var (kind, options) in value.Kinds)
            {
                // An enabled kind needs non-blank text. A text longer than 3500 characters is
                // refused whether the kind is enabled or not, the same cap WriteAsync puts on
                // typed messages.
                if (options.Enabled && string.IsNullOrWhiteSpace(options.Text) || options.Text.Length > 3500)
                {
                    throw new ServiceException($"Текст «{CaptionOf(kind)}»: не пустой и не длиннее 3500 знаков.");
                }
            }
            // Of falls back to the default entry when the stored dictionary lacks the kind, so
            // reminder is never null.
            var reminder = value.Of(ClientMessageKind.RecordReminder);
            // DaysOf gives 1 when Days is unset. A value of 0 means the reminder goes out on the
            // appointment day itself.
            if (value.DaysOf(ClientMessageKind.RecordReminder) is < 0 or > 14)
            {
                throw new ServiceException("Напоминание о записи — от 0 (в день записи) до 14 дней до неё.");
            }
            // A null HoursBefore matches neither pattern and passes; it means the day-and-time
            // schedule is used instead.
            if (reminder.HoursBefore is < 1 or > 72)
            {
                throw new ServiceException("Напоминание о записи — от 1 до 72 часов до её времени.");
            }
            if (value.DaysOf(ClientMessageKind.TiresEnding) is < 1 or > 60)
            {
                throw new ServiceException("«Срок кончается» — от 1 до 60 дней до конца срока хранения.");
            }
            if (value.DaysOf(ClientMessageKind.TiresOverdue) is < 1 or > 30)
            {
                throw new ServiceException("«Срок истёк» — от 1 до 30 дней после срока хранения.");
            }
            // A message set for the quiet hours would never go out, so it is refused here.
            // The «за X часов» reminder has no fixed hour and is not checked.
            foreach (var kind in new[] {
                ClientMessageKind.RecordReminder, ClientMessageKind.TiresEnding,
                ClientMessageKind.TiresOverdue })
            {
                // Disabled kinds are skipped. So is the reminder in hours mode, because its
                // sending moment moves with each appointment.
                if (!value.Of(kind).Enabled || (kind == ClientMessageKind.RecordReminder
                    && reminder.HoursBefore is not null))
                {
                    continue;
                }
                // Only the hour matters to IsQuiet; DateTime.Today just supplies a date. Example
                // with the default quiet hours 21 to 9: 08:30 has hour 8, below 9, so it is
                // refused, while 09:00 passes.
                if (value.IsQuiet(DateTime.Today.Add(value.AtOf(kind).ToTimeSpan())))
                {
                    throw new ServiceException($"«{CaptionOf(kind)}» в {value.AtOf(kind):HH:mm} — это ночные часы, "
                        + "когда сообщения не уходят. Выберите время днём.");
                }
            }
            // «завтра» in the text is only true when the reminder goes out the day before.
            if (reminder.Enabled && reminder.Text.Contains("завтра", StringComparison.OrdinalIgnoreCase)
                && (reminder.HoursBefore is not null || value.DaysOf(ClientMessageKind.RecordReminder) != 1))
            {
                // The check ignores case. Example: Days 1 with no HoursBefore allows the word;
                // Days 0 or 2, or any HoursBefore, refuses it.
                throw new ServiceException("В тексте напоминания о записи стоит «завтра», а оно "
                    + "уходит не накануне — поправьте текст (например, «Напоминаем: {дата} в {время} ждём вас…»).");
            }
        // Reached only when every rule above passed. GetSettingsAsync reads this JSON back.
        await settings.SetAsync("Messages.Settings", JsonSerializer.Serialize(value));
    }

    /// <summary>The token on this computer, unsealed — null when the protector is not there.</summary>
    private async Task<string?> TokenAsync()
    {
        // An empty stored value or a missing protector both give null, so callers treat "no token"
        // and "cannot unseal" alike.
        var stored = await settings.GetAsync("Messages.Token");
        return string.IsNullOrEmpty(stored) || protector is null ? null : protector.Unprotect(stored);
    }

    /// <summary>The bot as the settings page shows it: its name, its username and the last four characters of the token.</summary>
    public async Task<MessengerBot> BotAsync()
    {
        // The token is unsealed here only to show its tail, not to contact МАКС.
        var token = await TokenAsync();
        // CheckAsync stores "Username|Name", so part 0 is the username and part 1 the name. A
        // value with another '|' in it splits into more than two parts, and then both are shown as
        // null.
        var seen = (await settings.GetAsync("Messages.Bot"))?.Split('|');
        // Only a token longer than four characters shows a tail. Example: "abcdef" gives "cdef"; a
        // four-character token gives null.
        var last4 = token is { Length: > 4 } value ? value[^4..] : null;
        return new MessengerBot(seen is { Length: 2 } ? seen[1] : null,
            seen is { Length: 2 } && seen[0].Length > 0 ? seen[0] : null, last4);
    }

    // ---------- The bot ----------

    /// <summary>
    /// Checks the token with МАКС and, when it works, stores it sealed by the protector.
    /// </summary>
    public async Task<MaxBotInfo> SetTokenAsync(string token, IMaxBotFactory factory)
    {
        // A blank token is refused before any request to МАКС.
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new ServiceException("Вставьте ключ бота из «MAX для партнёров» (настройки бота → ключ).");
        }
        // Without the protector the token could only be stored in the clear, which is refused.
        if (protector is null)
        {
            throw new ServiceException("Ключ бота хранится зашифрованным средствами Windows — здесь это недоступно.");
        }
        // The trimmed token is checked first. CheckAsync throws when МАКС rejects it, so a bad
        // token never replaces the stored one. CheckAsync also records the bot's names and, once,
        // the Since moment.
        var me = await CheckAsync(factory, token.Trim());
        // Only the sealed form is stored; TokenAsync unseals it on demand.
        await settings.SetAsync("Messages.Token", protector.Protect(token.Trim()));
        return me;
    }

    /// <summary>
    /// Asks МАКС which bot the token belongs to and remembers its name.
    /// </summary>
    public async Task<MaxBotInfo> CheckAsync(IMaxBotFactory factory, string? token = null)
    {
        // An explicit token wins over the stored one; with neither, the call throws.
        token ??= await TokenAsync() ?? throw new ServiceException("Ключ бота на этом компьютере не введён.");
        // The bot client is disposed when the method returns, including after a failure.
        using var bot = factory.Create(token);
        MaxBotInfo me;
        // A МАКС failure is rethrown as a ServiceException with the same message, so pages show it
        // like any other refusal.
        try { me = await bot.MeAsync(); }
        catch (MaxException ex) { throw new ServiceException(ex.Message); }
        // The order Username, then Name, is what BotAsync expects when it splits the value.
        await settings.SetAsync("Messages.Bot", me.Username + "|" + me.Name);
        // The moment the bot was first connected: booking confirmations count from it.
        if (await settings.GetAsync("Messages.Since") is null)
        {
            // Written only when absent, so later checks never move it. ScheduleAsync sends
            // confirmations only for bookings created at or after this moment.
            await settings.SetAsync("Messages.Since", clock.Now.ToString(Day, System.Globalization.CultureInfo.InvariantCulture));
        }
        return me;
    }

    /// <summary>The token, for the sender.</summary>
    internal Task<string?> SendingTokenAsync() => TokenAsync();

    // ---------- Subscription ----------

    /// <summary>The link that starts the bot with the client's code — null while the bot is not known.</summary>
    public async Task<string?> SubscribeLinkAsync(int clientId)
    {
        // Link is null until CheckAsync has stored a username, so no link exists before the bot is
        // known.
        var link = (await BotAsync()).Link;
        // Example: a client id of 42 gives the bot link followed by "?start=c42x" and twelve
        // lowercase hex characters.
        return link is null ? null : link + "?start=" + await CodeAsync(clientId);
    }

    /// <summary>
    /// The subscription link printed on an order or a tire act: only when the module works,
    /// the settings ask for it and the client is not subscribed yet.
    /// </summary>
    public async Task<string?> PrintedLinkAsync(int clientId, bool onOrder)
    {
        // Every refusal returns null rather than throwing, so printing an order never fails
        // because of this module.
        if (!license.Works("messages")) return null;
        var settings = await GetSettingsAsync();
        if (!(onOrder ? settings.QrOnOrder : settings.QrOnTireAct)) return null;
        using var db = await dbFactory.CreateDbContextAsync();
        // The global query filters are bypassed. A client that already has a МАКС user gets no
        // link; an id with no row projects to null and still gets one.
        if ((await db.Clients.IgnoreQueryFilters().Where(c => c.Id == clientId)
            .Select(c => c.MaxUserId).FirstOrDefaultAsync()) is not null) return null;
        return await SubscribeLinkAsync(clientId);
    }

    /// <summary>The start code: the client's id signed with this garage's secret, so no code can be made up for another client.</summary>
    private async Task<string> CodeAsync(int clientId) =>
        $"c{clientId}x{await SignAsync(clientId)}";

    /// <summary>
    /// The secret is created on first use from 32 random bytes and stored as Base64. Replacing or
    /// clearing it makes every code printed earlier fail the check in ClientOfCodeAsync.
    /// </summary>
    private async Task<string> SignAsync(int clientId)
    {
        var secret = await settings.GetAsync("Messages.Secret");
        if (string.IsNullOrEmpty(secret))
        {
            secret = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            await settings.SetAsync("Messages.Secret", secret);
        }
        // HMAC-SHA256 of the id written as invariant decimal digits, keyed with the decoded
        // secret.
        var hash = System.Security.Cryptography.HMACSHA256.HashData(Convert.FromBase64String(secret),
            Encoding.UTF8.GetBytes(clientId.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // The signature is cut to the first 12 hex characters and lowercased; ClientOfCodeAsync
        // compares against exactly this form.
        return Convert.ToHexString(hash)[..12].ToLowerInvariant();
    }

    /// <summary>
    /// Reads a code of the form c&lt;digits&gt;x&lt;signature&gt; and returns the client id only
    /// when the signature matches. Example: "c42x…" finds 'x' at index 3 and parses "42".
    /// </summary>
    private async Task<int?> ClientOfCodeAsync(string? code)
    {
        var at = code?.IndexOf('x') ?? -1;
        // An 'x' at index 0 or 1, or none at all (-1), is rejected. NumberStyles.None allows
        // digits only, with no sign or spaces.
        if (code is null || !code.StartsWith('c') || at < 2
            || !int.TryParse(code.AsSpan(1, at - 1), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var clientId))
        {
            return null;
        }
        var sign = code[(at + 1)..];
        // The signature is recomputed and compared ordinally, so case matters. Since the first 'x'
        // splits the code, anything after it belongs to the signature.
        return string.Equals(sign, await SignAsync(clientId), StringComparison.Ordinal) ? clientId : null;
    }

    /// <summary>
    /// Clears both subscription fields; an unknown id throws.
    /// </summary>
    public async Task UnsubscribeAsync(int clientId)
    {
        using var db = await dbFactory.CreateDbContextAsync();
        var client = await db.Clients.FirstOrDefaultAsync(c => c.Id == clientId)
            ?? throw new ServiceException("Клиент не найден.");
        client.MaxUserId = null;
        client.MaxSubscribedAt = null;
        await db.SaveChangesAsync();
    }

    // ---------- Queue ----------

    /// <summary>
    /// Queues «Машина готова» for the client of the order.
    /// </summary>
    public async Task<ClientMessage> CarReadyAsync(int orderId)
    {
        // The license is checked before any database work.
        license.DemandModule("messages");
        using var db = await dbFactory.CreateDbContextAsync();
        // Client and car are loaded for the template; the global filters are bypassed to find the
        // order.
        var order = await db.WorkOrders.IgnoreQueryFilters().AsNoTracking()
            .Include(o => o.Client).Include(o => o.Car)
            .FirstOrDefaultAsync(o => o.Id == orderId)
            ?? throw new ServiceException("Заказ-наряд не найден.");
        // A missing or unsubscribed client throws here, so a car-ready message is never queued in
        // the NotSubscribed state.
        if (order.Client?.MaxUserId is null)
        {
            throw new ServiceException("Клиент не подписан на сообщения в МАКС — дайте ему QR (карточка клиента → «Показать QR»).");
        }
        var settings = await GetSettingsAsync();
        // Passing the order fills {наряд} and {к оплате}. The appointment and tire placeholders
        // become empty.
        var text = await RenderAsync(settings.Of(ClientMessageKind.CarReady).Text, order.Client, order.Car, order);
        // The order id is kept on the message, so a later "call me" callback can name the order.
        return await QueueAsync(db, ClientMessageKind.CarReady, order.Client, text, orderId);
    }

    /// <summary>Queues a message the master typed for a subscribed client.</summary>
    public async Task<ClientMessage> WriteAsync(int clientId, string text)
    {
        license.DemandModule("messages");
        if (string.IsNullOrWhiteSpace(text)) throw new ServiceException("Напишите текст сообщения.");
        // The length is checked before trimming, so surrounding spaces count toward the 3500.
        if (text.Length > 3500) throw new ServiceException("Сообщение — не длиннее 3500 знаков.");
        using var db = await dbFactory.CreateDbContextAsync();
        var client = await db.Clients.AsNoTracking().FirstOrDefaultAsync(c => c.Id == clientId)
            ?? throw new ServiceException("Клиент не найден.");
        if (client.MaxUserId is null) throw new ServiceException("Клиент не подписан на сообщения в МАКС.");
        // Free messages carry no order, appointment or tire reference.
        return await QueueAsync(db, ClientMessageKind.Free, client, text.Trim());
    }

    /// <summary>
    /// Adds one message row on the caller's context and saves it at once. In ScheduleAsync every
    /// queued message is therefore committed on its own. The state depends on the subscription at
    /// this moment. The user id is also copied onto the row so SendQueuedAsync still has an address
    /// when the client row is not loaded.
    /// </summary>
    private async Task<ClientMessage> QueueAsync(AppDbContext db, ClientMessageKind kind, Client client, string text,
        int? orderId = null, int? appointmentId = null, int? tireId = null)
    {
        var message = new ClientMessage
        {
            ClientId = client.Id, Kind = kind, Text = text,
            WorkOrderId = orderId, AppointmentId = appointmentId, TireStorageId = tireId,
            State = client.MaxUserId is null ? ClientMessageState.NotSubscribed : ClientMessageState.Queued,
            MaxUserId = client.MaxUserId,
        };
        db.ClientMessages.Add(message);
        await db.SaveChangesAsync();
        // Raised only after the save succeeds, once per queued message.
        Queued?.Invoke(this, EventArgs.Empty);
        return message;
    }

    /// <summary>Raised when a message has been put in the queue.</summary>
    public event EventHandler? Queued;

    // ---------- Ticker ----------

    /// <summary>
    /// Queues what is due: booking confirmations, appointment reminders and the tire-storage
    /// notices — each once per record and kind.
    /// </summary>
    public async Task ScheduleAsync()
    {
            // Returns without error when the module does not work.
            if (!license.Works("messages")) return;
            var settings = await GetSettingsAsync();
            using var db = await dbFactory.CreateDbContextAsync();
            // Confirmations go only to bookings made since the bot was connected.
            var now = clock.Now;
            // A missing or unreadable Since falls back to now, so that run confirms only bookings
            // created from now on.
            var since = DateTime.TryParseExact(
                await this.settings.GetAsync("Messages.Since"), Day,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed) ? parsed : now;
            // Built from every message ever written for an appointment or tire storage, in any
            // state. A failed or NotSubscribed one therefore still stops the same kind from being
            // queued again for that record. Each pair holds the kind and the appointment id, or
            // the tire id when there is no appointment.
            var done = (await db.ClientMessages.Where(m => m.AppointmentId != null || m.TireStorageId != null)
                .Select(m => new { m.Kind, Target = m.AppointmentId ?? m.TireStorageId }).ToListAsync())
                .Select(m => (m.Kind, m.Target)).ToHashSet();
            // Confirmations go to future, not cancelled bookings that have a client and were
            // created since the Since moment.
            if (settings.Of(ClientMessageKind.RecordConfirmed).Enabled)
            {
                var recent = await db.Appointments.AsNoTracking()
                    .Include(a => a.Client).Include(a => a.Car)
                    .Where(a => a.ClientId != null && !a.IsCanceled && a.CreatedAt >= since && a.Start > now)
                    .ToListAsync();
                // One confirmation per booking, whatever became of the first one.
                foreach (var appointment in recent.Where(a => !done.Contains((ClientMessageKind.RecordConfirmed, a.Id))))
                {
                    // The ClientId filter above makes the included client present.
                    var client = appointment.Client!;
                    var text = await RenderAsync(settings.Of(ClientMessageKind.RecordConfirmed).Text,
                        appointment.Client!, appointment.Car!, null, appointment);
                    // The subscription is not checked here, so an unsubscribed client gets a
                    // NotSubscribed row. That row enters the done set, and no confirmation follows
                    // even if the client subscribes later.
                    await QueueAsync(db, ClientMessageKind.RecordConfirmed, client, text, null, appointment.Id);
                }
            }
            if (settings.Of(ClientMessageKind.RecordReminder).Enabled)
            {
                // With Days up to 14 or HoursBefore up to 72, an appointment on or after this
                // horizon cannot have its reminder due yet. Example: Days 1 gives midnight five
                // days ahead.
                var horizon = now.Date.AddDays(settings.DaysOf(ClientMessageKind.RecordReminder) + 4);
                var upcoming = await db.Appointments.AsNoTracking()
                    .Include(a => a.Client).Include(a => a.Car)
                    .Where(a => a.ClientId != null && !a.IsCanceled && a.Start > now && a.Start < horizon)
                    .ToListAsync();
                // One reminder per appointment; the confirmation of the same booking does not count.
                foreach (var appointment in upcoming.Where(a => !done.Contains((ClientMessageKind.RecordReminder, a.Id))))
                {
                    // Not yet due: a later run picks it up, since nothing was recorded for it.
                    if (now < settings.ReminderOf(appointment.Start)) continue;
                    // Example: Days 1 at 10:00 for an appointment tomorrow at 10:00 puts the
                    // reminder at 10:00 today. A booking made at 15:00 today never gets a
                    // reminder.
                    if (appointment.CreatedAt > settings.ReminderOf(appointment.Start)) continue;    // booked after its reminder time
                    var client = appointment.Client!;
                    var text = await RenderAsync(settings.Of(ClientMessageKind.RecordReminder).Text,
                        appointment.Client!, appointment.Car!, null, appointment);
                    await QueueAsync(db, ClientMessageKind.RecordReminder, client, text, null, appointment.Id);
                }
            }
            // Only tires not yet issued can be due a notice.
            var tires = await db.TireStorages.AsNoTracking()
                .Include(t => t.Client).Include(t => t.Car)
                .Where(t => t.IssuedAt == null)
                .ToListAsync();
            foreach (var t in tires)
            {
                // Example: storage ends on day D, ending days 7, overdue days 1, both at 10:00.
                // From D−7 at 10:00 through the end of D the kind is TiresEnding. From midnight to
                // 10:00 of D+1 it is neither. From D+1 at 10:00 it is TiresOverdue.
                var kind = now >= settings.OverdueOf(t.Until) ? ClientMessageKind.TiresOverdue
                    : now >= settings.EndingOf(t.Until) && now.Date <= t.Until.Date ? ClientMessageKind.TiresEnding
                    : (ClientMessageKind?)null;
                // A disabled overdue notice does not fall back to the ending one. Each kind goes
                // out once per storage, so both can reach a client over time.
                if (kind is null || !settings.Of(kind.Value).Enabled || done.Contains((kind.Value, t.Id))) continue;
                var text = await RenderAsync(settings.Of(kind.Value).Text, t.Client!, t.Car!, null, null, t);
                // Tire messages carry only the storage id, which is what the done set keys them
                // by.
                await QueueAsync(db, kind.Value, t.Client!, text, tireId: t.Id);
            }
    }

    /// <summary>
    /// Sends up to thirty queued messages through <paramref name="bot"/> and returns how many went out.
    /// </summary>
    public async Task<int> SendQueuedAsync(IMaxBot bot, CancellationToken cancel = default)
    {
            // Returns 0 without error when the module does not work.
            if (!license.Works("messages")) return 0;
            var settings = await GetSettingsAsync();
            // Nothing goes out in the quiet hours; the queue waits.
            if (settings.IsQuiet(clock.Now)) return 0;
            using var db = await dbFactory.CreateDbContextAsync();
            // The rows are tracked and their client is included, so state changes are saved and
            // the client's current subscription is used. Ordering by Id sends the oldest first.
            var batch = await db.ClientMessages.Include(m => m.Client).Where(m => m.State == ClientMessageState.Queued)
                .OrderBy(m => m.Id).Take(30).ToListAsync(cancel);
            // Only confirmations and reminders are tied to an appointment whose fate matters at
            // sending time.
            var records = batch.Where(m => m.Kind is ClientMessageKind.RecordConfirmed or ClientMessageKind.RecordReminder)
                .Where(m => m.AppointmentId != null).Select(m => m.AppointmentId!.Value).ToList();
            // A query is made only when needed. The dictionary holds just the appointments that
            // are cancelled or have already started, valued by IsCanceled.
            var cancelled = records.Count == 0 ? new Dictionary<int, bool>()
                : await db.Appointments
                    .Where(a => records.Contains(a.Id) && (a.IsCanceled || a.Start <= clock.Now))
                    .ToDictionaryAsync(a => a.Id, a => a.IsCanceled, cancel);
            var sent = 0;
            foreach (var message in batch)
            {
                // The booking was cancelled while the message waited its turn, or a reminder's
                // appointment has already begun: the message is not sent.
                if (message.AppointmentId is int entry
                    && cancelled.TryGetValue(entry, out var dead)
                    && (dead || message.Kind == ClientMessageKind.RecordReminder))
                {
                    message.State = ClientMessageState.Failed;
                    message.Error = dead ? "запись отменена — сообщение не отправлено"
                        : "запись уже началась — напоминание не отправлено";
                    continue;
                }
                // The client's current user id is preferred over the copy taken at queue time. A
                // client who unsubscribed since then yields null here.
                var userId = message.Client is null ? message.MaxUserId : message.Client.MaxUserId;
                // Rows left NotSubscribed are never picked up again, because only Queued rows are
                // selected.
                if (userId is null) { message.State = ClientMessageState.NotSubscribed; continue; }
                try
                {
                    await bot.SendAsync(userId.Value, message.Text, ButtonsOf(message), cancel);
                    message.State = ClientMessageState.Sent;
                    message.SentAt = clock.Now;
                    message.Error = null;
                    sent++;
                    // Saved after each delivery, so a later failure in the loop cannot lose the
                    // Sent state and cause a resend next cycle.
                    await db.SaveChangesAsync(cancel);
                }
                catch (MaxException ex) when (ex.InnerException
                    is HttpRequestException or TaskCanceledException or IOException)
                {
                    // The line did not answer: leave the message queued and stop for this
                    // cycle; the next one tries again.
                    message.Error = ex.Message;
                    // Attempts is not increased for a line failure. The row stays Queued with its
                    // error saved at the end, and the rest of the batch waits for the next cycle.
                    logger.LogInformation("Client messages wait for the line: {Error}", ex.Message);
                    break;
                }
                catch (MaxException ex)
                {
                    // Any other МАКС failure counts as an attempt. A blocked bot fails the message
                    // at once. Otherwise the fifth attempt fails it, and earlier ones leave it
                    // queued.
                    message.Attempts++;
                    message.Error = ex.Message;
                    if (ex.Blocked)
                    {
                        // The client has blocked the bot: the subscription is dropped.
                        message.State = ClientMessageState.Failed;
                        var forgotten = message.Client;
                        // The subscription is cleared only if the client still has the user that
                        // failed, so a newer subscription under another user stays.
                        if (forgotten is not null && forgotten.MaxUserId == userId)
                        {
                            forgotten.MaxUserId = null;
                            forgotten.MaxSubscribedAt = null;
                        }
                    }
                    else if (message.Attempts >= 5)
                    {
                        message.State = ClientMessageState.Failed;
                    }
                    logger.LogWarning("A message to a client was not sent: {Error}", ex.Message);
                }
            }
            // Saves the Failed, NotSubscribed and error changes made without a save inside the
            // loop.
            await db.SaveChangesAsync(cancel);
            // Only delivered messages count.
            return sent;
    }

    /// <summary>«Позвоните мне» under reminders, the ready car and the tire-storage notices.</summary>
    private static IReadOnlyList<MaxButton>? ButtonsOf(ClientMessage message) => message.Kind switch
    {
        ClientMessageKind.RecordReminder or ClientMessageKind.CarReady
        or ClientMessageKind.TiresEnding or ClientMessageKind.TiresOverdue =>
            [new("Позвоните мне", $"{CallMePayload}:{message.Id}")],
        _ => null,
    };

    // ---------- The reply catcher ----------

    public async Task<int> ProcessAsync(IMaxBot bot, IReadOnlyList<MaxUpdate> updates, CancellationToken cancel = default)
    {
        // Counts the updates that stored a Received row, that is callbacks and texts. A
        // MaxException skips only its update; any other exception ends the batch.
        var replies = 0;
        foreach (var update in updates)
        {
            try { if (await ProcessAsync(bot, update, cancel)) replies++; }
            catch (MaxException ex)
            {
                // One failed answer skips only its own update, not the rest of the batch.
                logger.LogWarning("An answer to МАКС was not sent: {Error}", ex.Message);
            }
        }
        return replies;
    }

    /// <summary>
    /// Each update uses its own context. The sender's client is found by user id and is null when
    /// that user is not subscribed.
    /// </summary>
    private async Task<bool> ProcessAsync(IMaxBot bot, MaxUpdate update, CancellationToken cancel)
    {
        using var db = await dbFactory.CreateDbContextAsync();
        Client? client = await db.Clients.FirstOrDefaultAsync(c => c.MaxUserId == update.UserId, cancel);

        switch (update.Kind)
        {
            case MaxUpdateKind.Started:
                // A valid signed code subscribes that client even when the user is already tied to
                // someone else; SubscribeAsync moves the tie.
                var byCode = await ClientOfCodeAsync(update.Payload);
                var coded = byCode is int id ? await db.Clients.FirstOrDefaultAsync(c => c.Id == id, cancel) : null;
                // A known user who starts again without a valid code gets no reply; an unknown one
                // is asked for a phone number.
                if (coded is not null) await SubscribeAsync(bot, db, coded, update.UserId, cancel);
                else if (client is null)
                    await bot.SendAsync(update.UserId,
                        "Здравствуйте! Чтобы получать сообщения о вашей машине, поделитесь номером телефона — мы "
                        + "найдём вас среди клиентов сервиса.",
                        [new("Поделиться номером", null, RequestContact: true)], cancel);
                return false;

            case MaxUpdateKind.Contact:
                var matches = await ClientsByPhoneAsync(db, update.Phone, cancel);
                // Only exactly one match subscribes. Zero or several matches both get the same
                // "not found" reply.
                if (matches.Count == 1) await SubscribeAsync(bot, db, matches[0], update.UserId, cancel);
                else await bot.SendAsync(update.UserId,
                    "Не нашли вас по этому номеру. Покажите этот чат мастеру при визите — он подключит сообщения.",
                    null, cancel);
                return false;

            case MaxUpdateKind.Stopped:
                // The save is a no-op when the sender is not a known client.
                if (client is not null) { client.MaxUserId = null; client.MaxSubscribedAt = null; }
                await db.SaveChangesAsync(cancel);
                return false;

            case MaxUpdateKind.Callback:
                // Only a payload of the form "call:<number>" finds the original message. Anything
                // else still records the request, with the plain text and no references.
                var original = update.Payload?.StartsWith(CallMePayload + ":", StringComparison.Ordinal) == true
                    && int.TryParse(update.Payload[(CallMePayload.Length + 1)..], out var messageId)
                    ? await db.ClientMessages.AsNoTracking().FirstOrDefaultAsync(m => m.Id == messageId, cancel)
                    : null;
                // References are copied from the original so About and the lists can show which
                // order or tire it concerns. ClientId stays null for an unsubscribed sender.
                db.ClientMessages.Add(new ClientMessage
                {
                    ClientId = client?.Id, Kind = ClientMessageKind.CallMe, State = ClientMessageState.Received,
                    MaxUserId = update.UserId,
                    Text = "Просит перезвонить" + (original is null ? ""
                        : " — про «" + CaptionOf(original.Kind) + "»" + About(original)),
                    WorkOrderId = original?.WorkOrderId, AppointmentId = original?.AppointmentId,
                    TireStorageId = original?.TireStorageId,
                });
                await db.SaveChangesAsync(cancel);
                // The callback is acknowledged only after the request is saved, and only when МАКС
                // supplied a callback id.
                if (update.CallbackId is not null)
                    await bot.AnswerAsync(update.CallbackId, "Передали мастеру — вам перезвонят.", cancel);
                return true;

            case MaxUpdateKind.Text:
                // The stop words are trimmed and lowercased before matching, and only a known
                // client can stop this way. An unknown sender's "stop" is stored as an ordinary
                // incoming text.
                if (client is not null && update.Text?.Trim().ToLowerInvariant() is "стоп" or "stop" or "/stop")
                {
                    client.MaxUserId = null; client.MaxSubscribedAt = null;
                    await db.SaveChangesAsync(cancel);
                    await bot.SendAsync(update.UserId,
                        "Вы отписались от сообщений сервиса. Подписаться снова — по QR-коду на наряде.", null, cancel);
                    return false;
                }
                // Every message is kept; the thanks goes out only when the client has not
                // written in the last ten minutes.
                var lately = clock.Now.AddMinutes(-10);
                // Checked before the new row is added, so the current message does not count
                // itself. Example: texts at 12:00, 12:05 and 12:14 get one thanks, at 12:00,
                // because each later one has a text within the ten minutes before it.
                var answered = await db.ClientMessages.AnyAsync(m => m.MaxUserId == update.UserId
                    && m.Kind == ClientMessageKind.Incoming && m.CreatedAt >= lately, cancel);
                // For an unknown sender the МАКС name is put in front of the text, since no client
                // is linked.
                db.ClientMessages.Add(new ClientMessage
                {
                    ClientId = client?.Id, Kind = ClientMessageKind.Incoming, State = ClientMessageState.Received,
                    MaxUserId = update.UserId,
                    Text = client is null ? update.Name + ": " + update.Text : update.Text,
                });
                await db.SaveChangesAsync(cancel);
                if (!answered)
                {
                    await bot.SendAsync(update.UserId, "Спасибо, передали мастеру — вам ответят.", null, cancel);
                }
                return true;

            default:
                return false;
        }
    }

    /// <summary>Ties the МАКС user to this client only, records the greeting and sends it.</summary>
    private async Task SubscribeAsync(IMaxBot bot, AppDbContext db, Client client, long userId, CancellationToken cancel)
    {
        foreach (var other in await db.Clients.Where(c => c.MaxUserId == userId && c.Id != client.Id).ToListAsync(cancel))
        {
            other.MaxUserId = null; other.MaxSubscribedAt = null;
        }
        client.MaxUserId = userId;
        client.MaxSubscribedAt = clock.Now;
        // The greeting names the first car the client currently owns, an ownership with no end;
        // without one the car part is left out.
        var car = await db.CarOwnerships.AsNoTracking().Where(o => o.ClientId == client.Id && o.To == null)
            .Select(o => o.Car).FirstOrDefaultAsync(cancel);
        // With no organization record, a generic word replaces the garage name.
        var garage = (await organizations.GetAsync())?.Name ?? "сервиса";
        var hello = $"Здравствуйте, {FirstName(client)}! Вы подписались на сообщения «{garage}»"
            + (car is null ? "" : " о " + CarText(car)) + ". Отписаться — напишите «Стоп».";
        db.ClientMessages.Add(new ClientMessage
        {
            ClientId = client.Id, Kind = ClientMessageKind.Welcome, Text = hello,
            State = ClientMessageState.Sent, SentAt = clock.Now, MaxUserId = userId,
        });
        await db.SaveChangesAsync(cancel);
        await bot.SendAsync(userId, hello, null, cancel);
    }

    /// <summary>Clients whose phone ends with the shared number; a number shorter than ten digits finds no one.</summary>
    private static async Task<List<Client>> ClientsByPhoneAsync(AppDbContext db, string? phone, CancellationToken cancel)
    {
        // Matching is by suffix of the normalized phones. A key under ten characters returns
        // nothing, so a short number cannot match many clients.
        var key = SearchNormalizer.QueryKey(phone);
        if (key.Length < 10) return [];
        // Every client with any phone is loaded and compared in memory on both phone fields.
        return (await db.Clients.Where(c => c.Phone != null || c.Phone2 != null).ToListAsync(cancel))
            .Where(c => SearchNormalizer.Key(c.Phone).EndsWith(key, StringComparison.Ordinal)
                || SearchNormalizer.Key(c.Phone2).EndsWith(key, StringComparison.Ordinal))
            .ToList();
    }

    // ---------- Journal ----------

    public async Task<List<ClientMessageRow>> JournalAsync(int? clientId = null, int limit = 300)
    {
        // Newest first by Id, up to limit rows, optionally for one client. The global query
        // filters are bypassed.
        using var db = await dbFactory.CreateDbContextAsync();
        IQueryable<ClientMessage> query = db.ClientMessages.IgnoreQueryFilters().AsNoTracking()
            .Include(m => m.Client);
        if (clientId is int id) query = query.Where(m => m.ClientId == id);
        var list = await query.OrderByDescending(m => m.Id).Take(limit).ToListAsync();
        return list.Select(m => new ClientMessageRow(m, m.Client?.Name, m.Client?.Phone)).ToList();
    }

    /// <summary>
    /// Incoming texts and call-me requests not yet marked handled, the twenty newest.
    /// </summary>
    public async Task<List<ClientMessageRow>> RepliesAsync()
    {
        using var db = await dbFactory.CreateDbContextAsync();
        var list = await db.ClientMessages.IgnoreQueryFilters().AsNoTracking().Include(m => m.Client)
            .Where(m => m.State == ClientMessageState.Received && !m.Handled)
            .OrderByDescending(m => m.Id).Take(20).ToListAsync();
        return list.Select(m => new ClientMessageRow(m, m.Client?.Name, m.Client?.Phone)).ToList();
    }

    /// <summary>
    /// An unknown id is ignored without error.
    /// </summary>
    public async Task HandleAsync(int messageId)
    {
        using var db = await dbFactory.CreateDbContextAsync();
        var message = await db.ClientMessages.FirstOrDefaultAsync(m => m.Id == messageId);
        if (message is not null)
        {
            message.Handled = true;
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Incoming texts, and any kind not listed, fall to the default caption.
    /// </summary>
    public static string CaptionOf(ClientMessageKind kind) => kind switch
    {
        ClientMessageKind.RecordConfirmed => "Запись подтверждена",
        ClientMessageKind.RecordReminder => "Напоминание о записи",
        ClientMessageKind.CarReady => "Машина готова",
        ClientMessageKind.TiresEnding => "Хранение шин: срок кончается",
        ClientMessageKind.TiresOverdue => "Хранение шин: срок истёк",
        ClientMessageKind.Free => "Сообщение мастера",
        ClientMessageKind.Welcome => "Подписка",
        ClientMessageKind.CallMe => "Просит перезвонить",
        _ => "Написал",
    };

    /// <summary>
    /// An order reference wins over a tire reference. An appointment reference adds nothing.
    /// </summary>
    private static string About(ClientMessage message) =>
        message.WorkOrderId is int order ? $", наряд № {order}" : message.TireStorageId is int tire ? $", шины № {tire}" : "";

    // ---------- Rendering ----------

    public static readonly IReadOnlyList<string> Placeholders =
        ["{имя}", "{машина}", "{госномер}", "{наряд}", "{к оплате}", "{дата}", "{время}", "{срок}", "{номер шин}", "{сервис}", "{телефон сервиса}"];

    /// <summary>
    /// Replaces each placeholder in the template. A placeholder with no value becomes empty, and an
    /// unknown one in braces is left as it is. Example: Total 5000 with PaidTotal 6000 renders {к
    /// оплате} as zero, because the sum is clamped at 0.
    /// </summary>
    internal async Task<string> RenderAsync(string template, Client client, Car car,
        WorkOrder? order = null, Appointment? record = null, TireStorage? tires = null)
    {
        var organization = await organizations.GetAsync();
        var values = new Dictionary<string, string?>
        {
            ["{имя}"] = FirstName(client),
            ["{машина}"] = car is null ? "ваша машина" : CarText(car),
            ["{госномер}"] = car?.PlateNumber,
            ["{наряд}"] = order is null ? null : "№ " + order.Id,
            ["{к оплате}"] = order is null ? null : Money.FormatRub(Math.Max(0, order.Total - order.PaidTotal)),
            ["{дата}"] = record?.Start.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture),
            ["{время}"] = record?.Start.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            ["{срок}"] = tires?.Until.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture),
            ["{номер шин}"] = tires?.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["{сервис}"] = organization?.Name, ["{телефон сервиса}"] = organization?.Phone,
        };
        var sb = new StringBuilder(template);
        // Every occurrence of each key is replaced.
        foreach (var (key, value) in values) sb.Replace(key, value ?? "");
        // Trimmed so a template ending in an empty placeholder leaves no trailing space.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// For a person whose name has two or three words, the first word is dropped: "A B C" becomes
    /// "B C". Other clients, and other word counts, keep the full name.
    /// </summary>
    internal static string FirstName(Client client)
    {
        var parts = client.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return client.Type == ClientType.Person && parts.Length is 2 or 3
            ? string.Join(" ", parts.Skip(1)) : client.Name;
    }

    /// <summary>
    /// Make, model and plate joined by spaces, with blank parts skipped.
    /// </summary>
    private static string CarText(Car car) =>
        string.Join(" ", new[] { car.Make, car.Model, car.PlateNumber }.Where(s => !string.IsNullOrWhiteSpace(s)));
}
