/*
 * Migration step that deletes four salary tables, along with all their rows, and adds an optional
 * revenue plan figure to positions.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelvoRix.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261013161305_SalaryByPeriod")]
    public partial class SalaryByPeriod : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "SalaryAdjustments");

            migrationBuilder.DropTable(
                name: "SalaryLines");

            migrationBuilder.DropTable(
                name: "SalarySheets");

            migrationBuilder.DropTable(
                name: "SalaryMonths");

            // The column is nullable with no default, so existing Positions rows get NULL; the
            // long value is stored in an INTEGER column.
            migrationBuilder.AddColumn<long>(
                name: "RevenuePlan",
                table: "Positions",
                type: "INTEGER",
                nullable: true);
        }
    }
}
