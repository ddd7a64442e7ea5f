/*
 * Adds two non-nullable columns, admite_mitades (boolean) and cobro_mitades (integer), to
 * lanverex.restaurante_modificador_grupo, and Down drops both again. Existing rows get the
 * defaults false and 1.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261204080610_MitadYMitad")]
    public partial class MitadYMitad : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Without a default, adding a NOT NULL column to a table that already has rows would
            // fail. The default fills those rows with false.
            migrationBuilder.AddColumn<bool>(
                name: "admite_mitades",
                schema: "lanverex",
                table: "restaurante_modificador_grupo",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Existing rows receive 1 here rather than 0, the usual integer default.
            migrationBuilder.AddColumn<int>(
                name: "cobro_mitades",
                schema: "lanverex",
                table: "restaurante_modificador_grupo",
                type: "integer",
                nullable: false,
                defaultValue: 1);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored values. Running Up again brings back only the defaults.
            migrationBuilder.DropColumn(
                name: "admite_mitades",
                schema: "lanverex",
                table: "restaurante_modificador_grupo");

            // Neither column depends on the other, so the two drops can run in either order.
            migrationBuilder.DropColumn(
                name: "cobro_mitades",
                schema: "lanverex",
                table: "restaurante_modificador_grupo");
        }
    }
}
