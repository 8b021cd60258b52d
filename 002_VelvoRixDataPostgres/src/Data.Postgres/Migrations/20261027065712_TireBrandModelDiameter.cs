using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace VelvoRix.Data.Postgres.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261027065712_TireBrandModelDiameter")]
public partial class TireBrandModelDiameter : Migration
{
}
