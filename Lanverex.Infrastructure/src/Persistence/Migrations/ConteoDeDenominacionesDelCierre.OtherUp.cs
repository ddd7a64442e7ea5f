/*
 * Applying this EF Core migration adds a nullable jsonb column, CapturedCountJson, to the
 * CajaCierres table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261208195036_ConteoDeDenominacionesDelCierre")]
    public partial class ConteoDeDenominacionesDelCierre : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing CajaCierres rows stay valid and hold null instead of needing a
            // default; jsonb is a PostgreSQL column type.
            migrationBuilder.AddColumn<string>(
                name: "CapturedCountJson",
                table: "CajaCierres",
                type: "jsonb",
                nullable: true);
        }
    }
}
