using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using VelvoRix.Data;

#nullable disable

namespace VelvoRix.Data.Postgres.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261027191226_PaymentReceipt")]
public partial class PaymentReceipt : Migration;
