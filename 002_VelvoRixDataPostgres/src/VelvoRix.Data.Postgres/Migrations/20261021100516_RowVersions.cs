/*
 * Adds a non-nullable integer column named Version to 36 tables, and removes it from the same
 * tables on rollback. The DbContext attribute ties this migration to AppDbContext. The Migration
 * attribute gives the identifier that EF Core sorts migrations by and records in its history table
 * once Up has run. Up and Down name the same tables in the same order, so applying and then
 * reverting leaves those tables with no Version column. Any values written to Version in between
 * are lost.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace VelvoRix.Data.Postgres.Migrations;

/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20261021100516_RowVersions")]
public partial class RowVersions : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The arguments are the column name, the table, and the PostgreSQL store type. The 4-byte
        // "integer" type maps to C# int and holds values up to 2,147,483,647. Because the column
        // is NOT NULL, PostgreSQL can only add it to a table that already has rows if a default is
        // given. With defaultValue 0, every existing WriteOffs row reads Version 0 afterwards. The
        // DEFAULT 0 also stays on the column, so a later insert that leaves Version out stores 0
        // as well.
        migrationBuilder.AddColumn<int>("Version", "WriteOffs", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "Works", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "WorkPackages", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "WorkOrderWorks", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "WorkOrders", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "WorkOrderParts", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "WorkOrderExecutors", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "WorkGroups", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "WorkGroupDefaultExecutors", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "WorkDefaultExecutors", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "Units", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "Suppliers", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "SupplierReturns", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "Receipts", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "Products", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "ProductGroups", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "Posts", "integer", nullable: false, defaultValue: 0);
        // Each call becomes its own ALTER TABLE statement, so the named table must already exist
        // and must not yet have a Version column. EF Core runs a migration's commands in one
        // transaction, and PostgreSQL DDL is transactional. If any one call fails, for example on
        // Positions, none of the 36 columns stay added.
        migrationBuilder.AddColumn<int>("Version", "Positions", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "PhoneDevices", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "Payments", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "Organizations", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "MarkupRules", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "Inventories", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "ExpenseCategories", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "Employees", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "Clients", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "CashShifts", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "CashOperations", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "CashDifferenceReviews", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "CashAccounts", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "Cars", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "CarOwnerships", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "CarModels", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "CarMakes", "integer", nullable: false, defaultValue: 0);
        migrationBuilder.AddColumn<int>("Version", "Batches", "integer", nullable: false, defaultValue: 0);
        // This is the last of the 36 AddColumn calls. Every call uses the same name, type,
        // nullability and default, so all listed tables end up with an identical Version column.
        migrationBuilder.AddColumn<int>("Version", "Appointments", "integer", nullable: false, defaultValue: 0);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // DropColumn removes the column together with its stored values. Running Down and then Up
        // again does not restore the earlier numbers: every row in these tables starts over at 0.
        migrationBuilder.DropColumn("Version", "WriteOffs");

        migrationBuilder.DropColumn("Version", "Works");

        migrationBuilder.DropColumn("Version", "WorkPackages");

        migrationBuilder.DropColumn("Version", "WorkOrderWorks");

        migrationBuilder.DropColumn("Version", "WorkOrders");

        migrationBuilder.DropColumn("Version", "WorkOrderParts");

        migrationBuilder.DropColumn("Version", "WorkOrderExecutors");

        migrationBuilder.DropColumn("Version", "WorkGroups");

        migrationBuilder.DropColumn("Version", "WorkGroupDefaultExecutors");

        migrationBuilder.DropColumn("Version", "WorkDefaultExecutors");

        migrationBuilder.DropColumn("Version", "Units");

        migrationBuilder.DropColumn("Version", "Suppliers");

        migrationBuilder.DropColumn("Version", "SupplierReturns");

        migrationBuilder.DropColumn("Version", "Receipts");

        migrationBuilder.DropColumn("Version", "Products");

        migrationBuilder.DropColumn("Version", "ProductGroups");

        migrationBuilder.DropColumn("Version", "Posts");

        migrationBuilder.DropColumn("Version", "Positions");

        migrationBuilder.DropColumn("Version", "PhoneDevices");

        migrationBuilder.DropColumn("Version", "Payments");

        migrationBuilder.DropColumn("Version", "Organizations");

        migrationBuilder.DropColumn("Version", "MarkupRules");

        migrationBuilder.DropColumn("Version", "Inventories");

        migrationBuilder.DropColumn("Version", "ExpenseCategories");

        migrationBuilder.DropColumn("Version", "Employees");

        migrationBuilder.DropColumn("Version", "Clients");

        migrationBuilder.DropColumn("Version", "CashShifts");

        migrationBuilder.DropColumn("Version", "CashOperations");

        migrationBuilder.DropColumn("Version", "CashDifferenceReviews");

        migrationBuilder.DropColumn("Version", "CashAccounts");

        migrationBuilder.DropColumn("Version", "Cars");

        migrationBuilder.DropColumn("Version", "CarOwnerships");

        migrationBuilder.DropColumn("Version", "CarModels");

        migrationBuilder.DropColumn("Version", "CarMakes");

        migrationBuilder.DropColumn("Version", "Batches");

        // Appointments is dropped last, mirroring its place at the end of Up. After this call, no
        // table that Up touched has a Version column left.
        migrationBuilder.DropColumn("Version", "Appointments");
    }
}
