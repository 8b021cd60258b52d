using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Orders;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

/// <summary>One line of the call journal.</summary>
public sealed record CallListItem(
    PhoneCall Call,
    int? ClientId,
    string? ClientName,
    string? Handler)
{
    /// <summary>
    /// Unlike the Missed filter in ListAsync and MissedAsync, Ended is not checked here, so an
    /// incoming call that is still ringing also reads as missed.
    /// </summary>
    public bool Missed => Call.Direction == CallDirection.Incoming && !Call.Answered;
}

/// <summary>
/// Call events and the journal that holds them.
///
/// A number is matched to a client by its last ten digits (see <see cref="Key"/>),
/// so a missed call lines up with the customer card and with the appointment
/// made beside it.
/// </summary>
public sealed class CallLogService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly WorkOrderService _orders;
    private readonly AppointmentService _appointments;
    private readonly UserSession _session;
    private readonly IClock _clock;

    public static readonly TimeSpan CallBackWindow = TimeSpan.FromMinutes(30);
    /// <summary>How far back the list of missed calls looks.</summary>
    public static readonly TimeSpan MissedWindow = TimeSpan.FromDays(7);

    /// <summary>Cap on the rows the call journal loads.</summary>
    public const int ListLimit = 1000;

    /// <summary>
    /// This value caps two things: the candidate rows FindClientAsync reads, and how many keys
    /// ClientsByNumbersAsync ORs into one query.
    /// </summary>
    private const int NumbersPerQuery = 50;

    public CallLogService(
        IDbContextFactory<AppDbContext> dbFactory,
        WorkOrderService orders,
        AppointmentService appointments,
        UserSession session,
        IClock clock)
    {
        _dbFactory = dbFactory;
        _orders = orders;
        _appointments = appointments;
        _session = session;
        _clock = clock;
    }

    /// <summary>Digits of a number from the last ten, the unit every match here uses.</summary>
    public static string Key(string number)
    {
        var digits = new string((number ?? "").Where(char.IsAsciiDigit).ToArray());
        // Keeps only ASCII digits, then the last ten. A null number gives "". Example: "+7 (912)
        // 345-67-89" gives "79123456789" (11 digits), which becomes "9123456789".
        return digits.Length <= 10 ? digits : digits[^10..];
    }

    // ----- the caller -----

    /// <summary>The client behind a number, if there is one.</summary>
    public async Task<Client?> FindClientAsync(string number)
    {
        var key = Key(number);
        // A key under five digits would match far too many clients through the substring LIKE, so
        // a short number never resolves to a client.
        if (key.Length < 5) return null;

        await using var db = await _dbFactory.CreateDbContextAsync();
        // The search text narrows the candidates in the database; the exact
        // digit match is made on the rows that come back.
        var candidates = await db.Clients.AsNoTracking()
            .Where(c => EF.Functions.Like(c.SearchText, string.Format("%{0}%", key)))
            .OrderByDescending(c => c.UpdatedAt ?? c.CreatedAt)
            .Take(NumbersPerQuery)
            .ToListAsync();
        // Candidates come newest-edited first, so when two clients share a number the most
        // recently updated card wins.
        return candidates.FirstOrDefault(c => Key(c.Phone) == key || Key(c.Phone2) == key);
    }

    /// <summary>
    /// Everything the system knows about the person who is calling.
    ///
    /// Orders are matched by the card, not by the number: the desk writes down
    /// the number when it knows it, but an order also exists for a walk-in with
    /// no number at all, and that one would never show during a call.
    /// </summary>
    public async Task<CallerInfo> CallerAsync(string number)
    {
        var formatted = PhoneFormatter.Format(number) ?? "";
        var client = await FindClientAsync(number);
        var key = Key(number);

        var day = _clock.Now.Date;
        var today = await _appointments.ListAsync(day, day.AddDays(1));
        // With no client card, appointments are matched by number, using the same five-digit
        // minimum as FindClientAsync.
        var appointments = today.Where(a => client is null
            ? key.Length >= 5 && Key(a.Phone) == key
            : a.ClientId == client.Id).ToList();

        // Without a card there are no cars or orders to show, only today's appointments.
        if (client is null) return new CallerInfo(formatted, null, [], [], appointments);

        await using var db = await _dbFactory.CreateDbContextAsync();
        // Only current ownerships (To is null) of cars that are not deleted, oldest ownership
        // first.
        var carsOwned = await db.CarOwnerships.AsNoTracking()
            .Where(o => o.ClientId == client.Id && o.To == null && !o.Car.IsDeleted)
            .OrderBy(o => o.From)
            .Select(o => new { o.CarId, o.Car.Make, o.Car.Model, o.Car.PlateNumber })
            .ToListAsync();
        var cars = carsOwned.Select(c => string.Join(" ", new[] { c.Make, c.Model, c.PlateNumber }
            .Where(s => !string.IsNullOrWhiteSpace(s)))).ToList();
        var carIds = carsOwned.Select(c => c.CarId).ToList();
        // The date range is unbounded, so the client's whole order history is loaded.
        var orders = await _orders.ListAsync(new WorkOrderFilter(
            DateTime.MinValue, DateTime.MaxValue, null, true, null, client.Id, null, null));

        return new CallerInfo(formatted, client, cars, orders, appointments, carIds);
    }

    // ----- writing -----

    /// <summary>
    /// Put a call event into the journal. The same call may be reported
    /// several times while it is happening, so the record is found by its
    /// call key and the measured facts are only ever <i>added</i> to it.
    /// </summary>
    public async Task<PhoneCall> RecordAsync(CallReport report)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Looking up by CallKey first lets repeated reports of one call update the same row
        // instead of inserting duplicates.
        var call = await db.PhoneCalls.FirstOrDefaultAsync(c => c.CallKey == report.Key);

        if (call is null)
        {
            // The client is resolved only when the row is created. Later reports of the same call
            // do not re-match it.
            var client = await FindClientAsync(report.Number);
            call = new PhoneCall
            {
                CallKey = report.Key,
                Direction = report.Direction,
                Number = PhoneFormatter.Format(report.Number) ?? "",
                NumberKey = Key(report.Number),
                ClientId = client?.Id,
                StartedAt = report.StartedAt,
                EmployeeId = _session.EmployeeId
            };
            db.PhoneCalls.Add(call);
        }

        // OR and Max make the facts one-way. A late report saying "not answered" or "12 s" cannot
        // undo an earlier "answered" or "40 s".
        call.Answered |= report.Answered;
        call.Ended |= report.Ended;
        call.DurationSeconds = Math.Max(call.DurationSeconds, report.DurationSeconds);

        // The number just called back from is resolved: the person is there.
        // Once a call with the number connects or goes out, the earlier missed
        // calls from it are marked as handled.
        if (call.Answered || call.Direction == CallDirection.Outgoing)
        {
            // An empty key, from a number with no digits, would match every other digitless call,
            // so nothing is marked in that case.
            if (call.NumberKey.Length > 0)
            {
                var now = _clock.Now;
                // Only ended, unanswered, unhandled incoming calls that started no later than this
                // one count. Requiring Ended leaves a call that is still ringing open. The CallKey
                // test excludes the call itself.
                var earlier = await db.PhoneCalls.Where(c =>
                    c.NumberKey == call.NumberKey && c.Direction == CallDirection.Incoming
                    && !c.Answered && c.Ended && c.HandledAt == null
                    && c.StartedAt <= call.StartedAt && c.CallKey != call.CallKey).ToListAsync();
                foreach (var e in earlier)
                    e.HandledAt = now;
            }
        }

        // One save commits the new or updated row together with the handled marks.
        await db.SaveChangesAsync();
        return call;
    }

    // ----- answering the missed ones -----

    /// <summary>
    /// Calls that came in and went unanswered, newest first, one line per
    /// number: somebody may have rung four times and the desk has one job to
    /// do, not four.
    /// </summary>
    public async Task<List<CallLogItem>> MissedAsync()
    {
        var since = _clock.Now - MissedWindow;
        await using var db = await _dbFactory.CreateDbContextAsync();
        var calls = await db.PhoneCalls.AsNoTracking()
            .Include(c => c.Client).Include(c => c.Employee)
            .Where(c => c.Direction == CallDirection.Incoming && c.Ended && !c.Answered
                        && c.HandledAt == null && c.StartedAt >= since)
            .OrderByDescending(c => c.StartedAt)
            .ToListAsync();
        // The list is already newest first, so g.First() is the latest ring and Count() is how
        // many times the number rang. A digitless number groups by its own CallKey, so each such
        // call stays a separate line.
        return calls.GroupBy(c => c.NumberKey.Length > 0 ? c.NumberKey : c.CallKey)
            .Select(g => new CallLogItem(g.First(), g.First().Client?.Name,
                g.First().Employee?.FullName, g.Count()))
            .ToList();
    }

    /// <summary>
    /// Somebody has called the caller back (or decided to let it go). The whole
    /// number is taken off the list — leaving five rows under one number would
    /// not be resolving it.
    /// </summary>
    public async Task HandleMissedAsync(int callId)
    {
        // The permission check runs before anything is read or changed.
        _session.DemandReception("отмечать звонки");
        await using var db = await _dbFactory.CreateDbContextAsync();
        var call = await db.PhoneCalls.FirstOrDefaultAsync(c => c.Id == callId);
        if (call is null) return;

        var now = _clock.Now;
        // There is no seven-day or Ended filter here, so every unhandled unanswered incoming call
        // from the number is closed. A digitless call closes only itself.
        var others = call.NumberKey.Length > 0
            ? await db.PhoneCalls.Where(c => c.NumberKey == call.NumberKey
                && c.Direction == CallDirection.Incoming && !c.Answered && c.HandledAt == null).ToListAsync()
            : new List<PhoneCall> { call };
        foreach (var c in others) c.HandledAt = now;
        await db.SaveChangesAsync();
    }

    // ----- the journal itself -----

    /// <summary>The journal for one period, newest first.</summary>
    public async Task<List<CallListItem>> ListAsync(DateTime from, DateTime to, CallKind kind = CallKind.All, string? search = null)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        IQueryable<PhoneCall> q = db.PhoneCalls.AsNoTracking()
            .Include(c => c.Client).Include(c => c.Employee)
            .Where(c => c.StartedAt >= from && c.StartedAt < to);
        q = kind switch
        {
            CallKind.Incoming => q.Where(c => c.Direction == CallDirection.Incoming),
            CallKind.Outgoing => q.Where(c => c.Direction == CallDirection.Outgoing),
            CallKind.Missed => q.Where(c => c.Direction == CallDirection.Incoming && c.Ended && !c.Answered),
            _ => q
        };

        // With a search the cap is applied after matching, so older matching calls are not lost.
        var ordered = q.OrderByDescending(c => c.StartedAt);
        // Without a search the cap is applied in the database. With one, the whole period is
        // loaded and the cap is applied after filtering.
        var calls = await (string.IsNullOrWhiteSpace(search) ? ordered.Take(ListLimit) : ordered).ToListAsync();

        // Calls whose number matches a client that was entered afterwards: the
        // call still names the right person, the foreign key was just never set.
        var byNumber = new Dictionary<string, (int Id, string Name)>();
        // Only calls with no linked client and a key of at least five digits are looked up by
        // number.
        var keys = calls.Where(c => c.Client is null && c.NumberKey.Length >= 5)
            .Select(c => c.NumberKey).Distinct().ToList();
        if (keys.Count > 0)
        foreach (var c in await ClientsByNumbersAsync(db, keys))
                foreach (var k in new[] { Key(c.Phone), Key(c.Phone2) })
                    if (k.Length >= 5) byNumber.TryAdd(k, (c.Id, c.Name));

        var items = calls.Select(c => c.Client is { } client
            ? new CallListItem(c, client.Id, client.Name, c.Employee?.FullName)
            : byNumber.TryGetValue(c.NumberKey, out var m)
                ? new CallListItem(c, m.Id, m.Name, c.Employee?.FullName)
                : new CallListItem(c, null, null, c.Employee?.FullName));

        return string.IsNullOrWhiteSpace(search)
            ? items.ToList()
            : TypedSearch.Filter(items, search,
                (i, text) =>
                {
                    // The search text is reduced to digits. Three or more digits match anywhere
                    // inside the stored key, so "912" finds any number containing it. Otherwise
                    // only the client name is tested.
                    var key = Key(text);
                    return (key.Length >= 3 && i.Call.NumberKey.Contains(key, StringComparison.Ordinal))
                           || TypedSearch.Has(i.ClientName, text);
                }).Take(ListLimit).ToList();
    }

    /// <summary>
    /// Callers must pass a non-empty key set. With no keys the OR chain stays null.
    /// </summary>
    private static async Task<List<(int Id, string Name, string Phone, string Phone2)>> ClientsByNumbersAsync(AppDbContext db, IReadOnlyCollection<string> keys)
    {
        var q = db.Clients.AsNoTracking();
        // A few numbers are matched against the search text in the database;
        // for more than that every client is read and matched by the caller.
        if (keys.Count <= NumbersPerQuery)
        {
            // This builds c => Like(c.SearchText, "%k1%") || Like(c.SearchText, "%k2%") || ... so
            // EF turns all keys into one SQL query.
            var c = System.Linq.Expressions.Expression.Parameter(typeof(Client), "c");
            var text = System.Linq.Expressions.Expression.Property(c, nameof(Client.SearchText));
            var like = typeof(Microsoft.EntityFrameworkCore.DbFunctionsExtensions)
                .GetMethod(nameof(Microsoft.EntityFrameworkCore.DbFunctionsExtensions.Like),
                    [typeof(Microsoft.EntityFrameworkCore.DbFunctions), typeof(string), typeof(string)])!;
            System.Linq.Expressions.Expression? any = null;
            foreach (var k in keys)
            {
                var one = System.Linq.Expressions.Expression.Call(like,
                    System.Linq.Expressions.Expression.Constant(Microsoft.EntityFrameworkCore.EF.Functions),
                    text, System.Linq.Expressions.Expression.Constant($"%{k}%"));
                any = any is null ? one : System.Linq.Expressions.Expression.OrElse(any, one);
            }
            q = q.Where(System.Linq.Expressions.Expression.Lambda<Func<Client, bool>>(any!, c));
        }

        var rows = await q.Select(c => new { c.Id, c.Name, c.Phone, c.Phone2 }).ToListAsync();
        return rows.Select(c => (c.Id, c.Name, c.Phone, c.Phone2)).ToList();
    }

    /// <summary>Every call that was ever taken for one client, for their card.</summary>
    public async Task<List<CallLogItem>> ForClientAsync(int clientId, int limit = 100)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var client = await db.Clients.AsNoTracking().FirstOrDefaultAsync(c => c.Id == clientId);
        if (client is null) return [];

        // Both phones of the card count, each needing at least five digits. Calls are included by
        // foreign key or by number, so calls made before the card existed still show.
        var keys = new[] { Key(client.Phone), Key(client.Phone2) }.Where(k => k.Length >= 5).ToList();
        var calls = await db.PhoneCalls.AsNoTracking().Include(c => c.Employee)
            .Where(c => c.ClientId == clientId || keys.Contains(c.NumberKey))
            .OrderByDescending(c => c.StartedAt).Take(limit).ToListAsync();

        // Each call is its own row (Times = 1), and the name always comes from the card.
        return calls.Select(c => new CallLogItem(c, client.Name, c.Employee?.FullName, 1)).ToList();
    }
}
