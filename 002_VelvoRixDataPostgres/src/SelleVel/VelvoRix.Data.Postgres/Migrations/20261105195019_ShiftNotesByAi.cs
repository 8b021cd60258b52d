/*
 * Declares an Entity Framework Core migration class with an empty parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelvoRix.Data.Postgres.Migrations
{
    public partial class ShiftNotesByAi : Migration
    {
        public ShiftNotesByAi()
        {
        }
    }
}
