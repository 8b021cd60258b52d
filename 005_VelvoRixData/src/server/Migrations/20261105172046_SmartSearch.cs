/*
 * Reverts an Entity Framework Core migration by dropping the ClientPhrases and SearchChoices
 * tables when the schema is rolled back.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelvoRix.Data.Migrations
{
    /// <inheritdoc />
    public partial class SmartSearch : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ClientPhrases");

            // Dropping a table deletes every row it holds.
            migrationBuilder.DropTable(
                name: "SearchChoices");
        }
    }
}
