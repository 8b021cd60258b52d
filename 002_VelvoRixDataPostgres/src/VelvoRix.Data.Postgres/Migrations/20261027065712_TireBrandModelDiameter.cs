/*
 * Reshapes the TireStorages table by renaming the Tires and Radius columns to TireModel and
 * Diameter and adding a nullable text TireBrand column; Down reverses each step.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace VelvoRix.Data.Postgres.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261027065712_TireBrandModelDiameter")]
    /// <inheritdoc />
    public partial class TireBrandModelDiameter : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Arguments are column, table and new name in that order; a rename rather than
            // drop-and-add keeps existing row values.
            migrationBuilder.RenameColumn("Tires", "TireStorages", "TireModel");

            migrationBuilder.RenameColumn("Radius", "TireStorages", "Diameter");

            // Nullable, so existing rows get null without needing a default.
            migrationBuilder.AddColumn<string>(
                name: "TireBrand",
                table: "TireStorages",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any brand values stored since Up ran are lost when this column is dropped.
            migrationBuilder.DropColumn(
                name: "TireBrand",
                table: "TireStorages");

            migrationBuilder.RenameColumn("TireModel", "TireStorages", "Tires");

            migrationBuilder.RenameColumn("Diameter", "TireStorages", "Radius");
        }
    }
}
