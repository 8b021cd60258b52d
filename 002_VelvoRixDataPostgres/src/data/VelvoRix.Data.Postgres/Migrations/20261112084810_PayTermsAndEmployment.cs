using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelvoRix.Data.Postgres.Migrations
{
    /// <inheritdoc />
    public partial class PayTermsAndEmployment : Migration
    {
    }
}
