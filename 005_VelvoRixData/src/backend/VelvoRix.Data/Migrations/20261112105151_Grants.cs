using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace VelvoRix.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261112105151_Grants")]
    /// <inheritdoc />
    public partial class Grants : Migration
    {
    }
}
