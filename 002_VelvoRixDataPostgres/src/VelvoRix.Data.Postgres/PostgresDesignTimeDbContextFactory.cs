using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace VelvoRix.Data.Postgres;

/// <summary>
/// Fábrica em tempo de design para migrations com PostgreSQL.
/// Usada apenas pelo <c>dotnet ef migrations add</c>; não é chamada em runtime.
/// </summary>
public sealed class PostgresDesignTimeDbContextFactory : IDesignTimeDbContextFactory<AppDbContext>
{
    public AppDbContext CreateDbContext(string[] args)
    {
        var builder = new DbContextOptionsBuilder<AppDbContext>();
        // Goes through UsePostgres so design-time migrations land in this assembly, as at runtime.
        builder.UsePostgres("Host=localhost;Database=velvorix_design");
        // AppDbContext must accept null for its other three arguments here.
        return new AppDbContext(builder.Options, null, null, null);
    }
}
