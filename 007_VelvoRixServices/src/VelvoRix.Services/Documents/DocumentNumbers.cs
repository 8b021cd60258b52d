using System.Globalization;
using Microsoft.EntityFrameworkCore;
using VelvoRix.Data;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Documents;

/// <summary>
/// Общая нумерация закрывающих документов — нарядов и сводных документов автопарков.
/// Счётчик — настройка «Documents.LastNumber» вида «год-номер»; с нового года нумерация начинается с 1.
/// </summary>
internal static class DocumentNumbers
{
    private const string Key = "Documents.LastNumber";

    /// <summary>Строка счётчика заводится заранее, вне транзакции, в которой выдаётся номер: тогда два компьютера
    /// сталкиваются на её изменении, и один из них повторяет, а не выдаёт тот же номер.</summary>
    public static async Task EnsureCounterAsync(IDbContextFactory<AppDbContext> dbFactory)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        if (await db.Settings.AnyAsync(s => s.Key == Key))
            return;

        db.AllowedWhenReadOnly = true;
        db.Settings.Add(new AppSetting { Key = Key, Value = null });
        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException)
        {
            // Её только что завёл другой компьютер.
        }
    }

    /// <summary>Следующий номер для документа от <paramref name="date"/>; сохраняет его вызывающий,
    /// вместе с документом, в своей транзакции. Документ за прошлый год (сводный за декабрь) продолжает нынешний счёт.</summary>
    public static async Task<int> NextAsync(AppDbContext db, DateTime date)
    {
        var counter = await db.Settings.FirstAsync(s => s.Key == Key);
        var (year, last) = counter.Value?.Split('-') is [var y, var n]
                           && int.TryParse(y, out var parsedYear) && int.TryParse(n, out var parsedLast)
            ? (parsedYear, parsedLast)
            : (0, 0);
        var number = date.Year > year ? 1 : last + 1;
        counter.Value = string.Create(CultureInfo.InvariantCulture, $"{Math.Max(year, date.Year)}-{number}");
        return number;
    }
}
