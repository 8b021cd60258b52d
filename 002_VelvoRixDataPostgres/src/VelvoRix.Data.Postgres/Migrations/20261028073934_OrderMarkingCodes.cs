/*
 * Adds a nullable text column, MarkingCodes, to the WorkOrderParts table when applied, and removes
 * it on rollback.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace VelvoRix.Data.Postgres.Migrations
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261028073934_OrderMarkingCodes")]
    public partial class OrderMarkingCodes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, the column needs no default value, so existing rows simply hold
            // NULL.
            migrationBuilder.AddColumn<string>(name: "MarkingCodes", table: "WorkOrderParts", type: "text", nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes any marking codes stored since Up ran.
            migrationBuilder.DropColumn(name: "MarkingCodes", table: "WorkOrderParts");
        }
    }
}
