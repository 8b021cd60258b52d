using VelvoRix.Data.Postgres;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Предпочитайте использование jagged-массивов многомерным массивам

namespace VelvoRix.Data.Postgres.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261105094359_SalaryAccrual")]
    public partial class SalaryAccrual : Migration
    {
    }
}
