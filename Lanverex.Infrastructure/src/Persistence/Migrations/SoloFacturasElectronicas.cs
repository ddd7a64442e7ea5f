/*
 * EF Core migration that adds a required boolean column solo_electronica to
 * lanverex.facturacion_config and removes it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261208012644_SoloFacturasElectronicas")]
    public partial class SoloFacturasElectronicas : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills existing rows, so the NOT NULL column can be added to a
            // table that already holds data.
            migrationBuilder.AddColumn<bool>(
                name: "solo_electronica",
                schema: "lanverex",
                table: "facturacion_config",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any stored values are lost here, and reapplying Up sets every row back to false.
            migrationBuilder.DropColumn(
                name: "solo_electronica",
                schema: "lanverex",
                table: "facturacion_config");
        }
    }
}
