using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace VelvoRix.Data;

/// <summary>
/// Design-time фабрика: EF Core tools (dotnet ef) не собирают host,
/// поэтому создают контекст отсюда, на SQLite-файле design-time.db.
/// </summary>
public sealed class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<AppDbContext>
{
    public AppDbContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite("Data Source=design-time.db").Options);
}
