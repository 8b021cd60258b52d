using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

/// <summary>
/// Справочник из одних названий — посты, единицы, группы товаров и работ, статьи
/// расходов, кассы: список, сохранение и удаление в корзину. Свои поля записи
/// (работает, дробная, вид кассы) задаёт тот, кто сохраняет.
/// </summary>
public sealed class NamedReferenceService<T>(IDbContextFactory<AppDbContext> dbFactory)
    where T : SoftDeletableEntity, INamed, new()
{
    /// <summary>Все записи по алфавиту, без удалённых.</summary>
    public async Task<List<T>> ListAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var all = await db.Set<T>().AsNoTracking().ToListAsync();
        return all.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Создать (<paramref name="id"/> = 0) или переименовать запись; <paramref name="apply"/> — её остальные поля.</summary>
    public async Task<T> SaveAsync(int id, string name, Action<T>? apply)
    {
        var clean = string.IsNullOrWhiteSpace(name)
            ? throw new ServiceException("Укажите название.")
            : name.Trim();

        await using var db = await dbFactory.CreateDbContextAsync();
        var all = await db.Set<T>().ToListAsync();
        if (all.Any(x => x.Id != id && string.Equals(x.Name, clean, StringComparison.CurrentCultureIgnoreCase)))
            throw new ServiceException($"«{clean}» уже есть в списке.");

        var item = id == 0
            ? db.Set<T>().Add(new T()).Entity
            : all.FirstOrDefault(x => x.Id == id) ?? throw new ServiceException("Запись не найдена.");
        item.Name = clean;
        apply?.Invoke(item);
        await db.SaveChangesAsync();
        return item;
    }

    /// <summary>Удалить в корзину: старые документы со ссылкой на запись остаются как были.</summary>
    public async Task DeleteAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var item = await db.Set<T>().FindAsync(id) ?? throw new ServiceException("Запись не найдена.");
        db.Set<T>().Remove(item);
        await db.SaveChangesAsync();
    }
}
