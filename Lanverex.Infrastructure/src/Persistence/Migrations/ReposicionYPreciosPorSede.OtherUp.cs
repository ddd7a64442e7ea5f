/*
 * Extends the per-site stock rows with minimum and maximum stock levels, then creates a table that
 * stores one price for each product presentation in each price list.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class ReposicionYPreciosPorSede : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both new stock columns are non-nullable with a default of 0, so every existing stock
            // row gets 0 for its minimum and its maximum when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "stock_minimo",
                table: "inventario_stock_sede",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "stock_maximo",
                table: "inventario_stock_sede",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // The numeric(18,4) type keeps up to 14 integer digits and 4 decimal places per price.
            migrationBuilder.CreateTable(
                name: "inventario_presentacion_precio",
                schema: "lanverex",
                columns: table => new
                {
                    presentacion_id = table.Column<int>(type: "integer", nullable: false),
                    lista_precios_id = table.Column<int>(type: "integer", nullable: false),
                    precio = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows at most one price per list and presentation pair,
                    // so inserting a duplicate pair fails. The key lists lista_precios_id first.
                    table.PrimaryKey("pk_inventario_presentacion_precio", x => new { x.lista_precios_id, x.presentacion_id });
                    // Both foreign keys cascade, so deleting a price list or a presentation
                    // deletes its price rows.
                    table.ForeignKey(
                        name: "fk_inventario_presentacion_precio_lista_precios_id",
                        column: x => x.lista_precios_id,
                        principalSchema: "lanverex",
                        principalTable: "venta_lista_precios",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "fk_inventario_presentacion_precio_presentacion_id",
                        column: x => x.presentacion_id,
                        principalSchema: "lanverex",
                        principalTable: "inventario_producto_presentacion",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
