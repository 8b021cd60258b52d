using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelvoRix.Data.Migrations
{
    /// <inheritdoc />
    public partial class TireBrandModelDiameter : Migration
    {
    }
}
