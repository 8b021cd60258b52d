/*
 * Keeps the supplier directory: it lists suppliers sorted by name, saves a new or edited supplier
 * after checking it, and deletes one by id. Each method opens its own short-lived context from the
 * factory, so calls share no tracked state. Saving trims the input, turns blank fields into null,
 * formats the phone, checks the INN and that the name is unique, and then writes one row.
 */
namespace VelvoRix.Services;

using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Id 0 means a new supplier. Any other Id must match an existing row, or saving fails.
/// </summary>
public sealed record SupplierData(int Id, string Name, string
    ? Inn, string? Phone, string? Email, string? ContactPerson, string? Note);

/// <summary>Справочник поставщиков.</summary>
public sealed class SupplierService(IDbContextFactory<AppDbContext> dbFactory)
{
    public async Task<List<Supplier>> ListAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var list = await db.Suppliers.AsNoTracking().ToListAsync();
        // Sorting happens in memory with the current culture, ignoring case, so the order follows
        // the user's locale rather than the database collation.
        return list.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public async Task<Supplier> SaveAsync(SupplierData data)
    {
        // Validation runs before a context is opened, so bad input never reaches the database.
        var name = string.IsNullOrWhiteSpace(data.Name)
            ? throw new ServiceException("Укажите название поставщика.")
            : data.Name.Trim();
        var inn = Clean(data.Inn);
        if (inn is not null && !RequisitesValidator.IsValidInn(inn))
            throw new ServiceException(
                "ИНН неверный: 10 цифр для организации или 12 для ИП.");

        await using var db = await dbFactory.CreateDbContextAsync();

        // Ищем такое же название без учёта регистра.
        var all = await db.Suppliers.ToListAsync();
        // The row being edited is excluded, so saving Id 5 under its own name passes, while
        // another supplier named "acme" blocks "ACME".
        if (all.Any(s => s.Id != data.Id &&
                         string.Equals(s.Name, name,
                             StringComparison.CurrentCultureIgnoreCase)))
            throw new ServiceException($"Поставщик «{name}» уже есть.");

        // The rows from the earlier query are tracked, so an edited row found here is saved by
        // SaveChangesAsync.
        var row = data.Id != 0
            ? all.FirstOrDefault(s => s.Id == data.Id)
              ?? throw new ServiceException("Поставщик не найден.")
            : db.Suppliers.Add(new Supplier()).Entity;

        row.Name = name;
        row.Inn = inn;
        row.Phone = PhoneFormatter.Format(data.Phone);
        row.Email = Clean(data.Email);
        row.ContactPerson = Clean(data.ContactPerson);
        row.Note = Clean(data.Note);
        await db.SaveChangesAsync();
        return row;
    }

    public async Task DeleteAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var row = await db.Suppliers.FindAsync(id)
                  ?? throw new ServiceException("Поставщик не найден.");
        db.Suppliers.Remove(row);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Turns "  " into null and " abc " into "abc".
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
