/*
 * Undoes a schema change for fleet work by removing the links from WorkOrders to fleet contracts
 * and documents, dropping the FleetDocuments, OrderPhotos and FleetContracts tables, and then the
 * index and column for each link.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace VelvoRix.Data.Migrations
{
    /// <inheritdoc />
    public partial class FleetAndPhotos : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both foreign keys are dropped first, because a table cannot be dropped while a
            // constraint in WorkOrders still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_WorkOrders_FleetContracts_ContractId",
                table: "WorkOrders");

            migrationBuilder.DropForeignKey(
                name: "FK_WorkOrders_FleetDocuments_FleetDocumentId",
                table: "WorkOrders");

            migrationBuilder.DropTable(
                name: "FleetDocuments");

            migrationBuilder.DropTable(
                name: "OrderPhotos");

            migrationBuilder.DropTable(
                name: "FleetContracts");

            // Each index goes before its column, since providers such as SQL Server refuse to drop
            // an indexed column.
            migrationBuilder.DropIndex(
                name: "IX_WorkOrders_ContractId",
                table: "WorkOrders");

            migrationBuilder.DropIndex(
                name: "IX_WorkOrders_FleetDocumentId",
                table: "WorkOrders");

            migrationBuilder.DropColumn(
                name: "ContractId",
                table: "WorkOrders");

            migrationBuilder.DropColumn(
                name: "FleetDocumentId",
                table: "WorkOrders");
        }
    }
}
