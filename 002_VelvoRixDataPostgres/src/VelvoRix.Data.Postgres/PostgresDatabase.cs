/*
 * Configures Entity Framework Core options for PostgreSQL through Npgsql, using the given
 * connection string.
 */
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Data.Postgres;

public static class PostgresDatabase
{
    /// <summary>
    /// Migrations are looked up in this assembly rather than in the DbContext's own assembly.
    /// </summary>
    public static DbContextOptionsBuilder UsePostgres(this DbContextOptionsBuilder options, string connectionString)
        => options.UseNpgsql(connectionString, npgsql =>
            npgsql.MigrationsAssembly(typeof(PostgresDatabase).Assembly.GetName().Name!));
}
