using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using VelvoRix.Data.Postgres;

#nullable disable

namespace VelvoRix.Data.Postgres.Migrations
{
    public partial class SmartSearch : Migration
    {

    }
}
