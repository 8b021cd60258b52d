/*
 * Reverting this migration drops the TireStorages table from the PostgreSQL schema.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace VelvoRix.Data.Postgres.Migrations
{
    public partial class TireStorage : Migration
    {
        
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also deletes every row stored in it, so rolling back loses that
            // data.
            migrationBuilder.DropTable(
                name: "TireStorages");
        }
    }
}
