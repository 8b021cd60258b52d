using VelvoRix.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace VelvoRix.Data.Postgres.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261112105219_Grants")]
public partial class Grants : Migration
{
}
