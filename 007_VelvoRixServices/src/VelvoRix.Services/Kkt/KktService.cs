/*
 * Connects the program's payment flows to a fiscal cash register and a card terminal reached
 * through an IKkmServer, and records the resulting fiscal checks and card operations. Per-computer
 * places live in one JSON setting, and each computer resolves its own place by its name. A payment
 * flow first builds a CheckPlan with one of the Plan methods, then creates a CardOperation or
 * FiscalCheck from it, and later sends that to the device. Sending stores a fresh IdCommand before
 * each attempt, so the outcome of an interrupted command can be asked for later instead of
 * printing a second check.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Licensing;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Suppliers;
using Microsoft.EntityFrameworkCore;
using CheckKind = VelvoRix.Data.Entities.FiscalCheckKind;

namespace VelvoRix.Services.Kkt;

public sealed partial class KktService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly SettingsService _settings;
    private readonly LicenseGate _license;
    private readonly ThisPc _pc;
    private readonly AppPaths _paths;
    private readonly UserSession _session;
    private readonly IClock _clock;
    private readonly IKkmServer _server;
    /// <summary>
    /// Null when no ISecretProtector is registered. In that case passwords are stored and read back
    /// exactly as typed.
    /// </summary>
    private readonly ISecretProtector? _protector;

    public KktService(IDbContextFactory<AppDbContext> dbFactory, SettingsService settings, LicenseGate license,
        ThisPc pc, AppPaths paths, UserSession session, IClock clock, IKkmServer server, IEnumerable<ISecretProtector> protectors)
    {
        _dbFactory = dbFactory;
        _settings = settings;
        _license = license;
        _pc = pc;
        _paths = paths;
        _session = session;
        _clock = clock;
        _server = server;
        // Only the first registered protector is used. Any others in the sequence are ignored.
        _protector = protectors.FirstOrDefault();
        // Default wait for a command that is still running. It is an internal settable property so
        // callers can change it.
        StillRunningWait = TimeSpan.FromSeconds(20);
    }

    /// <summary>Имя этого компьютера — по нему, где касса.</summary>
    public string ThisPcName => _pc.Name;

    // === куда и как — общие ===

    public async Task<KktSettings> SettingsAsync()
    {
        // All places and options are one JSON value under "Kkt.Settings". A missing or blank value
        // means defaults.
        string? raw = await _settings.GetAsync("Kkt.Settings");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return KktSettings.Default;
        }

        try
        {
            return JsonSerializer.Deserialize<KktSettings>(raw) ?? KktSettings.Default;
        }
        catch (JsonException)
        {
            // Unparsable JSON is handed to KeepBrokenAsync before defaults are returned, so later
            // saves start from defaults rather than failing.
            await _settings.KeepBrokenAsync("Kkt.Settings", raw);
            return KktSettings.Default;
        }
    }

    /// <summary>То, что не зависит от компьютера: отправлять чек клиенту и маркировать товар.</summary>
    public Task SaveOptionsAsync(bool sendToClient, bool marking) =>
        _settings.UpdateJsonAsync<KktSettings>("Kkt.Settings", KktSettings.Default,
            s => s with { SendToClient = sendToClient, Marking = marking });

    /// <summary>Отсюда: адрес KkmServer на ЭТОМ компьютере и какая к нему касса и терминал.</summary>
    public async Task SaveHereAsync(string url, string? user, string? password, int device, int? terminal, string? title)
    {
        Uri? uri = null;
        if (!string.IsNullOrWhiteSpace(url) &&
            (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri) || uri.Scheme is not ("http" or "https")))
        {
            throw new ServiceException("Адрес KkmServer — вида http://localhost:5893.");
        }

        // Password cases: null keeps the password already stored for this PC; "" gives typed =
        // null, which clears it; any other text is protected when a protector exists. If Protect
        // returns null, the plain text is kept instead.
        string? typed = password is { Length: > 0 } ? _protector?.Protect(password) ?? password : null;

        await _settings.UpdateJsonAsync<KktSettings>("Kkt.Settings", KktSettings.Default, s =>
        {
            // Every place with this PC's name is dropped first, compared case-insensitively, so
            // after the save at most one entry belongs to this computer.
            List<KktPlace> others = s.Places.Where(p => !IsHere(p)).ToList();

            // Адрес пуст — этого компьютера среди мест больше нет.
            return uri is null
                ? s with { Places = others }
                : s with
                {
                    Places = [.. others, new KktPlace(_pc.Name, uri.ToString().TrimEnd('/'),
                        string.IsNullOrWhiteSpace(user) ? null : user.Trim(),
                        password is null ? s.Places.FirstOrDefault(IsHere)?.Password : typed,
                        device,
                        terminal,
                        string.IsNullOrWhiteSpace(title) ? null : title.Trim())]
                };
        });
    }

    /// <summary>Место этого компьютера; если ему не выбрали — первое попавшееся.</summary>
    public async Task<KktPlace?> HereAsync()
    {
        // Reads settings fresh on each call. Nothing is cached in this service.
        KktSettings settings = await SettingsAsync();
        return Here(settings);
    }

    /// <summary>
    /// A place named after this PC wins. Otherwise, unless this is the server database, the first
    /// place is borrowed. On the server database the result stays null and the caller must handle
    /// that.
    /// </summary>
    private KktPlace? Here(KktSettings s) => s.Places.FirstOrDefault(IsHere)
        ?? (_paths.IsServerBase ? null : s.Places.FirstOrDefault());

    /// <summary>
    /// Names are compared ignoring case, so "CASHPC" and "cashpc" are the same computer.
    /// </summary>
    private bool IsHere(KktPlace place) => string.Equals(place.Pc, _pc.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>Дополнение «Онлайн-касса и терминал» и хоть одно место — иначе чек не пробить и не принять оплату картой.</summary>
    public async Task<bool> WorksAsync() =>
        _license.Works("kkt") && (await SettingsAsync()).Places.Count > 0;

    /// <summary>Касса к программе подключена и маркировку отмечают — без этого код «Честного знака» не сканируют.</summary>
    public async Task<bool> MarkingAsync() => await WorksAsync() && (await SettingsAsync()).Marking;

    /// <summary>Подключение к KkmServer на компьютере с кассой и паролем, который там сохранён ЕГО ключом.</summary>
    private KkmConnection Connection(KktPlace place)
    {
        // The stored password is decrypted here, not at save time. If Unprotect returns null, the
        // value was protected elsewhere and cannot be used, so a KktException asks the user to
        // retype it.
        string? password = null;
        if (place.Password is { } typed)
        {
            password = _protector is not null
                ? _protector.Unprotect(typed) ??
                  throw new KktException("Пароль KkmServer сохранён на другом компьютере или другим пользователем Windows — введите его заново в настройках кассы.", false)
                : typed;
        }

        // User and URL are used exactly as stored. SaveHereAsync already trimmed them and removed
        // the trailing slash.
        return new KkmConnection(place.Url, place.User, password);
    }

    /// <summary>Что подключено к KkmServer по этому адресу — для кнопки «Найти кассу».</summary>
    public async Task<List<KkmDevice>> DevicesAsync(string url, string? user, string? password)
    {
        // Пароль не введён заново — берём уже сохранённый для этого компьютера.
        password ??= await HereAsync() is { } here ? Connection(here).Password : null;
        // Builds a one-off connection from what the user has typed, so device discovery works
        // before anything is saved.
        KkmConnection connection = new(url.Trim(), string.IsNullOrWhiteSpace(user) ? null : user.Trim(), password);
        // The List command gets its own fresh IdCommand from Command. DemandOk receives the label
        // used if the server does not report success.
        KkmAnswer answer = (await _server.ExecuteAsync(connection, Command("List"))).DemandOk("Список устройств KkmServer");

        List<KkmDevice> result = [];
        // A missing or non-array ListUnit yields an empty list rather than an error.
        foreach (JsonNode? node in answer.Json["ListUnit"] as JsonArray ?? new JsonArray())
        {
            // Entries that are not JSON objects are skipped silently.
            if (node is not JsonObject raw)
            {
                continue;
            }
            KkmAnswer unit = new(raw);
            // A unit without NumDevice gets number 0.
            int number = unit.Int("NumDevice") ?? 0;
            string kind = $"{unit.Text("TypeDevice")} {unit.Text("IdTypeDevice")}";
            // A unit is taken as a card terminal when its type texts contain one of three words in
            // any case. There is no separate type field for this.
            bool acquiring = kind.Contains("Эквайринг", StringComparison.OrdinalIgnoreCase) ||
                             kind.Contains("Acquiring", StringComparison.OrdinalIgnoreCase) ||
                             kind.Contains("терминал", StringComparison.OrdinalIgnoreCase);
            // Only non-blank parts are joined. For example, NameDevice "Cashbox" with KktNumber
            // "42" gives "Cashbox № 42". When both are blank, the fallback "Устройство № {number}"
            // is used at 161.
            string name = string.Join(" ", new[] { unit.Text("NameDevice"), unit.Text("KktNumber") is { Length: > 0 } n ? "№ " + n : null }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            // Active must be exactly JSON true. OnOf, or OnOff when OnOf is absent, only disables
            // the unit when it is exactly false, so a missing flag still counts as enabled.
            bool enabled = raw["Active"]?.GetValueKind() == JsonValueKind.True &&
                           (raw["OnOf"] ?? raw["OnOff"])?.GetValueKind() != JsonValueKind.False;
            result.Add(new KkmDevice(number, name.Length > 0 ? name : $"Устройство № {number}", acquiring, enabled));
        }

        return result;
    }

    // === чеки ===

    /// <summary>Положен ли чек к оплате этого клиента в эту кассу.</summary>
    internal static bool Needed(ClientType client, CashAccountType desk) => desk switch
    {
        CashAccountType.Cash or CashAccountType.Bank or CashAccountType.Card => true,
        CashAccountType.Transfer => client == ClientType.Company,
        _ => false
    };

    /// <summary>
    /// Null means "no check needed": either the add-on is off or no places exist. It throws only
    /// when places exist but Here finds none, which can happen only on the server database, because
    /// elsewhere Here falls back to the first place.
    /// </summary>
    private async Task<(KktSettings Settings, KktPlace Place)?> PlaceForAsync()
    {
        if (!_license.Works("kkt"))
        {
            return null;
        }

        KktSettings settings = await SettingsAsync();
        if (settings.Places.Count == 0)
        {
            return null;
        }

        if (Here(settings) is { } here)
        {
            return (settings, here);
        }

        // Здесь кассы нет, а оплата — с чеком.
        string where = string.Join(", ", settings.Places.Select(p => $"«{p.Pc}»"));
        throw new ServiceException($"Оплату с чеком принимают на компьютере с кассой: {where}. К этому компьютеру касса не подключена.");
    }

    /// <summary>Чек на оплату наряда.</summary>
    internal async Task<CheckPlan?> PlanOrderPaymentAsync(AppDbContext db, int orderId, CashAccount desk, long amount,
        IReadOnlyDictionary<int, IReadOnlyList<string>>? codes)
    {
        // Loads the order without tracking, with client, works and parts (including product and
        // unit), sorted by SortOrder.
        WorkOrder order = await LoadOrderAsync(db, orderId);
        // A null tuple from PlaceForAsync fails the positional pattern, so the payment simply goes
        // ahead without a check.
        if (!Needed(order.Client.Type, desk.Type) || await PlaceForAsync() is not (var settings, var place))
        {
            return null;
        }

        // Runs before any amounts are computed, so a second payment on an order with an unreturned
        // full check is refused outright.
        await DemandNoFullCheckAsync(db, orderId);

        // Amounts are whole minor units; the terminal code divides them by 100.
        long paid = await WorkOrderService.PaidAsync(db, orderId);
        // Example: Total 10000 and paid 4000 give due 6000. An amount of 7000 is refused, 6000
        // produces a full check, and 2500 produces an advance check.
        long due = order.Total - paid;
        if (amount > due)
        {
            // Math.Max keeps the message from showing a negative remainder when the order is
            // already overpaid.
            throw new ServiceException($"По наряду осталось оплатить {Money.FormatRub(Math.Max(0, due))}: с чеком больше остатка принять нельзя. Лишнее примите авансом в карточке клиента.");
        }

        // Only a cash desk counts as cash. For bank, card or transfer desks the whole amount is
        // electronic, for example amount 5000 gives cash 0 and electronic 5000.
        long cash = desk.Type == CashAccountType.Cash ? amount : 0;
        long electronic = amount - cash;
        // OrganizationAsync throws when no organization row exists, so that check comes before any
        // check is built.
        Organization organization = await OrganizationAsync(db);
        // Остаток наряда целиком – чек полного расчёта, иначе – аванс.
        CheckDraft draft = amount == due
            ? CheckBuilder.Full(order, organization, cash, electronic, paid, await CodesAsync(db, order, settings, codes))
            : CheckBuilder.Advance(organization.VatMode, orderId, cash, electronic);
        // The plan carries this computer's place and connection, the request prepared for the
        // client, and the ByTerminal flag for this desk and place.
        return new CheckPlan(place, Connection(place), CheckBuilder.For(draft, order.Client, settings.SendToClient), ByTerminal(desk, place));
    }

    /// <summary>Чек зачёта аванса, которым наряд покрывается целиком.</summary>
    internal async Task<CheckPlan?> PlanOffsetAsync(AppDbContext db, int orderId, long amount, IReadOnlyDictionary<int, IReadOnlyList<string>>? codes)
    {
        // Works on the same untracked order as the payment path. Nothing is sent to the device
        // here.
        WorkOrder order = await LoadOrderAsync(db, orderId);
        long paid = await WorkOrderService.PaidAsync(db, orderId);
        // Only company clients get an offset check, and only when the amount covers the whole
        // remainder. For example, with Total 10000 and paid 4000, an amount of 5999 returns null.
        if (order.Client.Type != ClientType.Company || amount < order.Total - paid || await PlaceForAsync() is not (var settings, var place))
        {
            return null;
        }

        // Same guard against a second unreturned full check as for ordinary payments.
        await DemandNoFullCheckAsync(db, orderId);

        Organization organization = await OrganizationAsync(db);
        // No new money changes hands: cash and electronic are 0 and the whole order total is
        // passed as the prepaid part.
        CheckDraft draft = CheckBuilder.Full(order, organization, 0, 0, order.Total, await CodesAsync(db, order, settings, codes));
        // The terminal flag is always false, so an offset never triggers a card operation.
        return new CheckPlan(place, Connection(place), CheckBuilder.For(draft, order.Client, settings.SendToClient), false);
    }

    /// <summary>Чек поступления аванса или возврата неиспользованного.</summary>
    internal async Task<CheckPlan?> PlanAdvanceAsync(AppDbContext db, int clientId, CashAccount desk, long amount, bool refund)
    {
        // FirstAsync throws if the client id does not exist. It does not return null.
        Client client = await db.Clients.AsNoTracking().FirstAsync(c => c.Id == clientId);
        // Same rule as for order payments: no check for this client and desk type, or no place,
        // means null.
        if (!Needed(client.Type, desk.Type) || await PlaceForAsync() is not (var settings, var place))
        {
            return null;
        }

        // An advance check is not tied to an order, and a missing organization still stops it.
        Organization organization = await OrganizationAsync(db);
        // Split the same way as for order payments: the whole amount is cash only at a cash desk.
        long cash = desk.Type == CashAccountType.Cash ? amount : 0;
        // A refund builds an advance-return check. Otherwise an advance is built with no order id,
        // unlike the order-payment path, which passes the order id.
        CheckDraft draft = refund
            ? CheckBuilder.AdvanceReturn(organization.VatMode, cash, amount - cash)
            : CheckBuilder.Advance(organization.VatMode, null, cash, amount - cash);

        // The card terminal is used according to the desk, exactly as in PlanOrderPaymentAsync.
        return new CheckPlan(place, Connection(place), CheckBuilder.For(draft, client, settings.SendToClient), ByTerminal(desk, place));
    }

    /// <summary>Есть ли по оплате пробитый чек, который ещё не возвращён.</summary>
    internal static async Task<bool> HasPrintedCheckAsync(AppDbContext db, int paymentId)
    {
        // Counts only checks that completed and are not themselves returns, so failed or pending
        // checks never block anything.
        List<int> printed = await db.FiscalChecks.AsNoTracking().Where(c => c.PaymentId == paymentId && c.State == FiscalCheckState.Done && c.Kind != CheckKind.Return).Select(c => c.Id).ToListAsync();
        // No completed check on this payment means there is nothing to return.
        if (printed.Count == 0)
        {
            return false;
        }

        // Каждый из них уже возвращён – тогда возвращать нечего.
        List<int> returned = await db.FiscalChecks.AsNoTracking().Where(c => c.ReturnOfId != null && printed.Contains(c.ReturnOfId.Value) && c.State != FiscalCheckState.Dropped).Select(c => c.ReturnOfId!.Value).ToListAsync();
        // True when at least one printed check has no live return. For example, printed {5, 7}
        // with returns of {5} gives true because check 7 is still unreturned.
        return !printed.All(returned.Contains);
    }

    /// <summary>По наряду уже пробит чек полного расчёта и он не возвращён – ещё один чек по наряду не пробивают.
    /// <paramref name="then"/> – что сказать в этом случае вместо общего текста.</summary>
    private static async Task DemandNoFullCheckAsync(AppDbContext db, int orderId, string? then = null)
    {
        // Covers full checks on every non-canceled payment of the order in any state except
        // Dropped, so pending and failed full checks block too.
        List<int> fulls = await db.FiscalChecks.AsNoTracking()
            .Where(c => c.Payment.WorkOrderId == orderId && !c.Payment.IsCanceled && c.Kind == CheckKind.Full && c.State != FiscalCheckState.Dropped)
            .Select(c => c.Id).ToListAsync();
        // No full check at all lets the payment proceed.
        if (fulls.Count == 0)
        {
            return;
        }

        var returned = await db.FiscalChecks.AsNoTracking()
            .Where(c => c.ReturnOfId != null && fulls.Contains(c.ReturnOfId.Value) && c.State != FiscalCheckState.Dropped)
            .Select(c => c.ReturnOfId!.Value).ToListAsync();
        // A return check that is Dropped does not count as a return; any other state does.
        if (fulls.All(returned.Contains))
        {
            return; // Все возвращены – оплачивать заново можно.
        }

        // A caller can pass its own refusal text through the then parameter; the default text
        // explains the usual way out.
        throw new ServiceException(then ?? "По наряду уже пробит чек полного расчёта. Если сумма наряда изменилась — удалите последнюю оплату (по чеку будет возврат) и примите оплату заново.");
    }

    private static async Task<Dictionary<int, IReadOnlyList<string>>> CodesAsync(AppDbContext db, WorkOrder order, KktSettings settings,
        IReadOnlyDictionary<int, IReadOnlyList<string>>? given)
    {
        // Keys are order-part ids and values are the codes sent with each part.
        Dictionary<int, IReadOnlyList<string>> result = [];
        // With marking switched off no codes are collected and no part is validated.
        if (!settings.Marking)
        {
            return result;
        }

        // Один код – одна единица по всему наряду.
        HashSet<string> seen = [];
        // Shortages are gathered over all parts so one message lists every part that is short.
        List<string> missing = [];
        // Only parts whose product is marked per piece need codes. Other parts never appear in the
        // result.
        foreach (WorkOrderPart part in order.Parts.Where(p => p.Product?.Marking == MarkingKind.Piece))
        {
            // Не пришло ни одного кода – берут сохранённые в позиции.
            Product product = part.Product!;
            // A given list that is empty counts as not given, so the codes already stored on the
            // part are used instead.
            IReadOnlyList<string>? scanned = given?.GetValueOrDefault(part.Id) is { Count: > 0 } kept ? kept : null;
            // The seen set is shared across parts, so the same code cannot count for two parts of
            // one order.
            List<string> codes = PartCodes.Check(product, part.Quantity, scanned ?? PartCodes.Of(part), seen);
            // Quantity is held in thousandths: 3000 means 3 pieces, and 2500 gives 2 because of
            // integer division.
            long units = part.Quantity / 1000;
            // Any count other than one code per piece, whether short or over, is reported as
            // missing and skipped.
            if (codes.Count != units)
            {
                missing.Add($"«{product.Name}» — {units} шт., отсканировано {codes.Count}");
                continue;
            }

            // Only freshly scanned codes are checked against other orders and written back. The
            // order was loaded without tracking, so the part row is fetched again as a tracked
            // entity for the change.
            if (scanned is not null)
            {
                await PartCodes.DemandNotElsewhereAsync(db, order.Id, product, codes);
                (await db.WorkOrderParts.FirstAsync(p => p.Id == part.Id)).MarkingCodes = PartCodes.Join(codes);
            }

            // Fills a product's empty GTIN from its codes. Nothing is saved here, so the change
            // waits for the caller's SaveChanges on the same context.
            if (product.Gtin is null && PartCodes.GtinOf(codes) is { } gtin)
            {
                (await db.Products.FirstAsync(p => p.Id == product.Id)).Gtin = gtin;
            }

            result[part.Id] = codes;
        }

        if (missing.Count > 0)
        {
            // Changes already made to earlier parts stay pending in the context when this throws.
            throw new ServiceException($"Отсканируйте коды «Честного знака»: {string.Join("; ", missing)}.");
        }

        return result;
    }

    private static async Task<WorkOrder> LoadOrderAsync(AppDbContext db, int orderId)
    {
        // No tracking, so changes to this graph are never saved through the context. A missing
        // order is a ServiceException, not null.
        WorkOrder order = await db.WorkOrders.AsNoTracking().Include(o => o.Client).Include(o => o.Car)
            .Include(o => o.Works).Include(o => o.Parts).ThenInclude(p => p.Product).ThenInclude(p => p.Unit)
            .FirstOrDefaultAsync(o => o.Id == orderId) ?? throw new ServiceException("Заказ-наряд не найден.");
        // Works and parts are re-sorted by SortOrder so check lines follow the order as the user
        // arranged it.
        order.Works = [.. order.Works.OrderBy(w => w.SortOrder)];
        order.Parts = [.. order.Parts.OrderBy(p => p.SortOrder)];
        return order;
    }

    /// <summary>
    /// Uses the first organization row. A missing row stops every check.
    /// </summary>
    private static async Task<Organization> OrganizationAsync(AppDbContext db) =>
        await db.Organizations.AsNoTracking().FirstOrDefaultAsync() ??
        throw new ServiceException("Заполните реквизиты организации — без них чек не пробить.");

    /// <summary>Новая операция на терминале вместе с чеком, который по ней пробьют.</summary>
    internal CardOperation NewOperation(CheckPlan plan, CardOperationKind kind, long amount, FiscalCheck? returnOf = null) => new()
    {
        Date = _clock.Now,
        Pc = plan.Place.Pc,
        Kind = kind,
        State = CardOperationState.Sending,
        Amount = amount,
        IdCommand = Guid.NewGuid().ToString("N"),
        CheckKind = plan.Draft.Kind,
        CheckRequest = (returnOf is null ? CheckBuilder.ToRequest(plan.Draft) : CheckBuilder.ReturnOf(returnOf.Request)).ToJsonString(),
        CheckAmount = returnOf?.Amount ?? plan.Draft.Amount,
        CheckCash = plan.Draft.Cash,
        CheckElectronic = plan.Draft.Electronic,
        CheckPrepaid = plan.Draft.Prepaid,
        ReturnOfCheckId = returnOf?.Id,
        CardId = returnOf?.CardId,
        EmployeeId = _session.EmployeeId
    };

    /// <summary>Оплата картой на терминале или возврат на карту.</summary>
    internal async Task<CardOperationState> TerminalAsync(CheckPlan plan, CardOperation op)
    {
        // Anything other than Payment is sent as a return to the card.
        bool pay = op.Kind == CardOperationKind.Payment;
        JsonObject body = new()
        {
            ["Command"] = pay ? "PayByPaymentCard" : "ReturnPaymentByPaymentCard",
            ["IdCommand"] = op.IdCommand,
            ["NumDevice"] = plan.Place.Terminal,
            ["Amount"] = Math.Round((decimal)op.Amount / 100, 2)
        };
        // A return to the card carries the card id remembered from the original payment, when
        // there is one.
        if (!pay && op.CardId is { } cardId)
        {
            body["UniversalID"] = cardId;
        }

        string what = pay ? "Терминал не принял оплату" : "Терминал не вернул деньги на карту";
        try
        {
            // Device failures are not thrown to the caller. Every outcome is written into op, and
            // its state is returned.
            KkmAnswer answer = await _server.ExecuteAsync(plan.Connection, body);
            if (answer.Ok)
            {
                Approve(op, answer);
            }
            else if (answer.Status == 2)
            {
                // Status 2 is treated as a definite refusal, so the operation can be repeated.
                op.State = CardOperationState.Refused;
                op.Error = $"{what}: {(string.IsNullOrWhiteSpace(answer.Error) ? "отказ" : answer.Error.Trim())}";
            }
            else
            {
                // Any other non-success status leaves it Unknown, because money may have moved.
                // AskTerminalAsync can settle it later.
                op.State = CardOperationState.Unknown;
                op.Error = $"Терминал ответил непонятно (состояние {answer.Status}).";
            }
        }
        catch (KktException ex)
        {
            // When the exception says the command may have run, the state is Unknown and the plain
            // message is kept. Otherwise it is a refusal with the what prefix.
            op.State = ex.MaybeDone ? CardOperationState.Unknown : CardOperationState.Refused;
            op.Error = ex.MaybeDone ? ex.Message : $"{what}: {ex.Message}";
        }

        return op.State;
    }

    /// <summary>Операция прошла. У оплаты запоминают идентификатор карты и слип.</summary>
    private static void Approve(CardOperation op, KkmAnswer answer)
    {
        // Clears any earlier error, so an operation first marked Unknown can later become
        // Approved.
        op.State = CardOperationState.Approved;
        op.Error = null;
        if (op.Kind == CardOperationKind.Payment)
        {
            // Card id and slip are kept only for payments. A return keeps the card id it already
            // had.
            op.CardId = answer.Text("UniversalID");
            op.Slip = answer.Text("Slip");
        }
    }

    /// <summary>Спрашивает терминал, что стало с операцией, ответ на которую не пришёл или был непонятен.</summary>
    internal async Task<CardOperationState> AskTerminalAsync(CardOperation op)
    {
        // Settled states such as Approved or Refused are returned as they are, without asking the
        // device.
        if (op.State is not (CardOperationState.Sending or CardOperationState.Unknown))
        {
            return op.State;
        }

        // Only the computer that sent the command can ask its terminal, so another computer, or
        // one without a place, gets an explanation instead.
        KktPlace place = await PlaceForAsync() is (_, var found) && string.Equals(found.Pc, op.Pc, StringComparison.OrdinalIgnoreCase)
            ? found
            : throw new ServiceException($"Эта операция уходила на терминал компьютера «{op.Pc}» — что с ней стало, знает только он. Проверьте её там.");

        (Sent sent, KkmAnswer which) = await SentAsync(Connection(place), op.IdCommand, false);
        // Maps the result from SentAsync: Printed approves; Refused ends the operation; Running
        // and Lost leave it Unknown with different advice.
        switch (sent)
        {
            case Sent.Printed:
                Approve(op, which);
                break;
            case Sent.Refused:
                op.State = CardOperationState.Refused;
                op.Error = "Терминал не провёл операцию.";
                break;
            case Sent.Running:
                op.State = CardOperationState.Unknown;
                op.Error = "Терминал ещё выполняет операцию — клиент у терминала. Подождите и спросите снова.";
                break;
            default:
                op.State = CardOperationState.Unknown;
                op.Error = $"Терминал не помнит эту операцию на {Money.FormatRub(op.Amount)} (KkmServer перезапускался). Посмотрите чек терминала или выписку банка: прошли ли деньги.";
                break;
        }

        return op.State;
    }

    /// <summary>Новый чек по оплате.</summary>
    internal FiscalCheck NewCheck(CheckPlan plan, Payment payment, string? cardId = null, string? slip = null, FiscalCheck? returnOf = null) => Check(
        payment, plan.Draft.Kind, plan.Place.Pc,
        returnOf is null ? CheckBuilder.ToRequest(plan.Draft) : CheckBuilder.ReturnOf(returnOf.Request),
        slip, returnOf?.Id, returnOf?.Amount ?? plan.Draft.Amount,
        plan.Draft.Cash, plan.Draft.Electronic, plan.Draft.Prepaid,
        returnOf is null ? cardId : null, _session.EmployeeId);

    /// <summary>Чек по операции на терминале – из того, что запомнили в ней.</summary>
    internal FiscalCheck CheckOf(CardOperation op, Payment payment) => Check(
        payment, op.CheckKind.GetValueOrDefault(), op.Pc,
        JsonNode.Parse(op.CheckRequest ?? "{}")!.AsObject(), op.Slip, op.ReturnOfCheckId,
        op.CheckAmount, op.CheckCash, op.CheckElectronic, op.CheckPrepaid,
        op.Kind == CardOperationKind.Payment ? op.CardId : null, op.EmployeeId ?? _session.EmployeeId);

    /// <summary>
    /// Shared by NewCheck and CheckOf. The new check is always Pending and dated now; it goes to
    /// the device only through PrintAsync.
    /// </summary>
    private FiscalCheck Check(Payment payment, CheckKind kind, string pcName, JsonObject request, string? slip,
        int? returnOfId, long amount, long cash, long electronic, long prepaid, string? cardId, int? employeeId)
    {
        // A blank slip adds nothing. A slip is appended only when the request already has a
        // CheckStrings array.
        if (!string.IsNullOrWhiteSpace(slip))
        {
            // Слип терминала печатают в самом чеке.
            if (request["CheckStrings"] is JsonArray lines)
            {
                // Carriage returns are dropped before splitting, so "A\r\nB" becomes two printed
                // lines, "A" and "B".
                foreach (string line in slip.Replace("\r", "").Split('\n'))
                {
                    lines.Add(new JsonObject { ["PrintText"] = new JsonObject { ["Text"] = line } });
                }
            }
        }

        // The request is stored as serialized JSON text. PrintAsync later sends exactly this
        // stored text.
        return new FiscalCheck
        {
            Date = _clock.Now,
            Payment = payment,
            Kind = kind,
            State = FiscalCheckState.Pending,
            Pc = pcName,
            ReturnOfId = returnOfId,
            Amount = amount,
            Cash = cash,
            Electronic = electronic,
            Prepaid = prepaid,
            Request = request.ToJsonString(),
            CardId = cardId,
            EmployeeId = employeeId
        };
    }

    /// <summary>Сколько ждать ответа от KkmServer об уже запущенной команде.</summary>
    internal TimeSpan StillRunningWait { get; set; }

    /// <summary>Пробивает чек в кассе.</summary>
    public async Task<FiscalCheck> PrintAsync(int checkId, bool anew = false)
    {
        // Uses its own context and saves through it, so the caller's pending changes are not part
        // of this.
        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();
        FiscalCheck check = await db.FiscalChecks.FirstOrDefaultAsync(c => c.Id == checkId) ?? throw new ServiceException("Чек не найден.");
        // Done and Dropped checks are returned unchanged. Printing a check twice is a no-op.
        if (check.State is FiscalCheckState.Done or FiscalCheckState.Dropped)
        {
            return check;
        }

        KktSettings settings = await SettingsAsync();
        // A computer without a place cannot print. The message names the computer the check was
        // meant for.
        KktPlace place = Here(settings) ?? throw new ServiceException($"Чек пробивается на компьютере с кассой «{check.Pc}».");

        // Чек уже уходил на кассу другого компьютера – что с ним стало, знает только она.
        if (check.IdCommand.Length > 0 && !SamePc(check, place))
        {
            // An IdCommand means the check already went to another computer's register, and only
            // that register can say what happened.
            throw new ServiceException($"Этот чек уже отправлялся на кассу компьютера «{check.Pc}» — что с ним стало, знает только она. Пробейте его там.");
        }

        try
        {
            KkmConnection connection = Connection(place);
            // A previous attempt exists, so the register is asked about it before anything new is
            // sent.
            if (check.IdCommand.Length > 0)
            {
                (Sent sent, KkmAnswer pending) = await SentAsync(connection, check.IdCommand);
                // The earlier command went through, so its number and session are recorded without
                // printing again.
                if (sent is Sent.Printed)
                {
                    Done(check, pending);
                    await db.SaveChangesAsync();
                    return check;
                }

                // Касса ещё отвечает на прежнюю команду – заново чек не отправляют.
                if (sent is Sent.Running)
                {
                    // The earlier command may still finish, so nothing is resent and IdCommand is
                    // kept.
                    check.State = FiscalCheckState.Pending;
                    check.Error = "Касса ещё выполняет прежнюю команду этого чека. Подождите и нажмите «Пробить чек» ещё раз — заново он не отправляется.";
                    await db.SaveChangesAsync();
                    return check;
                }

                // When the register has forgotten the command, the check is failed and kept
                // unresolved, unless the caller passes anew to print it again deliberately.
                if (sent is Sent.Lost && !anew)
                {
                    Fail(check, $"Касса не помнит, что стало с этим чеком на {Money.FormatRub(check.Amount)} (KkmServer перезапускался). Посмотрите на ленте кассы или в ОФД, вышел ли он.");
                    await db.SaveChangesAsync();
                    // Set after the save on the returned object, to tell the caller that the
                    // outcome is unknown rather than refused.
                    check.OutcomeUnknown = true;
                    return check;
                }
            }

            // The cashier is needed both for opening the shift and for the check itself, so it is
            // resolved before the register is contacted.
            Cashier cashier = await CashierAsync(db);
            // May throw a KktException when the shift is over 24 hours old, and then nothing is
            // sent.
            await OpenShiftIfClosedAsync(connection, place, cashier);

            check.IdCommand = Guid.NewGuid().ToString("N"); // На одну попытку – иначе повтор вернул бы старый чек.
            // The check now belongs to this computer, so only this computer can ask about it
            // later.
            check.Pc = place.Pc;
            check.State = FiscalCheckState.Pending;
            // Clears the message from any earlier failure before the new attempt.
            check.Error = null;

            // Команду запоминают до отправки – иначе после сбоя не узнать, что с ней стало.
            await db.SaveChangesAsync();

            // The stored request is sent with this place's device number, the new IdCommand and
            // the cashier's name and INN.
            KkmAnswer answer = await _server.ExecuteAsync(connection, CheckBuilder.Command(check.Request, place.Device,
                check.IdCommand, cashier.Name, cashier.Inn));
            if (answer.Ok)
            {
                Done(check, answer);
            }
            else
            {
                // Any other failure keeps IdCommand, so the next PrintAsync asks about it instead
                // of sending again.
                Fail(check, answer.Error ?? "касса не пробила чек");

                // Касса отказала – чек можно отправить заново.
                if (answer.Int("Status") is 2)
                {
                    // An empty IdCommand makes the next PrintAsync skip the query and send the
                    // check fresh.
                    check.IdCommand = "";
                }
            }
        }
        catch (ServiceException ex)
        {
            // A ServiceException from any step is stored on the check as a failure and saved. It
            // is not rethrown.
            Fail(check, ex.Message);
        }

        // Saves whatever state the attempt ended in, including Done, Failed or unchanged Pending.
        await db.SaveChangesAsync();
        return check;
    }

    /// <summary>Отмечает чек пробитым, когда касса его пробила, а ответ до программы не дошёл: номер берут с самого чека или из ОФД.</summary>
    public async Task<FiscalCheck> MarkPrintedAsync(int checkId, int number)
    {
        // Requires the session permission checked by Demand; it is tested before the number.
        _session.Demand("отмечать чек пробитым");
        // Zero or a negative number is refused.
        if (number <= 0)
        {
            throw new ServiceException("Укажите номер чека — он напечатан на самом чеке и виден в ОФД.");
        }

        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();
        FiscalCheck check = await db.FiscalChecks.FirstOrDefaultAsync(c => c.Id == checkId) ?? throw new ServiceException("Чек не найден.");
        if (check.State is FiscalCheckState.Done or FiscalCheckState.Dropped)
        {
            return check;
        }

        // A check that never went to the register must be printed, not marked by hand.
        if (check.IdCommand.Length == 0)
        {
            throw new ServiceException("Этот чек на кассу не уходил — его нужно пробить, а не отмечать.");
        }

        // Only the number is set. Session and URL stay empty because no device answer exists.
        check.State = FiscalCheckState.Done;
        check.Number = number;
        check.Error = null;
        await db.SaveChangesAsync();
        return check;
    }

    private static bool SamePc(FiscalCheck check, KktPlace place) =>
        string.Equals(check.Pc, place.Pc, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Number, session and URL come from the answer and may be null when the register omits them.
    /// </summary>
    private static void Done(FiscalCheck check, KkmAnswer answer)
    {
        check.State = FiscalCheckState.Done;
        check.Number = answer.Int("CheckNumber");
        check.Session = answer.Int("SessionNumber");
        check.Url = answer.Text("URL");
        check.Error = null;
    }

    /// <summary>
    /// Stores the message trimmed. IdCommand is left unchanged.
    /// </summary>
    private static void Fail(FiscalCheck check, string error)
    {
        check.State = FiscalCheckState.Failed;
        check.Error = error.Trim();
    }

    /// <summary>Кассир для чека – вошедший в программу сотрудник.</summary>
    private async Task<Cashier> CashierAsync(AppDbContext db)
    {
        // No employee in the session means no cashier, so nothing can be printed or opened.
        int id = _session.EmployeeId ?? throw new ServiceException("Войдите в программу — в чеке нужен кассир.");
        // FirstAsync throws if the employee row is missing.
        Employee cashier = await db.Employees.AsNoTracking().FirstAsync(e => e.Id == id);
        return new Cashier(cashier.FullName.Trim(), cashier.Inn);
    }

    /// <summary>Смена закрыта – открывают; открыта больше 24 часов – отказ.</summary>
    private async Task OpenShiftIfClosedAsync(KkmConnection connection, KktPlace place, Cashier cashier)
    {
        // Reads the register's state over a separate GetDataKKT command before each new check.
        KktState state = State(await DataAsync(connection, place));
        if (state.ShiftExpired)
        {
            throw new KktException("Смена кассы открыта больше 24 часов — закройте её («Закрыть смену», Z-отчёт), чек пробьётся в новой.", false);
        }

        // A closed shift is opened automatically with the same cashier who prints the check.
        if (!state.ShiftOpen)
        {
            await ShiftAsync(connection, place, cashier, "OpenShift", "Смена не открылась");
        }
    }

    /// <summary>
    /// DemandOk with "Касса не ответила" is applied to every state request.
    /// </summary>
    private async Task<KkmAnswer> DataAsync(KkmConnection connection, KktPlace place)
    {
        JsonObject body = Command("GetDataKKT");
        body["NumDevice"] = place.Device;
        return (await _server.ExecuteAsync(connection, body)).DemandOk("Касса не ответила");
    }

    /// <summary>Состояние кассы по ответу на GetDataKKT: смена (2 – открыта, 3 – открыта больше 24 часов), её номер,
    /// срок фискального накопителя и ошибка обмена с ОФД.</summary>
    private static KktState State(KkmAnswer answer)
    {
        // A missing Info object becomes empty, so every field below is null and the shift counts
        // as closed.
        JsonObject info = answer.Json["Info"] as JsonObject ?? new JsonObject();
        KkmAnswer state = new(info);
        int? sessionState = state.Int("SessionState");
        // The end date is parsed with ru-RU culture. Unparsable text gives null instead of an
        // error.
        DateTime? fnEnd = DateTime.TryParse(state.Text("FN_DateEnd"), CultureInfo.GetCultureInfo("ru-RU"), default, out DateTime end)
            ? end : null;
        string? queue = state.Text("OFD_Error");
        // SessionState 2 or 3 means open and 3 also means expired. The session number from the top
        // level wins over the one inside Info.
        return new KktState(sessionState is 2 or 3, sessionState is 3, answer.Int("SessionNumber") ?? state.Int("SessionNumber"), fnEnd,
            string.IsNullOrWhiteSpace(queue) ? null : queue);
    }

    /// <summary>
    /// Used both to open and to close a shift. The command name and failure text come from the
    /// caller.
    /// </summary>
    private async Task ShiftAsync(KkmConnection connection, KktPlace place, Cashier cashier, string name, string what)
    {
        JsonObject body = Command(name);
        body["NumDevice"] = place.Device;
        body["CashierName"] = cashier.Name;
        // The cashier's INN is sent only when it is not blank.
        if (!string.IsNullOrWhiteSpace(cashier.Inn))
        {
            body["CashierVATIN"] = cashier.Inn.Trim();
        }

        (await _server.ExecuteAsync(connection, body)).DemandOk(what);
    }

    /// <summary>
    /// Every command gets a new IdCommand, so repeating a command through this helper never reuses
    /// an earlier id.
    /// </summary>
    private static JsonObject Command(string name) => new()
    {
        ["Command"] = name,
        ["IdCommand"] = Guid.NewGuid().ToString("N")
    };

    /// <summary>Подключение к кассе этого компьютера и его место, либо отказ: нет дополнения или кассы у этого компьютера.</summary>
    private async Task<(KkmConnection Connection, KktPlace Place)> HereOrRefuseAsync()
    {
        // Unlike PlaceForAsync, this throws when the add-on is missing instead of returning null.
        if (!_license.Works("kkt"))
        {
            throw new ServiceException("Дополнение «Онлайн-касса и терминал» не подключено.");
        }

        // HereAsync can borrow the first place on a computer that has none of its own.
        KktPlace? place = await HereAsync();
        if (place is null)
        {
            throw new ServiceException("К этому компьютеру касса не подключена: Настройки → «Дополнения» → «Онлайн-касса и терминал».");
        }

        return (Connection(place), place);
    }

    // === отдельные – открыть смену, сверить итоги, X-отчёт ===

    /// <summary>Состояние кассы; <c>null</c> – дополнения нет или касса к этому компьютеру не подключена.</summary>
    public async Task<KktState?> StateAsync()
    {
        // Neither a missing add-on nor a missing place is an error here, so status screens can
        // show "not connected".
        if (!_license.Works("kkt") || await HereAsync() is not { } place)
        {
            return null;
        }

        return State(await DataAsync(Connection(place), place));
    }

    /// <summary>Открыть смену.</summary>
    public async Task OpenShiftAsync()
    {
        (KkmConnection connection, KktPlace place) = await HereOrRefuseAsync();
        // A new context is opened only to look up the cashier.
        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();
        await ShiftAsync(connection, place, await CashierAsync(db), "OpenShift", "Смена не открылась");
    }

    /// <summary>Закрыть смену – Z-отчёт.</summary>
    public async Task CloseShiftAsync()
    {
        (KkmConnection connection, KktPlace place) = await HereOrRefuseAsync();
        // Closing runs the same cashier lookup and command as opening, with the name CloseShift.
        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();
        await ShiftAsync(connection, place, await CashierAsync(db), "CloseShift", "Смена не закрылась");
    }

    /// <summary>X-отчёт – итог смены, который ничего не меняет.</summary>
    public async Task XReportAsync()
    {
        (KkmConnection connection, KktPlace place) = await HereOrRefuseAsync();
        // The X report needs no cashier, so no database access is made.
        JsonObject body = Command("XReport");
        body["NumDevice"] = place.Device;
        (await _server.ExecuteAsync(connection, body)).DemandOk("X-отчёт не напечатан");
    }

    /// <summary>Сверка итогов на терминале.</summary>
    public async Task SettlementAsync()
    {
        (KkmConnection connection, KktPlace place) = await HereOrRefuseAsync();
        // Settlement goes to the terminal's device number, not the register's, and needs a
        // terminal in the place.
        int terminal = place.Terminal ?? throw new ServiceException("Терминал к программе не подключён — сверку итогов делают на самом терминале.");
        JsonObject body = Command("Settlement");
        body["NumDevice"] = terminal;
        (await _server.ExecuteAsync(connection, body)).DemandOk("Сверка итогов не прошла");
    }

    // === код «Честного знака» перед чеком ===

    /// <summary>Проверка кода кассой: <c>null</c> – код годен, иначе – чем он плох.</summary>
    public async Task<string?> CheckCodeAsync(string code, string name)
    {
        (KkmConnection connection, KktPlace place) = await HereOrRefuseAsync();
        // Asks the register about one piece of the named goods.
        JsonObject body = Command("ValidationMarkingCode");
        body["NumDevice"] = place.Device;
        body["GoodCodeDatas"] = new JsonArray(
            new JsonObject { ["Name"] = name, ["BarCode"] = code, ["Quantity"] = 1, ["MeasureOfQuantity"] = 0 });

        KkmAnswer answer = (await _server.ExecuteAsync(connection, body)).DemandOk("Касса не проверила код");
        // A missing or empty MarkingCodeValidation is taken as "code is good".
        if ((answer.Json["MarkingCodeValidation"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault() is not { } first)
        {
            return null;
        }

        KkmAnswer validation = new(first);
        // A missing ValidationResult counts as 0, which is not bad. Bad is true when bit 1 is set
        // without bit 2, or bit 4 without bit 8: 1 and 4 are bad, while 3, 12 and 15 are not.
        return Bad(validation.Int("ValidationResult") ?? 0)
            ? validation.Text("DecryptionResult") ?? "код не прошёл проверку"
            : null;
    }

    /// <summary>Проверку провели, а результат отрицательный – код плох.</summary>
    internal static bool Bad(int result) =>
        (result & 1) != 0 && (result & 2) == 0 ||
        (result & 4) != 0 && (result & 8) == 0;

    // === чеки, учёт между компьютерами ===

    /// <summary>Последний чек по каждой из оплат.</summary>
    public async Task<Dictionary<int, FiscalCheck>> ChecksOfAsync(IReadOnlyCollection<int> paymentIds)
    {
        // An empty id list returns at once without opening a context.
        if (paymentIds.Count == 0)
        {
            return [];
        }

        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();
        List<FiscalCheck> checks = await db.FiscalChecks.AsNoTracking().Where(c => paymentIds.Contains(c.PaymentId)).ToListAsync();
        // The latest check per payment is the one with the highest Id, regardless of state.
        return checks.GroupBy(c => c.PaymentId).ToDictionary(g => g.Key, g => g.OrderByDescending(c => c.Id).First());
    }

    /// <summary>Чеки, которые ещё не пробиты.</summary>
    public async Task<List<FiscalCheck>> UnprintedAsync()
    {
        // Both Failed and Pending checks are listed, oldest first, with payment and client loaded
        // for display.
        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();
        return await db.FiscalChecks.AsNoTracking()
            .Include(c => c.Payment).ThenInclude(p => p.Client)
            .Where(c => c.State == FiscalCheckState.Failed || c.State == FiscalCheckState.Pending)
            .OrderBy(c => c.Id).ToListAsync();
    }

    /// <summary>
    /// Name and INN as sent to the register, both from the logged-in employee.
    /// </summary>
    private sealed record Cashier(string Name, string Inn);

    /// <summary>
    /// Outcome of asking the device about an earlier IdCommand, as returned by SentAsync.
    /// </summary>
    private enum Sent
    {
        Printed = 0,
        Refused = 1,
        Running = 2,
        Lost = 3
    }
}
