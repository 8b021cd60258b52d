/*
 * Rolling back this migration drops the ClientPhrases and SearchChoices tables, and their stored
 * rows with them.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelvoRix.Data.Postgres.Migrations;

public partial class SmartSearch : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable("ClientPhrases");
        migrationBuilder.DropTable("SearchChoices");
    }
}
