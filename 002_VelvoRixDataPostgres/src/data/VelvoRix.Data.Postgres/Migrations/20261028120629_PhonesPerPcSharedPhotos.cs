using VelvoRix.Data.Postgres;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelvoRix.Data.Postgres.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261028120629_PhonesPerPcSharedPhotos")]
    public partial class PhonesPerPcSharedPhotos : Migration
    {
    }
}
