/*
 * Gathers one period's closed work orders, fleet summary documents, cash-register payments and, if
 * enabled, supplier receipts into an AccountingExport, and turns it into an enterprise-data
 * exchange file. BuildAsync drives everything and shares one database context with PaymentsAsync
 * and ReceiptsAsync. The small builders at the end give every buyer, item and document an id from
 * StableId.Of, keyed by the seller's INN and a prefixed text key. Export settings are stored as
 * JSON under the "Accounting.Export" key.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Documents;
using VelvoRix.Services.Fleet;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Stock;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace VelvoRix.Services.Accounting;

/// <summary>
/// Выгрузка для учётной программы предприятия в обмене 1С.
/// </summary>
public sealed partial class AccountingExportService(
    IDbContextFactory<AppDbContext> dbFactory,
    WorkOrderService orders,
    ClosingDocumentService closing,
    FleetDocumentService fleetDocs,
    FleetRules fleet,
    SettingsService settings,
    IClock clock)
{
    /// <summary>«Розничный покупатель» — сводит всех граждан в одну строку реализации.</summary>
    public const string RetailBuyerName = "Розничный покупатель";

    /// <summary>
    /// Reads the stored export settings. A missing or blank value, or JSON that deserializes to
    /// null, falls back to AccountingExportSettings.Default.
    /// </summary>
    public async Task<AccountingExportSettings> SettingsAsync()
    {
        var raw = await settings.GetAsync("Accounting.Export");
        if (string.IsNullOrWhiteSpace(raw)) return AccountingExportSettings.Default;
        // JSON that fails to parse is kept through KeepBrokenAsync and replaced by the defaults,
        // so a damaged setting does not block the export.
        try { return JsonSerializer.Deserialize<AccountingExportSettings>(raw) ?? AccountingExportSettings.Default; }
        catch (JsonException) { await settings.KeepBrokenAsync("Accounting.Export", raw); return AccountingExportSettings.Default; }
    }

    public async Task SaveSettingsAsync(AccountingExportSettings value)
    {
        // The date order is checked only for an arbitrary period with both ends set, and only by
        // calendar date, so times within the same day never fail.
        if (value.Period == ExportPeriodKind.Arbitrary && value is { From: { } from, To: { } to } && to.Date < from.Date)
            throw new ServiceException("Конец срока раньше начала.");
        // Only format versions listed in EnterpriseData.Versions can be saved, which keeps
        // FileAsync from writing a version Write does not list.
        if (!EnterpriseData.Versions.Contains(value.FormatVersion))
            throw new ServiceException($"Версии формата {value.FormatVersion} нет среди проверенных: {string.Join(", ", EnterpriseData.Versions)}.");
        await settings.SetAsync("Accounting.Export", JsonSerializer.Serialize(value));
    }

    /// <summary>Файл для выгрузки: один разбор у <see cref="EnterpriseData.Write"/>.</summary>
    public async Task<(AccountingExport Export, EnterpriseDataFile File)> FileAsync(DateTime from, DateTime to, AccountingExportSettings options)
    {
        // Numbers are assigned here, because FileAsync calls BuildAsync without the preview flag.
        var export = await BuildAsync(from, to, options);
        // A period with no sales and no payments is rejected instead of producing an empty file.
        if (export.IsEmpty)
            throw new ServiceException($"С {export.From:dd.MM.yyyy} по {export.To:dd.MM.yyyy} нет ни реализаций, ни оплат — выгружать нечего.");
        return (export, EnterpriseData.Write(export, clock.Now, options.FormatVersion));
    }

    /// <summary>Всё для выгрузки за период: проведённые наряды (и сводные документы автопарков) —
    /// реализациями, оплаты по выбранным кассам, по желанию — приходы от поставщиков.
    /// <paramref name="preview"/> — только посмотреть: номера документам не назначаются и не запоминаются.</summary>
    public async Task<AccountingExport> BuildAsync(DateTime from, DateTime to, AccountingExportSettings options, bool preview = false)
    {
        if (to.Date < from.Date)
            throw new ServiceException("Конец срока раньше начала.");
        // The window is half-open on whole days: from 03.05 10:00 and to 05.05 give start 03.05
        // 00:00 and end 06.05 00:00, so all of the last day is included.
        var (start, end) = (from.Date, to.Date.AddDays(1));

        await using var db = await dbFactory.CreateDbContextAsync();
        var organization = await ClosingDocumentService.SellerAsync(db);
        var inn = organization.Inn.Trim();
        var warnings = new List<string>();
        // Monthly mode decides whether contract orders are exported on their own or only through a
        // summary document.
        var monthlyParks = (await fleet.SettingsAsync()).Docs == FleetDocsMode.Monthly;

        // Граждане — одной строкой «Розничный покупатель» или каждый своим контрагентом.
        var retail = new ExportParty(StableId.Of(inn, "retail"), PartyKind.Person, RetailBuyerName, null, null, null) { IsRetail = true };
        // Under the NotIndividuals option every person client becomes the shared retail party.
        // Everyone else, companies included, gets a party keyed by client id.
        ExportParty Buyer(Client client) =>
            options.Persons == PersonBuyers.NotIndividuals && client.Type == ClientType.Person ? retail : ClientParty(inn, client);

        // Only the id, summary link and contract are loaded here. Full orders are read later
        // through WorkOrderService, one at a time.
        var posted = await db.WorkOrders.AsNoTracking()
            .Where(o => !o.IsDeleted && o.Status == WorkOrderStatus.Closed && o.ClosedAt >= start && o.ClosedAt < end)
            .OrderBy(o => o.ClosedAt).ThenBy(o => o.Id)
            .Select(o => new { o.Id, o.FleetDocumentId, o.ContractId }).ToListAsync();

        var sales = new List<ExportSale>();
        // Distinct makes each summary document one sale, however many of its orders closed in the
        // period.
        foreach (var fleetId in posted.Where(o => o.FleetDocumentId != null).Select(o => o.FleetDocumentId!.Value).Distinct())
        {
            var doc = await fleetDocs.SummaryDocumentAsync(fleetId);
            // The buyer comes from the summary document's contract client. FirstAsync throws if
            // the summary row is missing.
            var parked = await db.FleetDocuments.AsNoTracking().Include(d => d.Contract).ThenInclude(c => c!.Client).FirstAsync(d => d.Id == fleetId);
            sales.Add(Sale(inn, $"summary|{fleetId}", doc.Number.ToString(), doc.Date, Buyer(parked.Contract!.Client!), doc, doc.SummaryOrders));
        }
        foreach (var o in posted.Where(o => o.FleetDocumentId == null))
        {
            // In monthly mode a contract order not yet in a summary is skipped with a warning
            // rather than exported twice later.
            if (o.ContractId != null && monthlyParks)
            {
                warnings.Add($"Наряд № {o.Id} — по договору со сводными документами за месяц: выгрузится со сводным документом.");
                continue;
            }
            var order = await orders.GetAsync(o.Id);
            var contract = o.ContractId is { } contractId ? await db.FleetContracts.AsNoTracking().FirstOrDefaultAsync(c => c.Id == contractId) : null;
            // A stored number and date are reused. A preview uses number 0 and the closing date
            // without saving anything. Otherwise AssignNumberAsync issues a new number.
            var (number, date) = order.DocNumber is { } n && order.DocDate is { } d ? (n, d)
                : preview ? (0, order.ClosedAt!.Value.Date) : await closing.AssignNumberAsync(o.Id);
            var doc = await closing.ForExportAsync(order, organization, contract, number, date, preview);
            // Number 0 from a preview gives a sale numbered as in "ЗН-42" for order 42.
            sales.Add(Sale(inn, $"order|{o.Id}", doc.Number > 0 ? doc.Number.ToString() : $"ЗН-{o.Id}", doc.Date, Buyer(order.Client), doc, [o.Id]));
        }

        // Payments receive the same Buyer function, so payers collapse into the retail party by
        // the same rule as buyers.
        var payments = await PaymentsAsync(db, inn, start, end, options, Buyer, monthlyParks);
        var receipts = options.Receipts ? await ReceiptsAsync(db, inn, start, end, warnings) : [];
        // The export carries the requested last date, not the exclusive end. A bank account is
        // attached only when the organization has a settlement account.
        return new AccountingExport(start, to.Date, OrganizationParty(inn, organization), organization.VatMode, sales, payments, receipts, warnings)
        {
            BankAccount = organization.SettlementAccount is null ? null
                : new ExportBankAccount(organization.SettlementAccount, organization.Bik, organization.BankName, organization.CorrespondentAccount),
        };
    }

    private static async Task<List<ExportPayment>> PaymentsAsync(AppDbContext db, string inn, DateTime start, DateTime end, AccountingExportSettings options, Func<Client, ExportParty> buyer, bool monthlyParks)
    {
        // Global query filters are off for this query, so only the conditions below choose the
        // payments. Advance offsets and payments without a cash account are left out.
        var payments = await db.Payments.AsNoTracking()
            .IgnoreQueryFilters()
            .Include(p => p.CashAccount).Include(p => p.Client).Include(p => p.WorkOrder)
            .Where(p => !p.IsCanceled && p.Kind != PaymentKind.AdvanceOffset && p.CashAccountId != null
                && p.Date >= start && p.Date < end)
            .OrderBy(p => p.Date).ThenBy(p => p.Id)
            .ToListAsync();

        var result = new List<ExportPayment>();
        foreach (var p in payments)
        {
            var account = p.CashAccount;
            // Payments from cash account types that the options do not include are dropped.
            if (account is null || !options.Includes(account.Type)) continue;

            // A payment on a closed order links to its sale through the same key text used in
            // BuildAsync: "summary|id" for summary orders and "order|id" for single orders.
            // Contract orders held back in monthly mode, and open orders, get no link.
            var summaryId = p.WorkOrder is { Status: WorkOrderStatus.Closed } order
                ? order.FleetDocumentId is { } docId ? (Guid?)StableId.Of(inn, $"summary|{docId}")
                    : order.ContractId is not null && monthlyParks ? null
                    : StableId.Of(inn, $"order|{order.Id}")
                : null;

            // A Refund without an order falls through to the last arm and is labeled like a plain
            // payment. An advance uses its trimmed comment when there is one.
            var what = p.Kind switch
            {
                PaymentKind.AdvanceRefund => "Возврат аванса",
                PaymentKind.Refund when p.WorkOrderId is { } id => $"Возврат оплаты по заказ-наряду № {id}",
                PaymentKind.Advance => string.IsNullOrWhiteSpace(p.Comment) ? "Аванс" : p.Comment.Trim(),
                _ => p.WorkOrderId is { } id2 ? $"Оплата по заказ-наряду № {id2}" : "Оплата",
            };
            // Payment documents are numbered from the payment id, as in "АП-7".
            result.Add(new ExportPayment(StableId.Of(inn, $"payment|{p.Id}"), $"АП-{p.Id}", p.Date, account.Type, account.Name,
                buyer(p.Client), p.Amount, summaryId, what));
        }
        return result;
    }

    /// <summary>Приходные документы от поставщиков, с ценами закупки.</summary>
    private static async Task<List<ExportReceipt>> ReceiptsAsync(AppDbContext db, string inn, DateTime start, DateTime end, List<string> warnings)
    {
        // Only posted receipts dated in the window are read, with supplier, lines, products and
        // units loaded in one query.
        var receipts = await db.Receipts.AsNoTracking()
            .IgnoreQueryFilters()
            .Include(r => r.Supplier)
            .Include(r => r.Lines).ThenInclude(l => l.Product).ThenInclude(p => p.Unit)
            .Where(r => r.IsPosted && r.Date >= start && r.Date < end)
            .OrderBy(r => r.Date).ThenBy(r => r.Id)
            .ToListAsync();

        var result = new List<ExportReceipt>();
        foreach (var r in receipts)
        {
            var supplier = r.Supplier;
            // The cleaned supplier INN is held in kpp. A missing or invalid value only adds a
            // warning and the receipt is still exported.
            var kpp = Clean(supplier.Inn);
            if (!RequisitesValidator.IsValidInn(kpp))
                warnings.Add($"У поставщика «{supplier.Name}» нет верного ИНН — 1С заведёт его новым контрагентом.");

            // A 12-character value marks the supplier as a person. Any other value, or none, marks
            // it as a company.
            var party = new ExportParty(StableId.Of(inn, $"supplier|{supplier.Id}"),
                kpp?.Length == 12 ? PartyKind.Person : PartyKind.Company,
                supplier.Name.Trim(), kpp, null, null);

            var lines = r.Lines.Select(l =>
            {
                var p = l.Product;
                // Receipt items use the same PartItem key as sale part lines, and the unit name is
                // mapped through OkeiUnit.For.
                return new ExportReceiptLine(PartItem(inn, p.Name, Clean(p.Article), Clean(p.Brand), OkeiUnit.For(p.Unit?.Name)),
                    l.Quantity, l.Price, Qty.Sum(l.Quantity, l.Price));
            }).ToList();

            // The supplier's own document number is used when it is present, otherwise one like
            // "П-15". The last argument is true only for cash payment.
            result.Add(new ExportReceipt(StableId.Of(inn, $"receipt|{r.Id}"),
                Clean(r.SupplierDocNumber) ?? $"П-{r.Id}",
                r.Date.Date,
                party,
                lines,
                r.PaymentMethod == SupplierPaymentMethod.Cash));
        }
        return result;
    }

    // ------------------------------------------------------------------ сборка

    private static ExportSale Sale(string inn, string key, string number, DateTime date, ExportParty buyer, ClosingDocument doc, IReadOnlyList<int> orderIds)
        => new(StableId.Of(inn, key), number, date, buyer, doc.Vat,
            doc.Lines.Select(l => new ExportSaleLine(
                l.Kind == LineKind.Work ? new ExportItem(StableId.Of(inn, "work|" + Key(l.Name)), LineKind.Work, l.Name, null, null, l.Unit) : PartItem(inn, l.Name, l.Article, l.Brand, l.Unit),
                l.FullName, l.Quantity, l.Net, l.Vat, l.Gross)).ToList(),
            doc.Basis, orderIds);

    /// <summary>
    /// Part ids are keyed by normalized article, brand and name, so " ABC " and "abc" with equal
    /// brand and name give the same key text.
    /// </summary>
    private static ExportItem PartItem(string inn, string name, string? article, string? brand, OkeiUnit unit)
        => new(StableId.Of(inn, $"part|{Key(article)}|{Key(brand)}|{Key(name)}"), LineKind.Part, name.Trim(), article, brand, unit);

    /// <summary>
    /// Party details come from DocumentParty.From, and only the name is trimmed again here.
    /// </summary>
    private static ExportParty ClientParty(string inn, Client client)
    {
        var p = DocumentParty.From(client);
        return new ExportParty(StableId.Of(inn, $"client|{client.Id}"), p.Kind, p.Name.Trim(), p.Inn, p.Kpp, p.Address);
    }

    private static ExportParty OrganizationParty(string inn, Organization o)
    {
        var p = DocumentParty.From(o);
        // The seller's party is keyed by INN and "organization" alone.
        return new ExportParty(StableId.Of(inn, "organization"), p.Kind, p.Name.Trim(), p.Inn, p.Kpp, p.Address);
    }

    /// <summary>
    /// Null becomes an empty string, then the text is trimmed and lowercased with invariant rules,
    /// so " Oil Filter " becomes "oil filter".
    /// </summary>
    private static string Key(string? text) => (text ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Blank or whitespace text becomes null, and anything else is trimmed.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
