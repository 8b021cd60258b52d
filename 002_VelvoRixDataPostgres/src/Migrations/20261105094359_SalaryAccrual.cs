/*
 * EF Core migration that adds two columns to the Positions table in Up and drops them again in
 * Down.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelvoRix.Data.Postgres.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261105094359_SalaryAccrual")]
    public partial class SalaryAccrual : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so defaultValue 0 fills it for existing Positions rows
            // when it is added.
            migrationBuilder.AddColumn<int>(
                name: "SalaryAccrual",
                table: "Positions",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Nullable bigint, so existing rows simply hold null and no default is needed.
            migrationBuilder.AddColumn<long>(
                name: "ShiftPay",
                table: "Positions",
                type: "bigint",
                nullable: true);
        }

        /// <summary>
        /// Dropping both columns reverses Up and discards any values stored in them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "SalaryAccrual",
                table: "Positions");

            migrationBuilder.DropColumn(
                name: "ShiftPay",
                table: "Positions");
        }
    }
}
