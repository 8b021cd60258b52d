using System.Globalization;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Orders;

/// <summary>
/// Номер первого заказ-наряда — с него нумерация начинается: номер присваивает сама база.
/// </summary>
public sealed class OrderNumberService(IDbContextFactory<AppDbContext> dbFactory, SettingsService settings)
{
    /// <summary>Таблица заказ-нарядов, чей счётчик сдвигается.</summary>
    public const string Table = nameof(AppDbContext.WorkOrders);

    /// <summary>Наибольший допустимый первый номер.</summary>
    public const int MaxFirst = 9_999_999;

    /// <summary>Первый номер можно задать, пока нет ни одного заказ-наряда.</summary>
    public async Task<bool> CanSetAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // IgnoreQueryFilters makes filtered-out work orders count too, so even a hidden row blocks
        // changing the first number.
        return !await db.WorkOrders.IgnoreQueryFilters().AnyAsync();
    }

    /// <summary>Сохранённый первый номер или 1.</summary>
    public async Task<int> FirstAsync() =>
        int.TryParse(await settings.GetAsync("Orders.FirstNumber"), NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 1 ? n : 1;

    /// <summary>
    /// Задать первый номер. Только когда документов ещё нет, и не меньше одного.
    /// </summary>
    public async Task SetFirstAsync(int number)
    {
        if (number is < 1 or > MaxFirst)
            throw new ServiceException($"Номер первого заказ-наряда — от 1 до {MaxFirst:N0}.");
        await using var db = await dbFactory.CreateDbContextAsync();
        if (await db.WorkOrders.IgnoreQueryFilters().AnyAsync())
        {
            // Once orders exist, passing the current first number again is accepted without error
            // and changes nothing.
            if (number != await FirstAsync())
                throw new ServiceException("Номер первого заказ-наряда задаётся только до первого наряда: номера уже идут.");
            return;
        }
        // Единица — значение по умолчанию, её не храним.
        await settings.SetAsync("Orders.FirstNumber", number == 1 ? null : number.ToString(CultureInfo.InvariantCulture));
        // Any provider other than PostgreSQL is treated as SQLite here, so the SQLite branch
        // assumes an AUTOINCREMENT table.
        if (db.Database.ProviderName == "Npgsql.EntityFrameworkCore.PostgreSQL")
            await db.Database.ExecuteSqlRawAsync($"ALTER TABLE \"{Table}\" ALTER COLUMN \"Id\" RESTART WITH {number}");
        else
        {
            // Следующей выдачей пойдёт seq + 1. Счётчика может не быть вовсе — он заводится
            // первой вставкой.
            await db.Database.ExecuteSqlRawAsync($"DELETE FROM sqlite_sequence WHERE name = '{Table}'");
            // Example: number 5000 stores seq 4999, so the next insert gets 5000. For 1, the
            // deleted row lets the first insert start at 1.
            if (number > 1)
                await db.Database.ExecuteSqlRawAsync($"INSERT INTO sqlite_sequence (name, seq) VALUES ('{Table}', {number - 1})");
        }
    }

    /// <summary>
    /// SQL-выражение нижней границы номера: сохранённый первый номер или 1.
    /// </summary>
    public static string FloorSql(bool server) =>
        $"(SELECT COALESCE(MAX(CAST(\"Value\" AS {(server ? "integer" : "INTEGER")})), 1) FROM \"Settings\" WHERE \"Key\" = 'Orders.FirstNumber')";
}
