#pragma warning disable CS1591

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace VelvoRix.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261112084746_PayTermsAndEmployment")]
    public partial class PayTermsAndEmployment : Migration
    {
    }
}
