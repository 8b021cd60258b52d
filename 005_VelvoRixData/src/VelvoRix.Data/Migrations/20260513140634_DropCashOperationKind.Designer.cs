using VelvoRix.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace VelvoRix.Data.Migrations
{
    public partial class MoneyAndSalary : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_CashOperations_CashShifts_CashShiftId",
                table: "CashOperations");

            migrationBuilder.DropForeignKey(
                name: "FK_CashOperations_Employees_EmployeeId",
                table: "CashOperations");

            migrationBuilder.DropForeignKey(
                name: "FK_CashOperations_ExpenseCategories_ExpenseCategoryId",
                table: "CashOperations");

            migrationBuilder.DropTable(
                name: "CashShifts");

            migrationBuilder.DropTable(
                name: "ExpenseCategories");

            migrationBuilder.DropTable(
                name: "SalaryAdjustments");

            migrationBuilder.DropTable(
                name: "SalaryLines");

            migrationBuilder.DropTable(
                name: "SalarySheets");

            migrationBuilder.DropTable(
                name: "SalaryMonths");

            migrationBuilder.DropIndex(
                name: "IX_CashOperations_CashShiftId",
                table: "CashOperations");

            migrationBuilder.DropIndex(
                name: "IX_CashOperations_EmployeeId",
                table: "CashOperations");

            migrationBuilder.DropIndex(
                name: "IX_CashOperations_ExpenseCategoryId",
                table: "CashOperations");

            migrationBuilder.DropIndex(
                name: "IX_CashOperations_PairId",
                table: "CashOperations");

            migrationBuilder.DropColumn(
                name: "Kind",
                table: "Payments");

            migrationBuilder.DropColumn(
                name: "CashShiftId",
                table: "CashOperations");

            migrationBuilder.DropColumn(
                name: "EmployeeId",
                table: "CashOperations");

            migrationBuilder.DropColumn(
                name: "ExpenseCategoryId",
                table: "CashOperations");

            migrationBuilder.DropColumn(
                name: "PairId",
                table: "CashOperations");

            migrationBuilder.AlterColumn<int>(
                name: "CashAccountId",
                table: "Payments",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "INTEGER",
                oldNullable: true);
        }
    }
}
