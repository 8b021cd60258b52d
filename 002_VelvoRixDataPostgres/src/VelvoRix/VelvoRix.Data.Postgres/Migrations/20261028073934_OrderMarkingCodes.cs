using Microsoft.EntityFrameworkCore.Migrations;

namespace VelvoRix.Data.Postgres.Migrations
{
    public partial class OrderMarkingCodes : Migration
    {
    }
}
