/*
 * Builds print-ready work order and intake act documents and wraps each in a PrintedDocument,
 * which provides both preview images and a PDF. Each builder loads the order through
 * WorkOrderService, then opens its own short-lived database context for the organization details,
 * photo count and (for the work order) the contract. A missing organization row raises a
 * ServiceException that asks the user to fill it in. The static constructor touches PdfSetup so
 * that QuestPDF is licensed and fonts are registered before any document is built here.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Documents;
using VelvoRix.Services.Messages;
using VelvoRix.Services.Orders;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Printing;

/// <summary>
/// Сборка печатной формы заказ-наряда: данные из БД + настройки печати.
/// Результат — <see cref="PrintedDocument"/>: предпросмотр <see cref="PrintedDocument.ToImages(int)"/>,
/// PDF <see cref="PrintedDocument.ToPdf()"/>.
/// </summary>
public sealed class WorkOrderPrintService
{
    /// <summary>
    /// Contexts come from a factory and are disposed per call, so the service holds no long-lived
    /// DbContext.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly WorkOrderService _orders;
    private readonly PrintSettingsService _printSettings;
    private readonly IClock _clock;
    private readonly ClientMessageService _messages;

    public WorkOrderPrintService(IDbContextFactory<AppDbContext> dbFactory, WorkOrderService orders,
        PrintSettingsService printSettings, IClock clock, ClientMessageService messages)
    {
        _dbFactory = dbFactory;
        _orders = orders;
        _printSettings = printSettings;
        _clock = clock;
        _messages = messages;
    }

    static WorkOrderPrintService()
    {
        // Ensure does no work itself. Referencing PdfSetup runs its static constructor, which sets
        // the license and registers the fonts.
        PdfSetup.Ensure();
    }

    public async Task<PrintedDocument> CreateAsync(int orderId)
    {
        var order = await _orders.GetAsync(orderId);
        await using var db = await _dbFactory.CreateDbContextAsync();

        var organization = await OrganizationAsync(db);
        var settings = await _printSettings.GetAsync();

        // Договор — условия оплаты берём из него; без договора — условия из счетов наличности.
        var contract = order.ContractId is { } contractId
            ? await db.FleetContracts.AsNoTracking().FirstOrDefaultAsync(c => c.Id == contractId)
            : null;
        // The contract branch applies only when the contract row is actually found. If ContractId
        // is set but no row matches, the account-based terms are used instead. With PaymentDays =
        // 0 the day count is omitted and the text ends "после выполнения работ."
        string terms = contract is null
            ? await PaymentTermsAsync(db)
            : "Оплата — по договору № " + contract.Number + " от " + contract.Date.ToString("dd.MM.yyyy")
              + ": безналичным переводом" + (contract.PaymentDays > 0
                  ? " в течение " + contract.PaymentDays + " " + RuWords.Plural(contract.PaymentDays, "дня", "дней", "дней")
                    + " после выполнения работ."
                  : " после выполнения работ.");

        // settings.Terms and the computed terms are passed as separate arguments. The photo count
        // and printed link are awaited while the constructor arguments are evaluated.
        var document = new WorkOrderDocument(order, organization, settings.Logo, settings.Terms,
            terms, _clock.Now, await _messages.PrintedLinkAsync(order.ClientId, true),
            await PhotosAsync(db, orderId));
        // The copy count comes from print settings, and Landscape stays false because IsForm is
        // not passed.
        return new PrintedDocument(document,
            $"Заказ-наряд № {order.Id} от {order.Date:dd.MM.yyyy}", settings.Copies);
    }

    /// <summary>
    /// Приёмо-сдаточный акт к наряду — печатается только при выбранном в наряде автомобиле.
    /// </summary>
    public async Task<PrintedDocument> IntakeActAsync(int orderId)
    {
        var order = await _orders.GetAsync(orderId);
        // The car check runs before any database context is opened, so a car-less order fails
        // without a database round trip.
        if (order.Car is null)
            throw new ServiceException("В наряде не выбран автомобиль — приёмо-сдаточный акт составляется на автомобиль.");

        await using var db = await _dbFactory.CreateDbContextAsync();
        var organization = await OrganizationAsync(db);
        var document = new IntakeActDocument(order, organization, _clock.Now, await PhotosAsync(db, orderId));
        // The act always prints exactly two copies, independent of print settings.
        return new PrintedDocument(document,
            $"Приёмо-сдаточный акт к заказ-наряду № {order.Id} от {order.Date:dd.MM.yyyy}", 2);
    }

    /// <summary>Число фотографий наряда в БД — в бланк попадает их число.</summary>
    private static async Task<int> PhotosAsync(AppDbContext db, int orderId)
        => await db.OrderPhotos.CountAsync(p => p.WorkOrderId == orderId);

    /// <summary>Строка приложения «фото к наряду»; без снимков — <c>null</c>.</summary>
    internal static string? PhotosLine(int photos)
        => photos == 0 ? null
            : "Фотофиксация: " + photos + " " + RuWords.Plural(photos, "снимок", "снимка", "снимков")
              + " (панель приборов и повреждения, хранятся в программе).";

    /// <summary>Реквизиты исполнителя из БД: без них форма не собирается, а просит заполнить
    /// реквизиты (Настройки → Реквизиты).</summary>
    private static async Task<Organization> OrganizationAsync(AppDbContext db)
        => await db.Organizations.AsNoTracking().OrderBy(o => o.Id).FirstOrDefaultAsync()
           ?? throw new ServiceException("Заполните реквизиты организации: Настройки → Реквизиты.");

    /// <summary>Условия оплаты для нарядов без договора — по типам активных счетов наличности;
    /// без счетов — «наличными».</summary>
    internal static async Task<string> PaymentTermsAsync(AppDbContext db)
    {
        // Distinct collapses several active accounts of the same type to one mention. For example,
        // two Cash accounts yield only "наличными".
        var types = await db.CashAccounts.Where(c => c.IsActive)
            .Select(c => c.Type).Distinct().ToListAsync();
        // Sorting by enum value keeps the wording order stable between runs. Any type not listed
        // maps to "переводом на карту".
        var methods = types.OrderBy(t => t).Select(t => t switch
        {
            CashAccountType.Cash => "наличными",
            CashAccountType.Card => "банковской картой",
            CashAccountType.Bank => "безналичным переводом на расчётный счёт",
            _ => "переводом на карту",
        }).ToList();
        // When no account is active, the list is empty and the terms fall back to "наличными".
        return "Оплата: " + (methods.Count == 0 ? "наличными" : string.Join(", ", methods))
            + ". Автомобиль выдаётся после полной оплаты, если иное не согласовано; предоплата — по согласованию.";
    }
}
