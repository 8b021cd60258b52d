using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelvoRix.Data.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261028120612_PhonesPerPcSharedPhotos")]
public partial class PhonesPerPcSharedPhotos : Migration
{
}
