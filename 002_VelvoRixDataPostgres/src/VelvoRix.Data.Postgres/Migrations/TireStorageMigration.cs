/*
 * Declares the TireStorage Entity Framework Core migration with only an empty parameterless
 * constructor.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace VelvoRix.Data.Postgres.Migrations
{
    public partial class TireStorage : Migration
    {
        public TireStorage()
        {
        }
    }
}
