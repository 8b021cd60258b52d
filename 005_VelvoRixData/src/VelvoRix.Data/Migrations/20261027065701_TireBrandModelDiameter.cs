/*
 * Adjusts the TireStorages table as an EF Core migration. Up renames the Tires and Radius columns
 * and adds a text TireBrand column. Down undoes each of those steps in reverse.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelvoRix.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261027065701_TireBrandModelDiameter")]
    public partial class TireBrandModelDiameter : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.RenameColumn(
                name: "Tires",
                table: "TireStorages",
                newName: "TireModel");

            // A rename only changes the column name, so existing Radius values carry over into
            // Diameter unchanged.
            migrationBuilder.RenameColumn(
                name: "Radius",
                table: "TireStorages",
                newName: "Diameter");

            // Because the column is nullable, existing rows simply get null and no default value
            // is needed.
            migrationBuilder.AddColumn<string>(
                name: "TireBrand",
                table: "TireStorages",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping TireBrand discards any brand values stored since Up ran; the renames that
            // follow keep their data.
            migrationBuilder.DropColumn(
                name: "TireBrand",
                table: "TireStorages");

            migrationBuilder.RenameColumn(
                name: "TireModel",
                table: "TireStorages",
                newName: "Tires");

            migrationBuilder.RenameColumn(
                name: "Diameter",
                table: "TireStorages",
                newName: "Radius");
        }
    }
}
