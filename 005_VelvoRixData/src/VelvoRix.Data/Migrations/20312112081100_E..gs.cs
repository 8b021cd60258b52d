/*
 * Rolls back the schema by dropping the CardOperations table and the RefundOfId column on
 * Payments.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelvoRix.Data.Migrations;

public partial class CardOperationsAndRefunds : Migration
{
    /// <summary>
    /// Entity Framework Core runs this when the migration is reverted.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "CardOperations");
        migrationBuilder.DropColumn(name: "RefundOfId", table: "Payments");
    }
}
