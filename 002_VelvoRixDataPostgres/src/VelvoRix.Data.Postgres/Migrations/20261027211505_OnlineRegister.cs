/*
 * Declares a partial Entity Framework Core migration class with an empty public constructor.
 */
namespace VelvoRix.Data.Postgres.Migrations;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

public partial class OnlineRegister : Migration
{
    /// <summary>
    /// The body is empty; only the base constructor runs.
    /// </summary>
    public OnlineRegister()
    {
    }
}
