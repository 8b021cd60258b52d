/*
 * An Entity Framework Core migration that adds a required integer column named Version to every
 * listed table, and removes it again on rollback. Up and Down loop over the same table list, so
 * each table gained is also dropped.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace VelvoRix.Data.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261021100501_RowVersions")]
public partial class RowVersions : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Down holds its own copy of this list, so any table added or removed here must change
        // there too.
        string[] tables =
        [
            "WriteOffs", "Works", "WorkPackages", "WorkOrderWorks", "WorkOrders",
            "WorkOrderParts", "WorkOrderExecutors", "WorkGroups", "WorkGroupDefaultExecutors",
            "WorkDefaultExecutors", "Units", "Suppliers", "SupplierReturns", "Receipts",
            "Products", "ProductGroups", "Posts", "Positions", "PhoneDevices", "Payments",
            "Organizations", "MarkupRules", "Inventories", "ExpenseCategories", "Employees",
            "Clients", "CashShifts", "CashOperations", "CashDifferenceReviews", "CashAccounts",
            "Cars", "CarOwnerships", "CarModels", "CarMakes", "Batches", "Appointments"
        ];
        // The column is non-nullable, so the default of 0 fills existing rows. Without it the
        // column could not be added to tables that already hold data.
        foreach (string t in tables)
            migrationBuilder.AddColumn<int>(
                name: "Version",
                table: t,
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // This must match the Up list, or a rollback leaves the column behind or tries to drop one
        // that was never added.
        string[] tables =
        [
            "WriteOffs", "Works", "WorkPackages", "WorkOrderWorks", "WorkOrders",
            "WorkOrderParts", "WorkOrderExecutors", "WorkGroups", "WorkGroupDefaultExecutors",
            "WorkDefaultExecutors", "Units", "Suppliers", "SupplierReturns", "Receipts",
            "Products", "ProductGroups", "Posts", "Positions", "PhoneDevices", "Payments",
            "Organizations", "MarkupRules", "Inventories", "ExpenseCategories", "Employees",
            "Clients", "CashShifts", "CashOperations", "CashDifferenceReviews", "CashAccounts",
            "Cars", "CarOwnerships", "CarModels", "CarMakes", "Batches", "Appointments"
        ];
        // Dropping the column discards every stored Version value, so a rollback followed by Up
        // starts each row at 0 again.
        foreach (string t in tables)
            migrationBuilder.DropColumn(name: "Version", table: t);
    }
}
