/*
 * Schema migration that adds a Salary column to Users and three money columns to
 * ApplicationSettings, each a non-nullable REAL whose existing rows are filled in with 0.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelvoRix.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261013142712_MoneyAndSalary")]
    public partial class MoneyAndSalary : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, rows already in Users need a value when it is
            // added, and they get the default of 0.
            migrationBuilder.AddColumn<float>(
                name: "Salary",
                table: "Users",
                type: "REAL",
                nullable: false,
                defaultValue: 0f);

            // ApplicationSettings gains three columns of the same shape, and each starts at 0 for
            // rows that already exist.
            migrationBuilder.AddColumn<float>(
                name: "PublishingDiscount",
                table: "ApplicationSettings",
                type: "REAL",
                nullable: false,
                defaultValue: 0f);

            migrationBuilder.AddColumn<float>(
                name: "PublishingSalary",
                table: "ApplicationSettings",
                type: "REAL",
                nullable: false,
                defaultValue: 0f);

            migrationBuilder.AddColumn<float>(
                name: "SearchSalary",
                table: "ApplicationSettings",
                type: "REAL",
                nullable: false,
                defaultValue: 0f);
        }
    }
}
