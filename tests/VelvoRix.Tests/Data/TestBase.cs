/*
 * Gives tests a fresh empty base. PgFact skips server tests when VELVORIX_TEST_PG is unset.
 * TestBase builds options for a uniquely named SQLite file or PostgreSQL database, and Open makes
 * a new context from those options each time. MigrateAsync brings the schema up, and DisposeAsync
 * deletes the base.
 */
using Microsoft.EntityFrameworkCore;
using VelvoRix.Data;
using VelvoRix.Data.Postgres;

namespace VelvoRix.Tests.Data;

/// <summary>Тест на серверной базе: без VELVORIX_TEST_PG пропускается.</summary>
public sealed class PgFactAttribute : FactAttribute
{
    public PgFactAttribute()
    {
        // xUnit skips a fact whenever Skip is non-null, so the check runs when the attribute is
        // built.
        if (TestBase.PgServer is null)
            Skip = "VELVORIX_TEST_PG не задан: сервера PostgreSQL нет.";
    }
}

/// <summary>Новая пустая база (файл SQLite или база на сервере PostgreSQL); удаляется после теста.</summary>
public sealed class TestBase(DbContextOptions<AppDbContext> options) : IAsyncDisposable
{
    public static string? PgServer => Environment.GetEnvironmentVariable("VELVORIX_TEST_PG");

    public static TestBase Sqlite() => new(new DbContextOptionsBuilder<AppDbContext>()
        .UseSqlite($"Data Source={Path.Combine(Path.GetTempPath(), $"velvorix-{Guid.NewGuid():N}.db")};Pooling=False").Options);

    public static TestBase Postgres()
    {
        var options = new DbContextOptionsBuilder<AppDbContext>();
        // The database name is appended to the server settings; this is only reached from PgFact
        // tests, where PgServer is set.
        options.UsePostgres($"{PgServer};Database=velvorix_test_{Guid.NewGuid():N}");
        return new(options.Options);
    }

    public AppDbContext Open() => new(options);

    /// <summary>Поднимает базу миграциями.</summary>
    public async Task<TestBase> MigrateAsync()
    {
        await using var db = Open();
        await db.Database.MigrateAsync();
        // Returning this lets creation and migration chain into one await.
        return this;
    }

    public async ValueTask DisposeAsync()
    {
        await using var db = Open();
        await db.Database.EnsureDeletedAsync();
    }
}
