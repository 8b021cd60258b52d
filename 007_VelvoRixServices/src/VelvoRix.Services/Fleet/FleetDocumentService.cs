/*
 * Builds the documents for fleet contracts. It lists monthly summary documents with their order
 * counts and sums, and creates a monthly summary that claims the month's closed orders. It also
 * renders a summary as paper or UPD XML, issues one payment invoice for several orders, and
 * assembles a reconciliation statement of sales against payments. Each public method opens its own
 * short-lived context from the factory, and of the methods here only MakeMonthlyAsync and
 * InvoiceAsync save changes directly. SummaryAsync and SummaryXmlAsync share SummaryDocumentAsync,
 * ReconciliationPrintAsync wraps ReconciliationAsync, and full orders are fetched one by one
 * through the work order service.
 */
using System.Globalization;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Documents;
using VelvoRix.Services.Licensing;
using VelvoRix.Services.Printing;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace VelvoRix.Services.Fleet;

public sealed class FleetDocumentService
{
    /// <summary>
    /// Used only to format mileage with group separators in the reconciliation car notes.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly VelvoRix.Services.Orders.WorkOrderService _orders;
    private readonly VelvoRix.Services.Printing.PrintSettingsService _printSettings;
    private readonly FleetRules _rules;
    private readonly LicenseGate eso;
    private readonly UserSession _session;
    private readonly IClock _clock;

    public FleetDocumentService(
        IDbContextFactory<AppDbContext> dbFactory,
        VelvoRix.Services.Orders.WorkOrderService orders,
        VelvoRix.Services.Printing.PrintSettingsService printSettings,
        FleetRules rules,
        LicenseGate license,
        UserSession session,
        IClock clock)
    {
        _dbFactory = dbFactory;
        _orders = orders;
        _printSettings = printSettings;
        _rules = rules;
        eso = license;
        _session = session;
        _clock = clock;
    }

    /// <summary>
    /// The period comes from FleetService.Period and its end is exclusive. Documents are listed
    /// newest first, and their order counts and totals come from one grouped query keyed by
    /// document id. A document with no orders is absent from that dictionary, so GetValueOrDefault
    /// yields null and the row gets 0 and 0.
    /// </summary>
    public async Task<List<FleetDocumentRow>> DocumentsAsync(int contractId, DateTime? from = null,
        DateTime? to = null)
    {
        (DateTime start, DateTime end) = FleetService.Period(from, to);
        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();
        List<FleetDocument> list = await db.FleetDocuments.AsNoTracking()
            .Where(d => d.ContractId == contractId && d.Date >= start && d.Date < end)
            .OrderByDescending(d => d.Date).ThenByDescending(d => d.Number)
            .ToListAsync();
        List<int> ids = list.Select(d => d.Id).ToList();
        var sums = await db.WorkOrders.AsNoTracking()
            .Where(o => o.FleetDocumentId != null && ids.Contains(o.FleetDocumentId!.Value))
            .GroupBy(o => o.FleetDocumentId!.Value)
            .Select(g => new { g.Key, Count = g.Count(), Total = g.Sum(o => o.Total) })
            .ToDictionaryAsync(g => g.Key);
        return list.Select(d => new FleetDocumentRow(d, sums.GetValueOrDefault(d.Id)?.Count ?? 0,
            sums.GetValueOrDefault(d.Id)?.Total ?? 0)).ToList();
    }

    /// <summary>
    /// The month argument may be any day of the month, and only its year and month are used. For
    /// example, a mid-February value gives from as the 1st of February and to as the last day of
    /// February, leap years included. The caller needs the summary-document permission and must be
    /// on the computer that FleetRules names as the place where contracts are kept.
    /// </summary>
    public async Task<FleetDocument> MakeMonthlyAsync(int contractId, DateTime month)
    {
        _session.Demand("делать сводные документы");
        FleetPlace place = await _rules.PlaceAsync();
        if (!place.Here)
        {
            throw new ServiceException("Сводные документы делаются на компьютере «" + place.Pc +
                                       "» — там ведутся договоры автопарков.");
        }

        DateTime from = new(month.Year, month.Month, 1);
        DateTime to = from.AddMonths(1).AddDays(-1);
        DateTime today = _clock.Now.Date;
        if (from > today)
        {
            throw new ServiceException("Этот месяц ещё не начался.");
        }

        // Called with the factory before the transactional context below is opened, so it does not
        // run inside that transaction.
        await DocumentNumbers.EnsureCounterAsync(_dbFactory);
        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();
        db.AllowedWhenReadOnly = true;
        // The number allocation, the document insert and the stamping of the orders share one
        // transaction, so they are committed together or not at all.
        await using IDbContextTransaction transaction = await db.BeginWorkAsync();
        FleetContract contract = await db.FleetContracts.Include(c => c.Client)
                .FirstOrDefaultAsync(c => c.Id == contractId)
                                 ?? throw new ServiceException("Договор не найден.");
        await ClosingDocumentService.SellerAsync(db);
        // Exclusive upper bound, so an order closed at any time of day on the last day of the
        // month still falls inside the month.
        DateTime monthEnd = to.AddDays(1);
        // Takes only closed orders of this month that have neither a fleet document nor their own
        // document number, so no order can be counted in two documents.
        List<VelvoRix.Data.Entities.WorkOrder> orders = await db.WorkOrders.Where(o =>
            o.ContractId == contractId
            && o.Status == WorkOrderStatus.Closed
            && o.ClosedAt >= from && o.ClosedAt < monthEnd
            && o.FleetDocumentId == null
            && o.DocNumber == null).ToListAsync();
        if (orders.Count == 0)
        {
            throw new ServiceException(
                $"За {RuDates.Month(from)} по договору № {contract.Number} нет проведённых нарядов без документов.");
        }

        // The document is dated the last day of the month, or today when the month is still
        // running.
        DateTime date = to < today ? to : today;
        FleetDocument doc = db.FleetDocuments.Add(
            new FleetDocument
            {
                ContractId = contractId,
                Number = await DocumentNumbers.NextAsync(db, date),
                Date = date,
                From = from,
                To = to
            }).Entity;
        // This first save assigns doc.Id, which the orders need before they can be linked to the
        // document.
        await db.SaveChangesAsync();
        foreach (VelvoRix.Data.Entities.WorkOrder o in orders)
        {
            o.FleetDocumentId = doc.Id;
            o.DocNumber = doc.Number;
            o.DocDate = doc.Date;
        }

        await db.SaveChangesAsync();
        await transaction.CommitAsync();
        return doc;
    }

    /// <summary>
    /// Rebuilds the summary from the stored document's number, date and contract. Its orders are
    /// found by FleetDocumentId and then loaded one at a time through WorkOrderService.GetAsync.
    /// </summary>
    public async Task<ClosingDocument> SummaryDocumentAsync(int fleetDocumentId)
    {
        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();
        FleetDocument doc = await db.FleetDocuments.AsNoTracking().Include(d => d.Contract)
                                .FirstOrDefaultAsync(d => d.Id == fleetDocumentId)
                            ?? throw new ServiceException("Сводный документ не найден.");
        Organization seller = await ClosingDocumentService.SellerAsync(db);
        List<int> ids = await db.WorkOrders.Where(o => o.FleetDocumentId == fleetDocumentId)
            .Select(o => o.Id).ToListAsync();
        List<VelvoRix.Data.Entities.WorkOrder> full = new();
        foreach (int id in ids)
        {
            full.Add(await _orders.GetAsync(id));
        }

        return ClosingDocumentBuilder.BuildSummary(full, seller, doc.Number, doc.Date, doc.Contract);
    }

    public async Task<PrintedDocument> SummaryAsync(int fleetDocumentId, ClosingDocs docs)
    {
        return ClosingDocumentService.Paper(await SummaryDocumentAsync(fleetDocumentId), docs);
    }

    public async Task<UpdXmlFile> SummaryXmlAsync(int fleetDocumentId, ClosingDocs docs, string program)
    {
        ClosingDocument document = await SummaryDocumentAsync(fleetDocumentId);
        // When FunctionFor returns null for this VAT and document choice, no file is made and the
        // user is told to pick a UPD.
        UpdFunction function = UpdXml.FunctionFor(document.Vat, docs)
                               ?? throw new ServiceException("Без НДС электронный документ — это УПД: выберите «УПД».");
        // All validation problems are reported together, one per line, in a single exception, and
        // nothing is created.
        List<string> problems = UpdXml.Problems(document);
        if (problems.Count > 0)
        {
            throw new ServiceException(string.Join(Environment.NewLine, problems));
        }

        return UpdXml.Create(document, function, program, _clock.Now, Guid.NewGuid());
    }

    /// <summary>
    /// With a non-empty orderIds, the invoice takes those ids that belong to this contract, whether
    /// or not they are paid, and any other ids are dropped. Without orderIds, it takes every order
    /// of the contract whose Total exceeds PaidTotal.
    /// </summary>
    public async Task<PrintedDocument> InvoiceAsync(int contractId,
        IReadOnlyCollection<int>? orderIds = null)
    {
        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();
        db.AllowedWhenReadOnly = true;
        FleetContract contract = await db.FleetContracts.AsNoTracking()
                                     .FirstOrDefaultAsync(c => c.Id == contractId)
                                 ?? throw new ServiceException("Договор не найден.");
        Organization seller = await ClosingDocumentService.SellerAsync(db);
        List<int> unpaid = orderIds is { Count: > 0 }
            ? await db.WorkOrders.Where(o => o.ContractId == contractId && orderIds.Contains(o.Id))
                .Select(o => o.Id).ToListAsync()
            : await db.WorkOrders.Where(o => o.ContractId == contractId
                                             && o.Total > o.PaidTotal).Select(o => o.Id).ToListAsync();
        if (unpaid.Count == 0)
        {
            throw new ServiceException(
                "По договору № " + contract.Number + " все наряды оплачены — счёт выставлять не на что. " +
                "Счёт на один наряд — в наряде: «Документы» → «Счёт на оплату».");
        }

        List<VelvoRix.Data.Entities.WorkOrder> full = new();
        foreach (int id in unpaid)
        {
            full.Add(await _orders.GetAsync(id));
        }

        DateTime today = _clock.Now.Date;
        AppSetting? setting = await db.Settings.FindAsync("Fleet.InvoiceNumber");
        string? previous = setting?.Value;
        // The counter is stored as year-number. A stored value for the current year ending in -7
        // gives number 8, while a previous year's value, a malformed value or no setting restarts
        // at 1.
        int number = previous?.Split('-') is [var year, var last] && year == today.Year.ToString(CultureInfo.InvariantCulture)
                     && int.TryParse(last, out int n)
            ? n + 1
            : 1;
        if (setting is null)
        {
            db.Settings.Add(new AppSetting { Key = "Fleet.InvoiceNumber", Value = $"{today.Year}-{number}" });
        }
        else
        {
            setting.Value = $"{today.Year}-{number}";
        }

        // The new counter value is saved before the document is built.
        await db.SaveChangesAsync();
        long paid = full.Sum(o => o.PaidTotal);
        long balance = await VelvoRix.Services.Orders.PaymentService.BalanceAsync(db, contract.ClientId);
        long advance = Math.Max(0, balance);
        // PaidBefore is the amount already paid plus the client's positive balance, capped at what
        // is still owed. For example, totals of 10000, paid 3000 and balance 5000 give advance
        // 5000, remaining 7000 and PaidBefore 8000. A negative balance counts as 0.
        ClosingDocument doc = ClosingDocumentBuilder.BuildSummary(full, seller, number, today, contract) with
        {
            PaidBefore = paid + Math.Min(advance,
                Math.Max(0, full.Sum(o => o.Total) - paid))
        };
        VelvoRix.Services.Printing.PrintSettings print = await _printSettings.GetAsync();
        return new PrintedDocument(new PaymentInvoiceForm(doc, print.Logo),
            $"Счёт на оплату № {number} от {today:dd.MM.yyyy}", 1, false);
    }

    /// <summary>
    /// Both dates are cut to whole days and to is inclusive. Every closed order of the contract is
    /// loaded regardless of the period, because lines before from make up the opening balance.
    /// </summary>
    public async Task<Reconciliation> ReconciliationAsync(int contractId, DateTime from, DateTime to)
    {
        from = from.Date;
        to = to.Date;
        if (to < from)
        {
            throw new ServiceException("Конец периода раньше начала.");
        }

        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();
        FleetContract contract = await db.FleetContracts.AsNoTracking().Include(c => c.Client)
                                     .FirstOrDefaultAsync(c => c.Id == contractId)
                                 ?? throw new ServiceException("Договор не найден.");
        Organization seller = await ClosingDocumentService.SellerAsync(db);
        IOrderedEnumerable<ReconciliationLine> sides = (await db.WorkOrders.AsNoTracking()
                .Include(o => o.Car)
                .Include(o => o.Works)
                .Include(o => o.Parts)
                .ThenInclude(p => p.Product)
                .AsSplitQuery()
                .Where(o => o.ContractId == contractId && o.Status == WorkOrderStatus.Closed)
                .ToListAsync())
            .Select(o =>
            {
                // The line date is the document date, else the closing time, else today.
                DateTime date = (o.DocDate ?? o.ClosedAt ?? _clock.Now.Date).Date;
                string doc = o.DocNumber is int number
                    ? $"Реализация (УПД/акт № {number} от {date:dd.MM.yyyy}), заказ-наряд № {o.Id}"
                    : $"Реализация, заказ-наряд № {o.Id} от {date:dd.MM.yyyy}";
                return new ReconciliationLine(date, doc, o.Total, 0)
                {
                    Details = SaleDetails(o),
                    Car = o.Car is { } car
                        ? Join(" ", car.Make, car.Model, car.Year?.ToString(CultureInfo.InvariantCulture))
                        : "не указан",
                    CarNote = o.Car is { } visited
                        ? Join(", ",
                            visited.Vin is { Length: > 0 } vin ? "VIN " + vin : null,
                            o.Mileage is { } mileage ? "пробег " + mileage.ToString("#,0", Ru) + " км" : null)
                        : null,
                    Plate = o.Car?.PlateNumber
                };
            })
            .OrderBy(l => l.Date).ThenBy(l => l.Document, StringComparer.Ordinal);
        // Takes the client's payments that are not canceled and are not advance offsets. Payments
        // tied to an order count only if that order is on this contract, and payments with no
        // order are always included.
        IEnumerable<ReconciliationLine> pays = (await db.Payments.AsNoTracking()
                .Where(p => p.ClientId == contract.ClientId
                            && !p.IsCanceled
                            && p.Kind != PaymentKind.AdvanceOffset
                            && (p.WorkOrderId == null
                                || p.WorkOrder!.ContractId == contractId))
                .Select(p => new
                {
                    p.Date,
                    p.Kind,
                    p.Amount,
                    p.Comment,
                    p.CashAccountId
                })
                .ToListAsync())
            .GroupBy(p => (Day: p.Date.Date, What: p.Comment, From: p.CashAccountId))
            .Select(g =>
            {
                // Payments sharing a day, comment and cash account merge into one line. For
                // example, 5000 and -2000 under the same key become a credit of 3000. A negative
                // sum becomes a debit named Возврат, and a comment starting with Платёжное
                // поручение is shortened to its text before the first comma, with that phrase
                // replaced by п/п.
                long sum = g.Sum(p => p.Amount);
                string what;
                string note = g.Key.What;
                what = note is { } && note.StartsWith("Платёжное поручение", StringComparison.Ordinal)
                    ? "Оплата (" + note.Split(',')[0].Replace("Платёжное поручение", "п/п", StringComparison.Ordinal) + ")"
                    : sum < 0 ? "Возврат" : "Оплата";
                return sum >= 0
                    ? new ReconciliationLine(g.Key.Day, what, 0, sum)
                    : new ReconciliationLine(g.Key.Day, what, -sum, 0);
            });
        // Within a day, lines with a smaller credit come first, so sales (credit 0) precede
        // payments.
        List<ReconciliationLine> all = sides.Concat(pays).OrderBy(l => l.Date).ThenBy(l => l.Credit).ToList();
        // The opening balance is debit minus credit over all lines dated before the period.
        long opening = all.Where(l => l.Date < from).Sum(l => l.Debit - l.Credit);
        List<ReconciliationLine> inside = all.Where(l => l.Date >= from && l.Date <= to).ToList();
        // A stub order carrying only the client is passed with number 0, just to obtain the
        // seller, buyer and signer fields in the same form the closing documents use.
        ClosingDocument sign = ClosingDocumentBuilder.Build(
            new VelvoRix.Data.Entities.WorkOrder { Client = contract.Client }, seller, 0, to, null);
        return new Reconciliation(contract, sign.Seller, sign.Buyer, from, to, opening, inside)
        {
            SignerPosition = sign.SignerPosition,
            SignerName = sign.SignerName,
            ChiefAccountant = sign.ChiefAccountant
        };
    }

    /// <summary>
    /// Lists work names, then product names, each in SortOrder and with blank names dropped. For
    /// example, one work named Замена масла and no parts gives «Работы: Замена масла.». The result
    /// is null when both lists are empty.
    /// </summary>
    internal static string? SaleDetails(VelvoRix.Data.Entities.WorkOrder order)
    {
        List<string> works = order.Works.OrderBy(w => w.SortOrder).Select(w => w.Name.Trim())
            .Where(n => n.Length > 0).ToList();
        List<string> parts = order.Parts.OrderBy(p => p.SortOrder).Select(p => p.Product?.Name.Trim())
            .OfType<string>().Where(n => n.Length > 0).ToList();
        string details = (works.Count > 0 ? "Работы: " + string.Join("; ", works) + "." : "")
                         + (parts.Count > 0
                             ? (works.Count > 0 ? " " : "") + "Запчасти: " + string.Join("; ", parts) + "."
                             : "");
        return details.Length > 0 ? details : null;
    }

    /// <summary>
    /// Skips null or blank parts and trims the rest. For example, Lada, a null model and 2015 give
    /// Lada 2015, and null is returned when nothing is left.
    /// </summary>
    private static string? Join(string separator, params string?[] parts)
    {
        string text = string.Join(separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));
        return text.Length > 0 ? text : null;
    }

    public async Task<PrintedDocument> ReconciliationPrintAsync(int contractId, DateTime from, DateTime to)
    {
        Reconciliation page = await ReconciliationAsync(contractId, from, to);
        return new PrintedDocument(new ReconciliationForm(page),
            $"Акт сверки с {page.Buyer.Name} за {from:dd.MM.yyyy} — {to:dd.MM.yyyy}", 2, true);
    }

    /// <summary>
    /// Asks the license gate about the fleet feature each time the property is read.
    /// </summary>
    public bool Works
    {
        get
        {
            return eso.Works("fleet");
        }
    }
}
