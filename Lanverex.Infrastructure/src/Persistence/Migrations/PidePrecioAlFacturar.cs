/*
 * Schema migration that adds a required boolean column pide_precio to
 * lanverex.inventario_producto, and drops it again on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261205150638_PidePrecioAlFacturar")]
    public partial class PidePrecioAlFacturar : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default lets rows already in the table meet the non-null rule, so each existing
            // product starts with false.
            migrationBuilder.AddColumn<bool>(
                name: "pide_precio",
                schema: "lanverex",
                table: "inventario_producto",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Undoes Up, and any values stored in the column are lost.
            migrationBuilder.DropColumn(
                name: "pide_precio",
                schema: "lanverex",
                table: "inventario_producto");
        }
    }
}
