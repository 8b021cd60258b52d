/*
 * Declares an Entity Framework Core migration whose attributes bind it to AppDbContext under a
 * fixed migration id.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace VelvoRix.Data.Postgres.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261112083929_IssuedDocuments")]
    public partial class IssuedDocuments : Migration
    {
        /// <summary>
        /// Entity Framework Core can create the migration through this empty parameterless
        /// constructor.
        /// </summary>
        public IssuedDocuments()
        {
        }
    }
}
