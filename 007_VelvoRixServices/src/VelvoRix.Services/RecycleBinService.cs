/*
 * Lists soft-deleted rows of every entity type that the EF Core model marks as soft-deletable, and
 * restores a single row by clearing its deleted flag. ListAsync takes the types from the model and
 * calls the generic ListOf<T> for each one through a cached MethodInfo. It then resolves the
 * numeric deleter IDs to employee names with one query and sorts the items newest first.
 * RestoreAsync checks the RecycleBin grant, then reaches RestoreOf<T> for the item's EntityType in
 * the same way. Each public call creates and disposes its own context from the factory.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

/// <summary>
/// Корзина — уровень приложения: просмотр удалённых (мягко) записей любого типа
/// и их восстановление.
/// </summary>
public sealed class RecycleBinService
{
    private readonly IDbContextFactory<AppDbContext> dbFactory;
    private readonly GrantService grants;

    public RecycleBinService(IDbContextFactory<AppDbContext> dbFactory, GrantService grants)
    {
        this.dbFactory = dbFactory;
        this.grants = grants;
    }

    /// <summary>Все удалённые записи, свежие — сверху.</summary>
    public async Task<List<RecycleBinItem>> ListAsync()
    {
        using var db = await this.dbFactory.CreateDbContextAsync();
        var items = new List<RecycleBinItem>();
        foreach (var type in SoftDeletableTypes(db))
        {
            // тип выбран во время выполнения, тип результата — известный
            var task = (Task<List<RecycleBinItem>>)ListOfMethod.MakeGenericMethod(type).Invoke(null, [db])!;
            items.AddRange(await task);
        }

        // кто удалил — числом в записи; сотрудников подтягиваем одним запросом
        Dictionary<int, string> names = await db.Employees
            .IgnoreQueryFilters()
            .AsNoTracking()
            .ToDictionaryAsync(e => e.Id, e => e.FullName);

        // DeletedBy stays null when the record has no deleter ID or the ID is not among the loaded
        // employees. Employees are loaded past the query filters so that deleted staff still get a
        // name.
        return items
            .Select(i => i with { DeletedBy = i.DeletedById is int id && names.TryGetValue(id, out string? n) ? n : null })
            .OrderByDescending(i => i.DeletedAt)
            .ToList();
    }

    /// <summary>Восстановить запись. Только с правом «Удаление» — как и удалять.</summary>
    public async Task RestoreAsync(RecycleBinItem item)
    {
        // The permission check runs before any context is opened.
        await this.grants.DemandAsync(Grant.RecycleBin, "восстанавливать из корзины");
        using var db = await this.dbFactory.CreateDbContextAsync();
        // Because RestoreOf is async, its ServiceException is stored in the returned task and
        // rethrown by the await. EntityType must satisfy RestoreOf's constraints, or
        // MakeGenericMethod throws.
        await (Task)RestoreOfMethod.MakeGenericMethod(item.EntityType).Invoke(null, [db, item.Id])!;
    }

    // Все сущности с мягким удалением, из модели — новые таблицы попадают в корзину сами.
    private static IEnumerable<Type> SoftDeletableTypes(AppDbContext db) =>
        db.Model.GetEntityTypes()
            .Select(t => t.ClrType)
            .Where(t => typeof(ISoftDeletable).IsAssignableFrom(t) && typeof(EntityBase).IsAssignableFrom(t));

    private static async Task<List<RecycleBinItem>> ListOf<T>(AppDbContext db)
        where T : EntityBase, ISoftDeletable
    {
        string caption = AuditFormatter.EntityCaption(typeof(T));
        // Query filters are bypassed because deleted rows are exactly what is wanted here. No
        // tracking is needed, since nothing is saved.
        List<T> removed = await db.Set<T>()
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(e => e.IsDeleted)
            .ToListAsync();
        return removed.Select(e => new RecycleBinItem(
                typeof(T), caption, e.Id,
                (e as IHasTitle)?.Title ?? $"№ {e.Id}",
                e.DeletedAt, e.DeletedById))
            .ToList();
    }

    private static async Task RestoreOf<T>(AppDbContext db, int id)
        where T : EntityBase, ISoftDeletable
    {
        // глобальный фильтр скрывает удалённые — для восстановления снимаем
        T? entity = await db.Set<T>()
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(e => e.Id == id);
        if (entity is null)
        {
            throw new ServiceException("Запись не найдена.");
        }

        entity.IsDeleted = false;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Both methods are looked up once, by name, among the static non-public members.
    /// </summary>
    private static readonly System.Reflection.MethodInfo ListOfMethod =
        typeof(RecycleBinService).GetMethod(nameof(ListOf), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;

    private static readonly System.Reflection.MethodInfo RestoreOfMethod =
        typeof(RecycleBinService).GetMethod(nameof(RestoreOf), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
}
