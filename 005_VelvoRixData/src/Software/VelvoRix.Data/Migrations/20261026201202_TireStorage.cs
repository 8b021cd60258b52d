/*
 * Rolling back this migration removes the TireStorages table from the database schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelvoRix.Data.Migrations
{
    /// <inheritdoc />
    public partial class TireStorage : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also deletes every row stored in it.
            migrationBuilder.DropTable(
                name: "TireStorages");
        }
    }
}
