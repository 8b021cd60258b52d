/*
 * Reverts the OnlineRegister migration on the Postgres schema of AppDbContext by removing the
 * FiscalChecks table, the Gtin index and the Gtin and Marking columns of Products, and the Inn
 * column of Employees.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using VelvoRix.Data.Postgres;

#nullable disable

namespace VelvoRix.Data.Postgres.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261027211505_OnlineRegister")]
    /// <inheritdoc />
    public partial class OnlineRegister : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards every fiscal check row it holds.
            migrationBuilder.DropTable(
                name: "FiscalChecks");

            // The index goes before the Gtin column: dropping the column would remove the index
            // with it, and this DropIndex would then fail on a missing index.
            migrationBuilder.DropIndex(
                name: "IX_Products_Gtin",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "Gtin",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "Marking",
                table: "Products");

            // Any Inn values stored on employees are lost.
            migrationBuilder.DropColumn(
                name: "Inn",
                table: "Employees");
        }
    }
}
