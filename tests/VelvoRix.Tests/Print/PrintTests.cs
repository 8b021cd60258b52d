/*
 * Runs the print and electronic-document services against a fresh SQLite database in a temp folder
 * for each test. InitializeAsync builds the core services, initializes the database and adds one
 * organization with bank details and a VAT mode. DisposeAsync clears the SQLite pools before
 * deleting the folder. OrderAsync seeds a closed work order with a chosen number of works, one
 * part line, and a client and car that can be left out. The tests read PDFs back through PdfText,
 * compare text with no-break spaces turned into plain ones, and check refusals by their
 * ServiceException messages.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Documents;
using VelvoRix.Services.Printing;

namespace VelvoRix.Tests.Print;

/// <summary>Печатные формы и УПД для ЭДО — через службы, как их собирает программа, на своей базе SQLite.</summary>
public sealed class PrintTests : IAsyncLifetime
{
    /// <summary>
    /// A unique folder per instance; xUnit creates a new instance of the class for each test.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"velvorix-print-{Guid.NewGuid():N}");
    private ServiceProvider _sp = null!;

    public async Task InitializeAsync()
    {
        var paths = new AppPaths(_dir);
        paths.EnsureCreated();
        _sp = new ServiceCollection().AddLogging().AddVelvoRixCore(paths).BuildServiceProvider();
        // Must run before Db() is used, so the schema exists when the organization is added.
        await _sp.GetRequiredService<DatabaseInitializer>().InitializeAsync();
        await using var db = Db();
        db.Organizations.Add(new Organization
        {
            Name = "ООО «АвтоПост»", Inn = "7707083893", Kpp = "773601001", Address = "г. Москва, ул. Ленина, 1", Phone = "+7 495 000-00-00",
            DirectorName = "Петров Пётр Петрович", ChiefAccountantName = "Сидорова Анна Ивановна", VatMode = VatMode.Rate22,
            BankName = "ПАО Сбербанк", Bik = "044525225", SettlementAccount = "40702810900000000001", CorrespondentAccount = "30101810400000000225",
        });
        await db.SaveChangesAsync();
    }

    public async Task DisposeAsync()
    {
        await _sp.DisposeAsync();
        // Pooled connections keep the database file open; clearing them lets Directory.Delete
        // remove it.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Each call makes a new context from the factory, and the caller disposes it.
    /// </summary>
    private AppDbContext Db() => _sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();

    /// <summary>Проведённый наряд организации: <paramref name="works"/> работ по 3 000 ₽ и две канистры масла по 1 220 ₽.</summary>
    private async Task<WorkOrder> OrderAsync(int works = 1, bool requisites = true, bool car = true)
    {
        await using var db = Db();
        var order = new WorkOrder
        {
            Date = new DateTime(2026, 11, 5), Status = WorkOrderStatus.Closed, ClosedAt = new DateTime(2026, 11, 6),
            Client = requisites
                ? new Client { Name = "ООО «Ромашка»", Type = ClientType.Company, Inn = "7736207543", Kpp = "770401001", Address = "г. Москва, ул. Льва Толстого, 16" }
                : new Client { Name = "ООО «Без реквизитов»", Type = ClientType.Company },
            Car = car ? new Car { Make = "Лада", Model = "Веста", PlateNumber = "А123ВС77" } : null,
            Works = Enumerable.Range(1, works).Select(i => new WorkOrderWork { Name = $"Работа {i}", Price = 300000, SortOrder = i }).ToList(),
            Parts = [new WorkOrderPart { Product = new Product { Name = "Масло 5W-30", Article = "MO-1", Unit = new Unit { Name = "шт" } }, Quantity = 2000, Price = 122000 }],
        };
        // The totals are stored directly on the entity: with works = 1 they are 300000 + 244000 =
        // 544000.
        order.WorksTotal = works * 300000;
        order.PartsTotal = 244000;
        order.Total = order.WorksTotal + order.PartsTotal;
        db.WorkOrders.Add(order);
        await db.SaveChangesAsync();
        return order;
    }

    /// <summary>
    /// Joins all pages and replaces U+00A0 and U+202F with spaces, so amounts from Sum compare
    /// equal to the printed ones.
    /// </summary>
    private static string Text(PrintedDocument document) =>
        string.Join("\n", PdfText.Pages(document.ToPdf())).Replace('\u00A0', ' ').Replace('\u202F', ' ');

    /// <summary>
    /// Applies the same replacement to Money.Format, so the expected amount matches the cleaned PDF
    /// text.
    /// </summary>
    private static string Sum(long kopecks) => VelvoRix.Services.Money.Format(kopecks).Replace('\u00A0', ' ').Replace('\u202F', ' ');

    [Fact]
    public async Task WorkOrderAndIntakeActPrintWithPreview()
    {
        var order = await OrderAsync();
        var print = _sp.GetRequiredService<WorkOrderPrintService>();

        var document = await print.CreateAsync(order.Id);
        var text = Text(document);
        Assert.Contains($"Заказ-наряд № {order.Id}", text);
        Assert.Contains("ООО «Ромашка»", text);
        Assert.Contains(Sum(order.Total), text);
        // Renders every page to an image with the argument 40; the image count must equal the PDF
        // page count, and each image's first four bytes are checked.
        var pages = document.ToImages(40);
        Assert.Equal(PdfText.Pages(document.ToPdf()).Count, pages.Count);
        Assert.All(pages, png => Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png[..4]));

        var act = Text(await print.IntakeActAsync(order.Id));
        Assert.Contains($"к заказ-наряду № {order.Id}", act);
        Assert.Contains("А123ВС77", act);
    }

    [Fact]
    public async Task LongOrderFlowsOverPagesWithHeaderAndPageNumbers()
    {
        // Seventy works are enough to run past one page; page 2 must repeat the table header and
        // carry "page 2 of N".
        var order = await OrderAsync(works: 70);

        var pages = PdfText.Pages((await _sp.GetRequiredService<WorkOrderPrintService>().CreateAsync(order.Id)).ToPdf());

        Assert.True(pages.Count >= 2);
        Assert.Contains("Наименование работы", pages[1]);
        Assert.Contains("Работа 70", string.Join("\n", pages));
        Assert.Contains($"Страница 2 из {pages.Count}", pages[1]);
    }

    [Theory]
    [InlineData(ClosingDocs.Upd, "Товар (груз) передал")]
    [InlineData(ClosingDocs.ActAndWaybill, "ТОВАРНАЯ НАКЛАДНАЯ")]
    [InlineData(null, "Счёт на оплату №")]
    public async Task ClosingDocumentsPrint(ClosingDocs? docs, string title)
    {
        var order = await OrderAsync();
        var service = _sp.GetRequiredService<ClosingDocumentService>();

        // A null set selects the payment invoice instead of the closing documents.
        var document = docs is { } set ? await service.ClosingAsync(order.Id, set) : await service.PaymentInvoiceAsync(order.Id);

        var text = Text(document);
        Assert.Contains(title, text);
        Assert.Contains("ООО «Ромашка»", text);
        Assert.Contains(Sum(order.Total), text);
        // The act-and-waybill set also carries the invoice's title.
        if (docs == ClosingDocs.ActAndWaybill)
            Assert.Contains("СЧЕТ-ФАКТУРА", text);
        Assert.Equal(docs == ClosingDocs.Upd, document.Landscape); // УПД — альбомом; в наборе с актом — книжный
    }

    [Fact]
    public async Task DocumentNumberIsKeptOnReprintAndSharedBetweenOrders()
    {
        var first = await OrderAsync();
        var second = await OrderAsync();
        var service = _sp.GetRequiredService<ClosingDocumentService>();

        // Printing the same order twice keeps its number, and a second order takes the next one;
        // both titles carry the same date.
        var a = (await service.ClosingAsync(first.Id, ClosingDocs.Upd)).Title;
        var again = (await service.ClosingAsync(first.Id, ClosingDocs.Upd)).Title;
        var b = (await service.ClosingAsync(second.Id, ClosingDocs.Upd)).Title;

        Assert.Equal(a, again);
        Assert.StartsWith("УПД № 1 от 06.11.2026", a);
        Assert.StartsWith("УПД № 2 от 06.11.2026", b);
    }

    [Fact]
    public async Task UpdXmlOfPostedOrderValidatesWithItsLinesAndVat()
    {
        var order = await OrderAsync();

        var file = await _sp.GetRequiredService<ClosingDocumentService>().XmlAsync(order.Id, ClosingDocs.Upd, "АвтоПост 1.0");

        var schemas = new XmlSchemaSet();
        // The schema ships as a resource in the assembly that holds UpdXml; any validation message
        // fails the test.
        using (var xsd = typeof(UpdXml).Assembly.GetManifestResourceStream("VelvoRix.Services.Resources.ON_NSCHFDOPPR_1_997_01_05_03_05.xsd")!)
            schemas.Add(null, XmlReader.Create(xsd));
        var xml = XDocument.Load(new MemoryStream(file.Content));
        xml.Validate(schemas, (_, e) => Assert.Fail(e.Message));
        Assert.Equal("windows-1251", xml.Declaration!.Encoding, ignoreCase: true);
        var lines = xml.Descendants("СведТов").ToList();
        Assert.Equal(new[] { "Работа 1", "Масло 5W-30 MO-1" }, lines.Select(l => (string)l.Attribute("НаимТов")!));
        // Line amounts include VAT, and the expected tax matches 22/122 of each: 3000.00 × 22/122
        // = 540.98 and 2440.00 × 22/122 = 440.00.
        Assert.Equal(new[] { "3000.00", "2440.00" }, lines.Select(l => (string)l.Attribute("СтТовУчНал")!));
        Assert.All(lines, l => Assert.Equal("22%", (string)l.Attribute("НалСт")!));
        Assert.Equal("980.98", xml.Descendants("СумНалВсего").Single().Element("СумНал")!.Value); // 540.98 + 440.00
        Assert.Equal("СЧФДОП", (string)xml.Root!.Element("Документ")!.Attribute("Функция")!);
    }

    [Fact]
    public async Task OrderWithoutClientRequisitesIsRefusedForEdo()
    {
        var order = await OrderAsync(requisites: false);
        var service = _sp.GetRequiredService<ClosingDocumentService>();

        // InfoAsync only warns about the missing INN, while XmlAsync refuses and names the client.
        var info = await service.InfoAsync(order.Id, ClosingDocs.Upd);
        var refusal = await Assert.ThrowsAsync<ServiceException>(() => service.XmlAsync(order.Id, ClosingDocs.Upd, "АвтоПост"));

        Assert.Contains(info.Warnings, w => w.Contains("нет верного ИНН"));
        Assert.Contains("Клиент: у организации «ООО «Без реквизитов»» нужен верный ИНН", refusal.Message);
    }

    [Fact]
    public async Task IntakeActIsRefusedWithoutCar()
    {
        var order = await OrderAsync(car: false);

        // An order without a car cannot get an intake act.
        var refusal = await Assert.ThrowsAsync<ServiceException>(() => _sp.GetRequiredService<WorkOrderPrintService>().IntakeActAsync(order.Id));

        Assert.Contains("не выбран автомобиль", refusal.Message);
    }

    [Fact]
    public async Task ReconciliationActPrintsTheContractDebt()
    {
        var order = await OrderAsync();
        int contractId;
        await using (var db = Db())
        {
            // The contract is added first, then tied to the order with a direct update, so the
            // reconciliation for the month finds that order.
            var contract = db.FleetContracts.Add(new FleetContract { ClientId = order.ClientId, Number = "Д-7", Date = new DateTime(2026, 1, 15) }).Entity;
            await db.SaveChangesAsync();
            contractId = contract.Id;
            await db.WorkOrders.Where(o => o.Id == order.Id).ExecuteUpdateAsync(o => o.SetProperty(w => w.ContractId, contractId));
        }

        var document = await _sp.GetRequiredService<VelvoRix.Services.Fleet.FleetDocumentService>()
            .ReconciliationPrintAsync(contractId, new DateTime(2026, 11, 1), new DateTime(2026, 11, 30));

        var text = Text(document);
        Assert.Contains("по договору № Д-7 от 15.01.2026", text);
        Assert.Contains($"заказ-наряд № {order.Id}", text);
        // Newlines are turned into spaces because the sentence may wrap across lines in the PDF.
        Assert.Contains($"задолженность в пользу ООО «АвтоПост» составляет {Sum(order.Total)} руб.", text.Replace("\n", " "));
    }

    [Fact]
    public async Task TireStorageActAndTagsPrintAndIssueActWaitsForIssue()
    {
        var order = await OrderAsync();
        int id;
        await using (var db = Db())
        {
            var storage = db.TireStorages.Add(new TireStorage
            {
                ClientId = order.ClientId, Size = "205/55 R16", Place = "А-12", WheelCount = 4,
                AcceptedAt = new DateTime(2026, 11, 6), Until = new DateTime(2027, 4, 30),
            }).Entity;
            await db.SaveChangesAsync();
            id = storage.Id;
        }
        var print = _sp.GetRequiredService<TireStoragePrintService>();

        var pages = PdfText.Pages((await print.AcceptActAsync(id)).ToPdf());

        Assert.Equal(3, pages.Count); // акт в двух экземплярах и лист четырёх бирок
        Assert.Contains($"АКТ ПРИЁМА ШИН НА ХРАНЕНИЕ № {id}", pages[0]);
        Assert.Contains("ООО «Ромашка»", pages[0]);
        Assert.Contains("Место А-12", pages[2]);
        // No issue has been recorded for the storage, so the issue act is refused.
        var refusal = await Assert.ThrowsAsync<ServiceException>(() => print.IssueActAsync(id));
        Assert.Contains("Шины ещё не выданы", refusal.Message);
    }

    [Fact]
    public async Task ShiftScheduleAndSalaryStatementPrint()
    {
        await using (var db = Db())
        {
            // One shift within the month for an employee with a position feeds both the schedule
            // and the salary statement.
            db.WorkShifts.Add(new WorkShift { Employee = new Employee { FullName = "Кузнецов Иван", Position = new Position { Name = "Мастер" } }, Date = new DateTime(2026, 11, 9) });
            await db.SaveChangesAsync();
        }

        var schedule = Text(await _sp.GetRequiredService<ShiftSchedulePrintService>().CreateAsync(new DateTime(2026, 11, 1)));
        var statement = Text(await _sp.GetRequiredService<SalaryStatementPrintService>()
            .CreateAsync(new DateTime(2026, 11, 1), new DateTime(2026, 11, 30)));

        Assert.Contains("График смен — Ноябрь 2026", schedule);
        Assert.Contains("Кузнецов Иван", schedule);
        Assert.Contains("Зарплатная ведомость за", statement);
        Assert.Contains("Кузнецов Иван", statement);
    }

    [Fact]
    public async Task PrintSettingsGoOnTheWorkOrder()
    {
        var order = await OrderAsync();
        using var qr = new QRCoder.QRCodeGenerator();
        // A generated QR image is used as the logo picture, so the test needs no image file on
        // disk.
        var logo = new QRCoder.PngByteQRCode(qr.CreateQrCode("АвтоПост", QRCoder.QRCodeGenerator.ECCLevel.L)).GetGraphic(4);
        // Three copies and a footer text are saved; the printed order must carry the copy count,
        // the text and an image object in the PDF.
        await _sp.GetRequiredService<PrintSettingsService>().SaveAsync(new PrintSettings(logo, "Гарантия на работы — 30 дней.", 3));

        var document = await _sp.GetRequiredService<WorkOrderPrintService>().CreateAsync(order.Id);

        Assert.Equal(3, document.Copies);
        Assert.Contains("Гарантия на работы — 30 дней.", Text(document));
        Assert.Contains("/Subtype /Image", Encoding.Latin1.GetString(document.ToPdf()));
    }

    [Theory]
    [InlineData(0, null, "Копий — от 1 до 10.")]
    [InlineData(1, "GIF7", "Логотип — картинка в формате PNG, JPG, BMP или GIF.")]
    public async Task PrintSettingsRefuseWrongCopiesOrLogo(int copies, string? logo, string message)
    {
        // A copy count outside 1..10, or logo bytes in no accepted format, is refused with exactly
        // the expected message.
        var settings = new PrintSettings(logo is null ? null : Encoding.ASCII.GetBytes(logo), null, copies);

        var refusal = await Assert.ThrowsAsync<ServiceException>(() => _sp.GetRequiredService<PrintSettingsService>().SaveAsync(settings));

        Assert.Equal(message, refusal.Message);
    }
}
