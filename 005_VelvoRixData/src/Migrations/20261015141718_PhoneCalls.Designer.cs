using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace VelvoRix.Data.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261015141718_PhoneCalls")]
public partial class PhoneCalls : Migration
{
    public PhoneCalls()
    {
    }
}
