/*
 * Adds a nullable cantidad_minima decimal column to lanverex.venta_lista_precios when applied and
 * removes it on rollback, with EF Core choosing Up or Down by migration direction.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261203222244_PrecioPorCantidad")]
    public partial class PrecioPorCantidad : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, existing rows get null with no default needed; numeric(18,3) holds
            // three decimals and up to fifteen integer digits, so 1.250 fits.
            migrationBuilder.AddColumn<decimal>(
                name: "cantidad_minima",
                schema: "lanverex",
                table: "venta_lista_precios",
                type: "numeric(18,3)",
                precision: 18,
                scale: 3,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every value stored in it since Up ran.
            migrationBuilder.DropColumn(
                name: "cantidad_minima",
                schema: "lanverex",
                table: "venta_lista_precios");
        }
    }
}
