/*
 * Adds seven indexes across sales, restaurant order and inventory tables in the lanverex schema,
 * and replaces the single-column estado index on restaurante_pedido with a composite one. Entity
 * Framework Core's migration runner applies Up and Down. Down undoes Up exactly: it drops every
 * index Up creates and recreates the one Up dropped, so both lists must be edited together.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(LanverexDbContext))]
[Migration("20261208164400_IndicesDeVelocidad")]
public partial class IndicesDeVelocidad : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The old estado index can go because the composite index created below leads with estado,
        // so queries that filter on estado alone can still use it.
        migrationBuilder.DropIndex(
            name: "ix_restaurante_pedido_estado",
            schema: "lanverex",
            table: "restaurante_pedido");

        // Column order matters here: the index serves lookups by cliente_id, optionally narrowed
        // or sorted by emitido_utc, but not filters on emitido_utc alone.
        migrationBuilder.CreateIndex(
            name: "ix_venta_cliente_id_emitido_utc",
            schema: "lanverex",
            table: "venta",
            columns: ["cliente_id", "emitido_utc"]);

        // The filter is raw SQL handed to the database provider, so it must use the stored column
        // name; rows with a null pedido_mesa_id are left out of the index, keeping it smaller.
        migrationBuilder.CreateIndex(
            name: "ix_venta_pedido_mesa_id",
            schema: "lanverex",
            table: "venta",
            column: "pedido_mesa_id",
            filter: "pedido_mesa_id IS NOT NULL");

        // Uses the same partial-index pattern as above, covering only order items that carry a
        // sale payment id.
        migrationBuilder.CreateIndex(
            name: "ix_restaurante_pedido_item_venta_pago_id",
            schema: "lanverex",
            table: "restaurante_pedido_item",
            column: "venta_pago_id",
            filter: "venta_pago_id IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "ix_restaurante_pedido_estado_cerrado_utc",
            schema: "lanverex",
            table: "restaurante_pedido",
            columns: ["estado", "cerrado_utc"]);

        migrationBuilder.CreateIndex(
            name: "ix_inventario_traslado_linea_producto_id",
            schema: "lanverex",
            table: "inventario_traslado_linea",
            column: "producto_id");

        migrationBuilder.CreateIndex(
            name: "ix_inventario_movimiento_documento_id",
            schema: "lanverex",
            table: "inventario_movimiento",
            column: "documento_id");

        migrationBuilder.CreateIndex(
            name: "ix_inventario_movimiento_ocurrido_utc",
            schema: "lanverex",
            table: "inventario_movimiento",
            column: "ocurrido_utc");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropIndex(
            name: "ix_venta_cliente_id_emitido_utc",
            schema: "lanverex",
            table: "venta");

        migrationBuilder.DropIndex(
            name: "ix_venta_pedido_mesa_id",
            schema: "lanverex",
            table: "venta");

        migrationBuilder.DropIndex(
            name: "ix_restaurante_pedido_item_venta_pago_id",
            schema: "lanverex",
            table: "restaurante_pedido_item");

        migrationBuilder.DropIndex(
            name: "ix_restaurante_pedido_estado_cerrado_utc",
            schema: "lanverex",
            table: "restaurante_pedido");

        migrationBuilder.DropIndex(
            name: "ix_inventario_traslado_linea_producto_id",
            schema: "lanverex",
            table: "inventario_traslado_linea");

        migrationBuilder.DropIndex(
            name: "ix_inventario_movimiento_documento_id",
            schema: "lanverex",
            table: "inventario_movimiento");

        migrationBuilder.DropIndex(
            name: "ix_inventario_movimiento_ocurrido_utc",
            schema: "lanverex",
            table: "inventario_movimiento");

        // Recreating this index restores the schema Up started from; its name differs from the
        // composite index, so the order of steps here does not come from a name clash.
        migrationBuilder.CreateIndex(
            name: "ix_restaurante_pedido_estado",
            schema: "lanverex",
            table: "restaurante_pedido",
            column: "estado");
    }
}
