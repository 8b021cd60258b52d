/*
 * Manages the catalog of works and work groups. Each call creates its own database context from
 * the factory and disposes it in a finally block, so every operation is a separate unit of work.
 * Read methods load entities without tracking, along with both default-executor collections and
 * their employees, then sort in memory using a current-culture, case-insensitive comparer. Write
 * methods validate input, load tracked entities, replace executor sets as a whole, and commit with
 * a single SaveChangesAsync. DefaultExecutorsOf works on an already loaded work and falls back
 * from the work's own executors to its group's.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Orders;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

public sealed class WorkCatalogService
{
    /// <summary>
    /// The factory is the only field, so no context or data is kept between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> dbFactory;

    public WorkCatalogService(IDbContextFactory<AppDbContext> dbFactory)
    {
        this.dbFactory = dbFactory;
    }

    public async Task<List<Work>> ListAsync()
    {
        var db = await dbFactory.CreateDbContextAsync();
        try
        {
            // A split query sends a separate statement for each included collection instead of one
            // joined result set. Sorting happens after loading so the culture-aware comparer can
            // be used; works without a group share one key and stay together.
            var works = await db.Works.AsNoTracking()
                .Include(w => w.WorkGroup).ThenInclude(g => g!.DefaultExecutors).ThenInclude(e => e.Employee)
                .Include(w => w.DefaultExecutors).ThenInclude(e => e.Employee)
                .AsSplitQuery()
                .ToListAsync();
            return works
                .OrderBy(w => w.WorkGroup?.Name ?? "", StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(w => w.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<Work> GetAsync(int id)
    {
        var db = await dbFactory.CreateDbContextAsync();
        try
        {
            // Uses the same includes as ListAsync, so DefaultExecutorsOf can be applied to the
            // result. An unknown id throws ServiceException instead of returning null.
            return await db.Works.AsNoTracking()
                       .Include(w => w.WorkGroup).ThenInclude(g => g!.DefaultExecutors).ThenInclude(e => e.Employee)
                       .Include(w => w.DefaultExecutors).ThenInclude(e => e.Employee)
                       .AsSplitQuery()
                       .FirstOrDefaultAsync(w => w.Id == id)
                   ?? throw new ServiceException("Работа не найдена.");
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<List<WorkGroup>> GroupsAsync()
    {
        var db = await dbFactory.CreateDbContextAsync();
        try
        {
            var rows = await db.WorkGroups.AsNoTracking()
                .Include(g => g.DefaultExecutors).ThenInclude(e => e.Employee)
                .AsSplitQuery()
                .ToListAsync();
            return rows
                .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>Сколько работ группы имеют свой состав исполнителей отдельно от группы.</summary>
    public async Task<int> WorksWithOwnExecutorsAsync(int groupId)
    {
        var db = await dbFactory.CreateDbContextAsync();
        try
        {
            // A work is counted only if it has at least one executor row of its own. This is
            // exactly the set of works that SaveGroupExecutorsAsync clears when replaceOwn is
            // true.
            return await db.Works.CountAsync(w => w.WorkGroupId == groupId && w.DefaultExecutors.Any());
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Состав исполнителей в группе. Когда <paramref name="replaceOwn"/> — работы этой группы
    /// теряют свой состав и снова наследуют состав группы.
    /// </summary>
    public async Task SaveGroupExecutorsAsync(int groupId, IReadOnlyList<ExecutorData> executors, bool replaceOwn)
    {
        var db = await dbFactory.CreateDbContextAsync();
        try
        {
            // The group is loaded tracked, together with its executors, so that RemoveRange below
            // can delete the existing rows.
            var group = await db.WorkGroups.Include(g => g.DefaultExecutors).FirstOrDefaultAsync(g => g.Id == groupId)
                        ?? throw new ServiceException("Группа не найдена.");

            // Validation runs before anything is staged, so a failure leaves nothing for
            // SaveChangesAsync to write.
            await ValidateExecutorsAsync(db, executors);

            // The old rows are deleted and a fresh list is assigned rather than edited in place.
            // An empty executors list passes validation and leaves the group with no default
            // executors.
            db.WorkGroupDefaultExecutors.RemoveRange(group.DefaultExecutors);
            group.DefaultExecutors = executors.Select(e => new WorkGroupDefaultExecutor
                { EmployeeId = e.EmployeeId, SharePercent = e.SharePercent }).ToList();

            if (replaceOwn)
            {
                // Own executor rows of every work in the group are deleted in the same save, so
                // DefaultExecutorsOf then falls back to the group's set for those works.
                var own = await db.WorkDefaultExecutors
                    .Where(e => e.Work.WorkGroupId == groupId)
                    .ToListAsync();
                db.WorkDefaultExecutors.RemoveRange(own);
            }

            await db.SaveChangesAsync();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Исполнители наряда по умолчанию: свои работы, а у работ без своего состава — группы.
    /// Сотрудники фильтруются по <paramref name="available"/>;
    /// пустой результат — чтобы вызывающий взял значение по умолчанию.
    /// </summary>
    public static List<ExecutorData>? DefaultExecutorsOf(Work work, Func<int, bool>? available = null)
    {
        // Keeps rows whose employee passes available, or all rows when no filter is given. The
        // result is accepted only if it is non-empty and the shares still total exactly 100. For
        // example, shares 60 and 40 with the 40 employee unavailable leave only 60, so the set is
        // rejected.
        List<ExecutorData>? Pick(IEnumerable<(int EmployeeId, decimal Share)> rows)
        {
            var selected = rows
                .Where(r => available?.Invoke(r.EmployeeId) ?? true)
                .Select(r => new ExecutorData(r.EmployeeId, r.Share))
                .ToList();
            return selected.Count > 0 && selected.Sum(e => e.SharePercent) == 100m ? selected : null;
        }

        // The work's own set is tried first, then the group's; a work without a group offers an
        // empty sequence. When both are rejected the method returns an empty list, never null.
        return Pick(work.DefaultExecutors.Select(e => (e.EmployeeId, e.SharePercent)))
               ?? Pick(work.WorkGroup?.DefaultExecutors.Select(e => (e.EmployeeId, e.SharePercent))
                   ?? Array.Empty<(int, decimal)>())
               ?? [];
    }

    /// <summary>Сохраняет работу. Если <see cref="WorkData.DefaultExecutors"/> не задан — состав не меняется.</summary>
    public async Task<Work> SaveAsync(WorkData data)
    {
        // Input checks run before a context is created, so invalid data costs no database work.
        if (string.IsNullOrWhiteSpace(data.Name))
            throw new ServiceException("Укажите название работы.");
        var name = data.Name.Trim();

        if (data.Price < 0)
            throw new ServiceException("Цена не может быть отрицательной.");

        var db = await dbFactory.CreateDbContextAsync();
        try
        {
            var group = await FindOrCreateGroupAsync(db, data.GroupName);
            var groupId = group?.Id;

            // Loads the names of works in the same group, or among ungrouped works, excluding the
            // one being edited, and compares them in memory. Under the case-insensitive rule,
            // «Покраска» and «покраска» clash. For a new work data.Id is 0, and only rows with
            // that id are excluded.
            var duplicate = (await db.Works
                    .Where(w => group == null ? w.WorkGroupId == null : w.WorkGroupId == groupId)
                    .Where(w => w.Id != data.Id)
                    .Select(w => w.Name)
                    .ToListAsync())
                .Any(n => string.Equals(n, name, StringComparison.CurrentCultureIgnoreCase));
            if (duplicate)
                throw new ServiceException($"Работа «{name}» уже есть в этой группе.");

            Work work;
            // An Id of 0 means a new work; any other value must match a stored work.
            if (data.Id == 0)
            {
                work = db.Works.Add(new Work()).Entity;
            }
            else
            {
                work = await db.Works.Include(w => w.DefaultExecutors)
                           .FirstOrDefaultAsync(w => w.Id == data.Id)
                       ?? throw new ServiceException("Работа не найдена.");
            }

            // The version check comes after the work is loaded or added and before any of its
            // fields change.
            db.ExpectVersion(work, data.Version);
            
            // Null leaves the work's executors untouched. An empty list clears them, so the work
            // inherits from its group.
            if (data.DefaultExecutors is not null)
            {
                await ValidateExecutorsAsync(db, data.DefaultExecutors);
                db.WorkDefaultExecutors.RemoveRange(work.DefaultExecutors);
                work.DefaultExecutors = data.DefaultExecutors.Select(e => new WorkDefaultExecutor
                    { EmployeeId = e.EmployeeId, SharePercent = e.SharePercent }).ToList();
            }

            work.WorkGroup = group;
            // With no group, the foreign key is also set to null directly so the work ends up
            // ungrouped.
            if (group == null) work.WorkGroupId = null; // работа без группы

            work.Name = name;
            work.Price = data.Price;

            // In by-hours mode, a norm is required unless the price is fixed. A fixed price stores
            // no norm, and NormHours.Apply receives the rate of the group assigned above. Outside
            // that mode the norm is stored only when given; null keeps the existing value.
            var settings = await NormHoursService.ReadAsync(db);
            if (settings.ByHours)
            {
                if (!data.FixedPrice)
                {
                    if (data.NormHours == null)
                        throw new ServiceException("Укажите норму в часах, например 1,5 — или отметьте «Фиксированная цена».");
                }

                // A null norm makes this comparison false, so only a negative value throws,
                // whether or not the price is fixed.
                if (data.NormHours < 0) throw new ServiceException("Норма не может быть отрицательной.");

                work.FixedPrice = data.FixedPrice;
                work.NormHours = data.FixedPrice ? null : data.NormHours;
                NormHours.Apply(work, settings.RateFor(group)); // ставка берётся по группе
            }
            else if (data.NormHours is { } normHours)
            {
                work.NormHours = normHours; // норма ведётся, но цена из неё не считается
            }

            work.IsActive = data.IsActive;
            work.IsPaired = data.IsPaired;
            // Blank notes are stored as null; other notes are trimmed.
            work.Note = string.IsNullOrWhiteSpace(data.Note) ? null : data.Note.Trim();

            await db.SaveChangesAsync();
            return work;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task DeleteAsync(int id)
    {
        var db = await dbFactory.CreateDbContextAsync();
        try
        {
            var work = await db.Works.FindAsync(id) ?? throw new ServiceException("Работа не найдена.");
            db.Works.Remove(work);
            await db.SaveChangesAsync();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>Удаляет группу, если в ней не осталось работ.</summary>
    public async Task DeleteGroupAsync(int groupId)
    {
        var db = await dbFactory.CreateDbContextAsync();
        try
        {
            var group = await db.WorkGroups.FindAsync(groupId) ?? throw new ServiceException("Группа не найдена.");
            // A group can be deleted only when it has no works; the count is reported in the
            // message.
            var count = await db.Works.CountAsync(w => w.WorkGroupId == groupId);
            if (count > 0)
                throw new ServiceException($"В группе «{group.Name}» есть работы ({count}). Перенесите их в другую группу или удалите.");

            db.WorkGroups.Remove(group);
            await db.SaveChangesAsync();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    private static async Task ValidateExecutorsAsync(AppDbContext db, IReadOnlyList<ExecutorData> executors)
    {
        // Duplicates are found by comparing the distinct id count with the list size: ids 3, 5, 3
        // give 2 distinct against 3. An empty list passes every check, because the sum rule
        // applies only when there are executors.
        if (executors.Select(e => e.EmployeeId).Distinct().Count() != executors.Count)
            throw new ServiceException("Один и тот же сотрудник указан дважды.");
        if (executors.Count > 0 && executors.Sum(e => e.SharePercent) != 100m)
            throw new ServiceException("Доли исполнителей по умолчанию в сумме должны давать 100 %.");

        var ids = executors.Select(e => e.EmployeeId).ToList();
        // Counting active employees among the ids catches both unknown and inactive ones: with ids
        // 3 and 5 where 5 is inactive, the count is 1, not 2.
        var activeCount = await db.Employees.CountAsync(e => ids.Contains(e.Id) && e.IsActive);
        if (activeCount != ids.Count)
            throw new ServiceException("Исполнитель не найден или уже не работает.");
    }

    private static async Task<WorkGroup?> FindOrCreateGroupAsync(AppDbContext db, string? groupName)
    {
        if (string.IsNullOrWhiteSpace(groupName))
            return null;

        var name = groupName.Trim();
        // All groups are loaded and matched in memory, ignoring case under the current culture, so
        // an existing group is reused whatever its case. Otherwise a group with the trimmed name
        // is added and saved along with the work.
        var group = (await db.WorkGroups.ToListAsync())
            .FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.CurrentCultureIgnoreCase));
        group ??= db.WorkGroups.Add(new WorkGroup { Name = name }).Entity;

        return group;
    }
}
