/*
 * Manages work packages, which are named lists of work and product lines. Each method opens its
 * own short-lived context from the factory, so calls share no tracked state. ListAsync reads
 * packages with their lines, SaveAsync validates input and then creates or rewrites a package with
 * all its lines, and DeleteAsync removes one by id.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Stock;

/// <summary>Одна строка комплекса при сохранении: работа или товар, количество и (для работы) цена.</summary>
public sealed record PackageItemData(int? WorkId, int? ProductId, long Quantity, long? Price = null);

public sealed class WorkPackageService
{
    private readonly IDbContextFactory<AppDbContext> dbFactory;

    public WorkPackageService(IDbContextFactory<AppDbContext> dbFactory)
    {
        this.dbFactory = dbFactory;
    }

    public async Task<List<WorkPackage>> ListAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        // Both includes on Items load the work, and the product with its unit; the split query
        // sends separate SQL statements instead of one wide join.
        var packages = await db.WorkPackages.AsNoTracking()
            .Include(p => p.Items).ThenInclude(i => i.Work)
            .Include(p => p.Items).ThenInclude(i => i.Product).ThenInclude(p => p.Unit)
            .AsSplitQuery()
            .ToListAsync();

        // Include gives no order, so lines are sorted here by SortOrder, which SaveAsync sets to
        // each line's position.
        foreach (var package in packages)
            package.Items = package.Items.OrderBy(i => i.SortOrder).ToList();

        return packages.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public async Task<WorkPackage> SaveAsync(int id, string name, string? comment, IReadOnlyList<PackageItemData> items)
    {
        var trimmed = string.IsNullOrWhiteSpace(name)
            ? throw new ServiceException("Укажите название комплекса.")
            : name.Trim();

        if (items.Count == 0)
            throw new ServiceException("Добавьте в комплекс хотя бы одну работу или запчасть.");
        // A line is rejected when both ids or neither are set, such as WorkId 3 with ProductId 5,
        // or when its quantity is zero or negative.
        if (items.Any(i => (i.WorkId is null) == (i.ProductId is null) || i.Quantity <= 0))
            throw new ServiceException("Каждая строка — либо работа, либо товар, с количеством больше нуля.");
        if (items.Any(i => i.Price is < 0))
            throw new ServiceException("Цена работы в комплексе не может быть отрицательной.");

        await using var db = await dbFactory.CreateDbContextAsync();

        var all = await db.WorkPackages.ToListAsync();
        // Names are compared in memory, ignoring case, and skipping the package's own id lets it
        // keep its name on save.
        if (all.Any(p => p.Id != id && string.Equals(p.Name, trimmed, StringComparison.CurrentCultureIgnoreCase)))
            throw new ServiceException($"Комплекс «{trimmed}» уже есть.");

        // Id 0 adds a new package, and any other id must already exist.
        var package = id == 0
            ? db.WorkPackages.Add(new WorkPackage()).Entity
            : await db.WorkPackages.Include(p => p.Items).FirstOrDefaultAsync(p => p.Id == id)
              ?? throw new ServiceException("Комплекс не найден.");

        package.Name = trimmed;
        package.Comment = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim();
        // Old lines are deleted and replaced, each new line's SortOrder is its list index, and
        // product lines get no price.
        db.WorkPackageItems.RemoveRange(package.Items);
        package.Items = items.Select((item, i) => new WorkPackageItem
        {
            WorkId = item.WorkId,
            ProductId = item.ProductId,
            Quantity = item.Quantity,
            SortOrder = i,
            Price = item.WorkId is null ? null : item.Price,
        }).ToList();

        await db.SaveChangesAsync();
        return package;
    }

    public async Task DeleteAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var package = await db.WorkPackages.FindAsync(id) ?? throw new ServiceException("Комплекс не найден.");
        db.WorkPackages.Remove(package);
        await db.SaveChangesAsync();
    }
}
