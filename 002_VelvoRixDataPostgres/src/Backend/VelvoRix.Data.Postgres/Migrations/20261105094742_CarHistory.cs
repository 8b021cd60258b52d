/*
 * Rolls the schema back by dropping the CarMaintenanceMarks, RecommendationMarks and
 * MaintenanceItems tables, in that order, when Entity Framework Core reverts this migration; their
 * rows are removed along with them.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelvoRix.Data.Postgres.Migrations
{
    /// <inheritdoc />
    public partial class CarHistory : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "CarMaintenanceMarks");

            migrationBuilder.DropTable(
                name: "RecommendationMarks");

            migrationBuilder.DropTable(
                name: "MaintenanceItems");
        }
    }
}
