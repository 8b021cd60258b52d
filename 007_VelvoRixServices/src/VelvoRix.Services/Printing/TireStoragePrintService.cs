/*
 * Builds the tire-storage print documents (an acceptance act with optional tags, tags alone, and
 * an issue act) and wraps each in a PrintedDocument with a title and copy count. All three public
 * methods first call LoadAsync, which gathers the storage row, the organization, the creating
 * employee and the overdue step. Each document is stamped with the clock's current time.
 */
using System.Runtime.CompilerServices;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Messages;
using VelvoRix.Services.Tires;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Printing;

/// <summary>
/// Печатные формы хранения шин: акт приёма, бирки и акт выдачи.
/// </summary>
public sealed class TireStoragePrintService(
    IDbContextFactory<VelvoRix.Data.AppDbContext> dbFactory,
    TireStorageService tires,
    IClock clock,
    ClientMessageService messages)
{
    /// <summary>
    /// Runs PdfSetup.Ensure once, before the type is first used, so it has run before any document
    /// here is built.
    /// </summary>
    static TireStoragePrintService() => PdfSetup.Ensure();

    /// <summary>
    /// Акт приёма шин на хранение; при <paramref name="withTags"/> к нему добавляются бирки.
    /// </summary>
    public async Task<PrintedDocument> AcceptActAsync(int id, bool withTags = true)
    {
        var (row, organization, master, step) = await LoadAsync(id);

        var document = new TireStorageDocument(row.Storage, organization, master, step, clock.Now,
            TireSheets.Act, withTags);
        // Fetches the link from the message service for the storage's client and attaches it only
        // to the acceptance act.
        document.SubscribeLink = await messages.PrintedLinkAsync(row.Storage.ClientId, false);

        return new PrintedDocument(
            document,
            $"Акт приёма шин на хранение № {id}",
            Copies: 1,
            IsForm: false);
    }

    /// <summary>Бирки хранения шин.</summary>
    public async Task<PrintedDocument> TagsAsync(int id)
    {
        var (row, organization, master, step) = await LoadAsync(id);

        return new PrintedDocument(
            new TireStorageDocument(row.Storage, organization, master, step, clock.Now, TireSheets.None, true),
            $"Бирки хранения шин № {id}",
            Copies: 1,
            IsForm: false);
    }

    /// <summary>Акт выдачи при возврате: фиксирует, что клиент забрал шины.</summary>
    public async Task<PrintedDocument> IssueActAsync(int id)
    {
        var (row, organization, master, step) = await LoadAsync(id);

        // An issue act needs IssuedAt to be set, so asking for one before the tires are issued
        // throws instead of printing.
        if (row.Storage.IssuedAt is null)
            throw new ServiceException("Шины ещё не выданы — акт выдачи печатается при выдаче.");

        // Of the three documents, only the issue act is printed with two copies.
        return new PrintedDocument(
            new TireStorageDocument(row.Storage, organization, master, step, clock.Now, TireSheets.Issue, false),
            $"Акт выдачи шин с хранения № {id}",
            Copies: 2,
            IsForm: false);
    }

    /// <summary>
    /// Gets the row from TireStorageService first, then opens its own short-lived context for the
    /// remaining lookups. The context is disposed when the method returns.
    /// </summary>
    private async Task<(TireStorageRow Row, Organization Organization, Employee? Master, TireOverdueStep Step)> LoadAsync(int id)
    {
        var row = await tires.GetAsync(id);

        await using var db = await dbFactory.CreateDbContextAsync();
        // Takes the organization with the lowest Id; if the table is empty it throws and asks the
        // user to fill in the organization details.
        var organization = await db.Organizations.AsNoTracking().OrderBy(o => o.Id).FirstOrDefaultAsync()
                           ?? throw new ServiceException("Заполните реквизиты организации: Настройки → Реквизиты.");
        var who = row.Storage.CreatedById;
        // A null CreatedById gives a null master without a query. IgnoreQueryFilters lets an
        // employee that global filters would hide still be found.
        var master = who is null ? null
            : await db.Employees.IgnoreQueryFilters().AsNoTracking().Include(e => e.Position)
                .FirstOrDefaultAsync(e => e.Id == who);

        var step = (await tires.GetSettingsAsync()).Step;
        return (row, organization, master, step);
    }
}
