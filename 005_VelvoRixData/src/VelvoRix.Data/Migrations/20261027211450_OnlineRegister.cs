using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace VelvoRix.Data.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261027211450_OnlineRegister")]
public partial class OnlineRegister : Migration
{
}
