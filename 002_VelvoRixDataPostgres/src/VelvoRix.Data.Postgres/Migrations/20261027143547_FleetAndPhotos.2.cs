using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelvoRix.Data.Postgres.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261027143547_FleetAndPhotos")]
public partial class FleetAndPhotos : Migration
{
}
