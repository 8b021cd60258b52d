/*
 * Adds a nullable text column for marking codes to the WorkOrderParts table and drops it on
 * rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelvoRix.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20261028073919_OrderMarkingCodes")]
public partial class OrderMarkingCodes : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Being nullable, the column needs no default value, because existing rows simply get
        // NULL.
        migrationBuilder.AddColumn<string>(
            name: "MarkingCodes",
            table: "WorkOrderParts",
            type: "TEXT",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back deletes any marking codes already stored.
        migrationBuilder.DropColumn(
            name: "MarkingCodes",
            table: "WorkOrderParts");
    }
}
