using VelvoRix.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
#nullable disable

namespace VelvoRix.Data.Migrations
{
    public partial class SalaryByPeriod : Migration
    {
    }
}
