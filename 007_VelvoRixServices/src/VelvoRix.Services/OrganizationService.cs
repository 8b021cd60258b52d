/*
 * Keeps one organization requisites row, which reports print in their header. GetAsync reads the
 * lowest-Id row and caches its private-master flag in IsPrivate. SaveAsync trims and validates the
 * input, then inserts the first row or overwrites the existing one. On overwrite it keeps the
 * row's Id, creation fields and its private/organization choice. BecomeOrganizationAsync is the
 * only path from a private master to an organization. Each method opens its own short-lived
 * context from the factory, so nothing tracked is shared between calls.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

/// <summary>
/// Реквизиты приложения. Одна строка в базе — это то, что напечатается
/// в шапке каждого отчёта: название, ИНН, адрес, телефон.
/// </summary>
public sealed class OrganizationService(IDbContextFactory<AppDbContext> dbFactory)
{
    /// <summary>Частный мастер выбран при первом запуске.</summary>
    public bool IsPrivate { get; private set; }

    public async Task<Organization?> GetAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Ordering by Id makes the choice fixed if several rows ever exist. No tracking is needed
        // because the returned object is never saved through this context.
        var org = await db.Organizations.AsNoTracking().OrderBy(o => o.Id).FirstOrDefaultAsync();
        // With no row yet, the cached flag falls back to false.
        IsPrivate = org?.IsPrivate ?? false;
        return org;
    }

    public async Task SaveAsync(Organization org)
    {
        // Trimming runs before validation, so the validator sees cleaned values and blank optional
        // fields as null.
        Trim(org);

        var problems = RequisitesValidator.Validate(org);
        if (problems.Count > 0) throw new ServiceException(string.Join(Environment.NewLine, problems));

        await using var db = await dbFactory.CreateDbContextAsync();

        var current = await db.Organizations.OrderBy(o => o.Id).FirstOrDefaultAsync();
        if (current is null)
        {
            // A zero key lets the database assign the Id instead of accepting one sent by the
            // caller.
            org.Id = 0;
            db.Organizations.Add(org);
        }
        else
        {
            // After the first save the flag is fixed here; changing it from private to
            // organization goes through BecomeOrganizationAsync.
            if (current.IsPrivate != org.IsPrivate) throw new ServiceException(
                "Частный мастер или организация — выбирается один раз, при первом запуске программы.");

            // These three fields are copied from the stored row, so the SetValues call below
            // cannot overwrite identity or creation data with what the caller sent.
            org.Id = current.Id;
            org.CreatedAt = current.CreatedAt;
            org.CreatedById = current.CreatedById;
            db.Entry(current).CurrentValues.SetValues(org);
            db.ExpectVersion(current, org.Version);
        }

        await db.SaveChangesAsync();
        // The flag is cached only after a successful save, so a failed save leaves it unchanged.
        IsPrivate = org.IsPrivate;
    }

    /// <summary>Частный мастер получил ИНН и стал организацией.</summary>
    public async Task BecomeOrganizationAsync(string inn)
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        var current = await db.Organizations.OrderBy(o => o.Id).FirstOrDefaultAsync()
                      ?? throw new ServiceException(
                          "Сначала заполните реквизиты: Настройки → «Сервис и реквизиты».");

        // If the row is already an organization, nothing changes and the given INN is not stored.
        if (current.IsPrivate)
        {
            current.IsPrivate = false;
            current.Inn = inn;

            // ИП подписывает сам: если руководитель не указан,
            // им становится владелец с должностью «Индивидуальный предприниматель».
            if (inn.Length == 12)
            {
                // `??=` only fills empty fields, so a director the user already entered stays as
                // it was.
                current.DirectorName ??= current.OwnerName;
                current.DirectorPosition ??= "Индивидуальный предприниматель";
            }

            await db.SaveChangesAsync();
            IsPrivate = false;
        }
    }

    private static void Trim(Organization o)
    {
        // Optional fields become null when blank. Name, Inn, Address and Phone are trimmed
        // directly, so they must be non-null on entry.
        o.OwnerName = Clean(o.OwnerName);
        o.Name = o.Name.Trim();
        o.Inn = o.Inn.Trim();
        o.Address = o.Address.Trim();
        o.Phone = o.Phone.Trim();
        o.Kpp = Clean(o.Kpp);
        o.Ogrn = Clean(o.Ogrn);
        o.Email = Clean(o.Email);
        o.DirectorName = Clean(o.DirectorName);
        o.DirectorPosition = Clean(o.DirectorPosition);
        o.ChiefAccountantName = Clean(o.ChiefAccountantName);
        o.BankName = Clean(o.BankName);
        o.Bik = Clean(o.Bik);
        o.SettlementAccount = Clean(o.SettlementAccount);
        o.CorrespondentAccount = Clean(o.CorrespondentAccount);
    }

    /// <summary>
    /// For example, "   " becomes null and " 123 " becomes "123".
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
