using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Fleet;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Printing;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace VelvoRix.Services.Documents;

/// <summary>Закрывающие документы: готовит данные, печатает пакетом, собирает УПД в XML.</summary>
public sealed class ClosingDocumentService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly WorkOrderService _orders;
    private readonly PrintSettingsService _printSettings;
    private readonly FleetRules _fleet;
    private readonly FleetDocumentService _fleetDocs;
    private readonly IClock _clock;
    private static readonly JsonSerializerOptions SnapshotJson;

    public ClosingDocumentService(IDbContextFactory<AppDbContext> dbFactory, WorkOrderService orders, PrintSettingsService printSettings,
        FleetRules fleet, FleetDocumentService fleetDocs, IClock clock)
    {
        _dbFactory = dbFactory;
        _orders = orders;
        _printSettings = printSettings;
        _fleet = fleet;
        _fleetDocs = fleetDocs;
        _clock = clock;
    }

    /// <summary>
    /// Runs once, before the class is first used, so PDF setup is done before any form is built.
    /// </summary>
    static ClosingDocumentService()
    {
        // Properties without a setter are neither written nor read back. A snapshot, and the
        // string comparison in ChangedSinceIssuedAsync, therefore cover only settable values.
        SnapshotJson = new JsonSerializerOptions { IgnoreReadOnlyProperties = true };
        PdfSetup.Ensure();
    }

    /// <summary>Как юрлицо принимает этот набор документов.</summary>
    public static string SetCaption(ClosingDocs docs, VatMode vat)
    {
        // Arm order matters. The UPD arms come first, so the remaining arms cover only the
        // act-and-TORG-12 set.
        return (docs, vat) switch
        {
            (ClosingDocs.Upd, VatMode.None) => "УПД (статус 2 — передаточный документ)",
            (ClosingDocs.Upd, _) => "УПД (статус 1 — счёт-фактура и передаточный документ)",
            (_, VatMode.None) => "Акт и накладная ТОРГ-12",
            _ => "Акт, накладная ТОРГ-12 и счёт-фактура",
        };
    }

    /// <summary>Всё, что нужно знать перед формированием пакета: настройки клиента,
    /// проблемы и то, не изменились ли данные наряда с выдачи.</summary>
    public async Task<ClosingDocumentsInfo> InfoAsync(int orderId, ClosingDocs? docs = null)
    {
        var (order, organization, contract) = await LoadAsync(orderId);
        var client = order.Client;
        // An explicit choice overrides the client's default set.
        var used = docs ?? client.ClosingDocs;
        var problems = new List<string>();

        var note = await SummaryNoteAsync(order, contract);
        if (note != null)
        {
            problems.Add(note);
        }

        ClosingDocument? prepared = null;
        try
        {
            // Built only to surface builder errors. A missing number is passed as 0 and the date
            // as today, and the result is never kept.
            prepared = ClosingDocumentBuilder.Build(order, organization,
                order.DocNumber ?? 0, order.DocDate ?? _clock.Now.Date, contract);
        }
        catch (ServiceException e)
        {
            problems.Add(e.Message);
        }
        // Reported here rather than thrown as in CheckLines, so every problem is listed at once.
        if (order.Works.Count + order.Parts.Count == 0)
        {
            problems.Add("В наряде нет ни работ, ни запчастей.");
        }
        problems.AddRange(SellerWarnings(organization));
        if (client.Type == ClientType.Company)
        {
            problems.AddRange(BuyerWarnings(client));
        }

        // Электронный документ — для организаций и предпринимателей.
        var xmlFunction = client.Type == ClientType.Company ? UpdXml.FunctionFor(organization.VatMode, used) : null;
        var xml = new List<string>();
        if (client.Type != ClientType.Company)
        {
            xml.Add("Электронные документы — для организаций и предпринимателей.");
        }
        else if (xmlFunction == null)
        {
            xml.Add("Без НДС электронный документ — это УПД: выберите «УПД» для этого клиента.");
        }
        else if (prepared != null)
        {
            xml.AddRange(UpdXml.Problems(prepared));
        }

        var info = new ClosingDocumentsInfo(order.Id, client.Name, client.Type, used, organization.VatMode,
            order.DocNumber, order.DocDate, problems, xmlFunction, xml);

        // Номер выдавался, а состав с тех пор мог поменяться (вернули запчасть) —
        // чтобы не отдать бумагу с новыми суммами под старым номером.
        // Только до перевода наряда в сводный документ: отделить тогда не удастся,
        // а номер уже отдан сводному.
        if (order.FleetDocumentId == null)
        {
            info = info with { Changed = await ChangedSinceIssuedAsync(order, organization, contract) };
        }
        return info;
    }

    private static string Snapshot(ClosingDocument doc)
    {
        return JsonSerializer.Serialize(doc, SnapshotJson);
    }

    /// <summary>Документы, выданные по этому наряду раньше, — <c>null</c>, если не выдавались.</summary>
    internal async Task<ClosingDocument?> IssuedAsync(int orderId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var issued = await db.IssuedDocuments.AsNoTracking()
            .Where(d => d.WorkOrderId == orderId).OrderByDescending(d => d.Id).FirstOrDefaultAsync();
        // The newest record by Id wins.
        return issued == null ? null : JsonSerializer.Deserialize<ClosingDocument>(issued.Snapshot, SnapshotJson);
    }

    /// <summary>Запоминает документы: печать по тому же заказ-наряду покажет ровно их —
    /// с датой, которая там стояла. <paramref name="again"/> — дубликаты по требованию клиента.</summary>
    private async Task KeepAsync(int orderId, ClosingDocument doc, bool again)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        db.AllowedWhenReadOnly = true;
        // Updates the order's latest record and adds a row only when none exists, so repeated
        // keeps never create a second record.
        var issued = await db.IssuedDocuments.Where(d => d.WorkOrderId == orderId).OrderByDescending(d => d.Id).FirstOrDefaultAsync()
                     ?? db.IssuedDocuments.Add(new IssuedDocument { WorkOrderId = orderId }).Entity;
        issued.Number = doc.Number;
        issued.Date = doc.Date;
        issued.Total = doc.GrossTotal;
        issued.Snapshot = Snapshot(doc);
        if (again)
        {
            // Counts duplicates only. A first issue leaves the count as it was.
            issued.Reissued++;
        }
        await db.SaveChangesAsync();
    }

    /// <summary>Что поменялось в документах наряда с момента выдачи — <c>null</c>, если ничего.</summary>
    public async Task<IssuedChange?> ChangedSinceIssuedAsync(int orderId)
    {
        var (order, organization, contract) = await LoadAsync(orderId);
        // Orders in a summary document are never compared: their papers come from the summary.
        return order.FleetDocumentId == null ? await ChangedSinceIssuedAsync(order, organization, contract) : null;
    }

    /// <summary>Во вложенных вызовах (<see cref="InfoAsync"/>) заказ-наряд уже загружен —
    /// повторно его не загружаем.</summary>
    private async Task<IssuedChange?> ChangedSinceIssuedAsync(WorkOrder order, Organization organization, FleetContract? contract)
    {
        var issued = await IssuedAsync(order.Id);
        if (issued == null)
        {
            return null;
        }
        ClosingDocument now;
        try
        {
            // Rebuilt under the issued number and date, so only the content can differ from the
            // snapshot, not the numbering.
            now = ClosingDocumentBuilder.Build(order, organization, issued.Number, issued.Date, contract);
        }
        catch (ServiceException)
        {
            // Запомненное стало невыпускаемым (например, клиент стал без НДС) —
            // дубликат из старых снимков всё равно соберётся.
            return new IssuedChange(issued.Number, issued.Date, issued.GrossTotal, 0, false);
        }
        // Compares serialized snapshots, so any difference in a stored value counts as a change,
        // even one that leaves the total unchanged.
        if (Snapshot(now) == Snapshot(issued))
        {
            return null;
        }
        return new IssuedChange(issued.Number, issued.Date, issued.GrossTotal, now.GrossTotal, now.Vat != issued.Vat);
    }

    /// <summary>Заново собирает выданное — под тем же номером. Деньги в наряде могут поменяться
    /// уже после выдачи (запчасть вернули по ошибке): дубликат для клиента должен отражать это,
    /// но номер и дату документа не трогаем.</summary>
    public async Task ReissueAsync(int orderId)
    {
        var (order, organization, contract) = await LoadAsync(orderId);
        CheckLines(order);
        var issued = await IssuedAsync(orderId);
        if (issued == null)
        {
            throw new ServiceException("Документы этого наряда ещё не выдавались — их просто печатают.");
        }
        // Keeps the issued number and date, but replaces the snapshot with the current content and
        // counts a reissue.
        await KeepAsync(orderId, ClosingDocumentBuilder.Build(order, organization, issued.Number, issued.Date, contract), again: true);
    }

    /// <summary>Какие документы по умолчанию собирать этому клиенту.</summary>
    public async Task SetClientDocsAsync(int orderId, ClosingDocs docs)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var clientId = await db.WorkOrders.Where(o => o.Id == orderId).Select(o => o.ClientId).FirstOrDefaultAsync();
        // Query filters are bypassed so the client is found even if they hide it. For a missing
        // order clientId falls back to 0.
        var client = await db.Clients.IgnoreQueryFilters().FirstOrDefaultAsync(c => c.Id == clientId)
                     ?? throw new ServiceException("Клиент не найден.");
        // Saved only when the choice actually differs.
        if (client.ClosingDocs != docs)
        {
            client.ClosingDocs = docs;
            await db.SaveChangesAsync();
        }
    }

    /// <summary>Счёт на оплату наряда.</summary>
    public async Task<PrintedDocument> PaymentInvoiceAsync(int orderId)
    {
        var (order, organization, contract) = await LoadAsync(orderId);
        CheckLines(order);
        // The invoice takes the order id as its number and today's date. It uses neither the
        // shared counter nor the issued record.
        var doc = ClosingDocumentBuilder.Build(order, organization, order.Id, _clock.Now.Date, contract) with
        {
            PaidBefore = Math.Max(0, order.PaidTotal),
        };
        var settings = await _printSettings.GetAsync();
        return new PrintedDocument(new PaymentInvoiceForm(doc, settings.Logo),
            $"Счёт на оплату № {order.Id} от {doc.Date:dd.MM.yyyy}");
    }

    /// <summary>Пакет документов по заказ-наряду: один PDF, страницы подряд.</summary>
    public async Task<PrintedDocument> ClosingAsync(int orderId, ClosingDocs docs)
    {
        return Paper(await NumberedAsync(orderId), docs);
    }

    /// <summary>Бумажный пакет по собранному документу, с уже назначенным номером —
    /// чтобы напечатанное и файл для ЭДО сходились байт в байт.</summary>
    internal static PrintedDocument Paper(ClosingDocument doc, ClosingDocs docs)
    {
        var forms = new List<IDocument>();
        string caption;
        if (docs == ClosingDocs.Upd)
        {
            forms.Add(new UpdForm(doc, UpdForm.Kind.Upd));
            caption = $"УПД № {doc.Number} от {doc.Date:dd.MM.yyyy}";
        }
        else
        {
            if (doc.HasWorks)
            {
                forms.Add(new ActForm(doc));
            }
            if (doc.HasParts)
            {
                forms.Add(new Torg12Form(doc));
            }
            if (doc.WithVat)
            {
                forms.Add(new UpdForm(doc, UpdForm.Kind.Invoice));
            }
            caption = $"{SetCaption(docs, doc.Vat)} № {doc.Number} от {doc.Date:dd.MM.yyyy}";
        }

        // A single form is returned as it is. In a merged pack each form keeps its own page
        // numbering.
        IDocument pdf = forms.Count == 1 ? forms[0] : Document.Merge(forms).UseOriginalPageNumbers();
        return new PrintedDocument(pdf, caption, 2, forms.All(f => f is not ActForm));
    }

    /// <summary>Пакет в XML для ЭДО.</summary>
    public async Task<UpdXmlFile> XmlAsync(int orderId, ClosingDocs docs, string program)
    {
        var info = await InfoAsync(orderId, docs);
        if (info.ElectronicProblems.Count > 0)
        {
            // Сначала — что не так; часть бумажного пакета при этом всё равно можно напечатать.
            throw new ServiceException(string.Join(Environment.NewLine, info.ElectronicProblems));
        }
        // Non-null here. InfoAsync adds an electronic problem when the client is not a company and
        // when no function fits, so an empty problem list means a function was found.
        var function = info.Electronic!.Value;
        return UpdXml.Create(await NumberedAsync(orderId), function, program, _clock.Now, Guid.NewGuid());
    }

    private async Task<ClosingDocument> NumberedAsync(int orderId)
    {
        var (order, organization, contract) = await LoadAsync(orderId);
        CheckLines(order);

        // В сводный документ собирают несколько нарядов: один бумажный и один электронный набор
        // на всю партию — формируются из сводного документа, при любом режиме договора.
        if (order.FleetDocumentId is { } fleetId)
        {
            // Checked before the monthly rule. A summarized order always prints through its
            // summary document, whatever the contract mode.
            return await _fleetDocs.SummaryDocumentAsync(fleetId);
        }
        // Only unnumbered orders are refused, so an order that already has a number still prints
        // on its own in monthly mode.
        if (contract != null && order.DocNumber == null &&
            (await _fleet.SettingsAsync()).Docs == FleetDocsMode.Monthly)
        {
            // Наряд по договору со сводными документами за месяц —
            // общая нумерация в этом режиме не используется.
            throw new ServiceException(MonthlyRefusal(contract));
        }

        // Номер выдаётся один раз: повторная печать — тем же номером.
        var issued = await IssuedAsync(orderId);
        if (issued != null)
        {
            return issued;
        }
        // An order numbered earlier keeps that number and date. Only an unnumbered order takes a
        // value from the counter.
        var (number, date) = order.DocNumber != null && order.DocDate != null
            ? (order.DocNumber.Value, order.DocDate.Value)
            : await AssignNumberAsync(orderId);
        var doc = ClosingDocumentBuilder.Build(order, organization, number, date, contract);
        await KeepAsync(orderId, doc, again: false);
        return doc;
    }

    /// <summary>Пакет для ЭДО: уже выданные документы отдают как есть, с датами печати.</summary>
    internal async Task<ClosingDocument> ForExportAsync(WorkOrder order, Organization organization, FleetContract? contract,
        int number, DateTime date, bool preview)
    {
        var issued = await IssuedAsync(order.Id);
        if (issued != null)
        {
            return issued;
        }
        var doc = ClosingDocumentBuilder.Build(order, organization, number, date, contract);
        // Previews and builds without a real number (0 or less) are returned but not recorded, so
        // they never become the issued version.
        if (!preview && number > 0)
        {
            await KeepAsync(order.Id, doc, again: false);
        }
        return doc;
    }

    private static string MonthlyRefusal(FleetContract contract)
    {
        return "По договору № " + contract.Number +
            " закрывающие документы — сводные за месяц: их делают в разделе «Автопарки» " +
            "(Главная → плитка «Автопарки»), а не по каждому наряду.";
    }

    /// <summary>Почему закрывающие документы этого наряда не печатаются отдельно.</summary>
    private async Task<string?> SummaryNoteAsync(WorkOrder order, FleetContract? contract)
    {
        if (order.FleetDocumentId is { } fleetId)
        {
            return $"Наряд — в сводном документе № {order.DocNumber} от {order.DocDate:dd.MM.yyyy}"
                + " по договору: печатается весь документ, со всеми его нарядами.";
        }
        if (contract != null && order.DocNumber == null &&
            (await _fleet.SettingsAsync()).Docs == FleetDocsMode.Monthly)
        {
            return MonthlyRefusal(contract);
        }
        return null;
    }

    /// <summary>Называет документ номером и датой, взятыми из общего счётчика.
    /// <paramref name="day"/> — дата документа; без неё — дата закрытия наряда или текущая.</summary>
    internal async Task<(int Number, DateTime Date)> AssignNumberAsync(int orderId, DateTime? day = null)
    {
        // Ensured on its own context before this transaction opens.
        await DocumentNumbers.EnsureCounterAsync(_dbFactory);
        await using var db = await _dbFactory.CreateDbContextAsync();
        db.AllowedWhenReadOnly = true;
        await using var transaction = await db.BeginWorkAsync();
        var order = await db.WorkOrders.FirstOrDefaultAsync(o => o.Id == orderId) ?? throw new ServiceException("Заказ-наряд не найден.");
        // Checked again inside the transaction. Another call may have numbered the order after the
        // caller read it, and a second counter value must not be taken.
        if (order.DocNumber is { } number && order.DocDate is { } date)
        {
            // Номер уже назначен.
            return (number, date);
        }
        // Precedence is the explicit day, then the closing time, then now. Only the calendar date
        // is kept, so a number taken at 23:50 carries that day.
        var at = day ?? order.ClosedAt ?? _clock.Now;
        var issueDate = at.Date;
        // Номер — из общего счётчика; транзакция держит карточку, пока он назначается.
        order.DocNumber = await DocumentNumbers.NextAsync(db, issueDate);
        order.DocDate = issueDate;
        await db.SaveChangesAsync();
        await transaction.CommitAsync();
        return (order.DocNumber.Value, issueDate);
    }

    private async Task<(WorkOrder Order, Organization Organization, FleetContract? Contract)> LoadAsync(int orderId)
    {
        var order = await _orders.GetAsync(orderId);
        await using var db = await _dbFactory.CreateDbContextAsync();
        var organization = await SellerAsync(db);
        FleetContract? contract = order.ContractId is { } contractId
            ? await db.FleetContracts.AsNoTracking().FirstOrDefaultAsync(c => c.Id == contractId)
            : null;
        return (order, organization, contract);
    }

    /// <summary>Продавец на документах — лицо, от которого выписываются документы.
    /// Задаётся в «Настройках → Реквизиты».</summary>
    internal static async Task<Organization> SellerAsync(AppDbContext db)
    {
        // Реквизиты одни — берётся первая организация.
        var org = await db.Organizations.AsNoTracking().OrderBy(o => o.Id).FirstOrDefaultAsync();
        if (org == null)
        {
            throw new ServiceException("Заполните реквизиты организации: Настройки → Реквизиты.");
        }
        if (org.IsPrivate)
        {
            throw new ServiceException("У частного мастера нет ИНН — счёт, УПД и акт не выписываются. " +
                                       "Стали ИП — Настройки → Реквизиты → «Организация или ИП».");
        }
        return org;
    }

    private static void CheckLines(WorkOrder order)
    {
        if (order.Works.Count + order.Parts.Count == 0)
        {
            throw new ServiceException("В наряде нет ни работ, ни запчастей.");
        }
    }

    /// <summary>Что в реквизитах нашего лица может испортить документ.</summary>
    private static IEnumerable<string> SellerWarnings(Organization org)
    {
        // A 12-digit INN marks an entrepreneur. KPP and chief accountant are required only
        // otherwise, and OGRNIP only for an entrepreneur.
        var entrepreneur = org.Inn.Length == 12;
        if (!entrepreneur && string.IsNullOrWhiteSpace(org.Kpp))
        {
            yield return "Реквизиты: не указан КПП организации.";
        }
        if (string.IsNullOrWhiteSpace(org.DirectorName))
        {
            // У ИП нет такого понятия, но на формах свободной строкой можно поставить ФИО.
            yield return entrepreneur
                ? "Реквизиты: впишите в «Руководитель» ФИО предпринимателя — для подписей."
                : "Реквизиты: не указан руководитель — подписи останутся без расшифровки.";
        }
        if (!entrepreneur && org.VatMode != VatMode.None && string.IsNullOrWhiteSpace(org.ChiefAccountantName))
        {
            yield return "Реквизиты: не указан главный бухгалтер — его строку в счёте-фактуре заполните от руки.";
        }
        if (entrepreneur && string.IsNullOrWhiteSpace(org.Ogrn))
        {
            yield return "Реквизиты: не указан ОГРНИП — он нужен в счёте-фактуре предпринимателя.";
        }
        if (string.IsNullOrWhiteSpace(org.SettlementAccount))
        {
            yield return "Реквизиты: нет расчётного счёта — счёт на оплату выйдет без банковских реквизитов.";
        }
    }

    /// <summary>Полные реквизиты покупателя — без них документ не примут.</summary>
    private static IEnumerable<string> BuyerWarnings(Client client)
    {
        // КПП нужен организации (ИНН из 10 цифр); ИП без КПП возможен.
        var inn = client.Inn?.Trim();
        if (!RequisitesValidator.IsValidInn(inn))
        {
            yield return $"Клиент: у «{client.Name}» нет верного ИНН.";
        }
        else if (inn!.Length == 10 && string.IsNullOrWhiteSpace(client.Kpp))
        {
            yield return $"Клиент: у «{client.Name}» не указан КПП.";
        }
        if (string.IsNullOrWhiteSpace(client.Address))
        {
            yield return $"Клиент: у «{client.Name}» не указан адрес.";
        }
    }
}
