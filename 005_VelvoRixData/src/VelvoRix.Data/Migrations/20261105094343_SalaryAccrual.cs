/*
 * Adds two columns to the Positions table and removes them on rollback, with Down reversing
 * exactly what Up adds.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace VelvoRix.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261105094343_SalaryAccrual")]
    public partial class SalaryAccrual : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable, so rows already in the table need a value: each gets 0 when the column
            // is added.
            migrationBuilder.AddColumn<int>("SalaryAccrual", "Positions", "INTEGER", nullable: false, defaultValue: 0);

            // Nullable with no default, so existing rows hold null here.
            migrationBuilder.AddColumn<long>("ShiftPay", "Positions", "INTEGER", nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any values stored in these columns.
            migrationBuilder.DropColumn("SalaryAccrual", "Positions");

            migrationBuilder.DropColumn("ShiftPay", "Positions");
        }
    }
}
