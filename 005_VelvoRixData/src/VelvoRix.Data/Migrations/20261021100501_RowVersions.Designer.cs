using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelvoRix.Data.Migrations;

public partial class RowVersions : Migration
{
}
