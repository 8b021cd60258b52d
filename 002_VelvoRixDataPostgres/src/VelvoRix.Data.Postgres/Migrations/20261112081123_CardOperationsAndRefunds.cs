/*
 * Reverts this migration's schema change when Entity Framework Core rolls the database back,
 * dropping the CardOperations table and the RefundOfId column of Payments.
 */
using VelvoRix.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace VelvoRix.Data.Postgres.Migrations
{
    public partial class CardOperationsAndRefunds : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes all its rows, so a rollback loses every stored card
            // operation.
            migrationBuilder.DropTable(
                name: "CardOperations");

            // Removing the column discards the RefundOfId value held on every Payments row.
            migrationBuilder.DropColumn(
                name: "RefundOfId",
                table: "Payments");
        }
    }
}
