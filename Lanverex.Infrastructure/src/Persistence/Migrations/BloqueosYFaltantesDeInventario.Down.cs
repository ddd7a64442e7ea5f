/*
 * Rolls back a schema migration in the lanverex schema by dropping the inventario_faltante table,
 * four indexes and two count-line columns, then rebuilding the nomina_pago linea_id index.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class BloqueosYFaltantesDeInventario : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes its rows as well, so a rollback discards every shortage
            // record stored there.
            migrationBuilder.DropTable(
                name: "inventario_faltante",
                schema: "lanverex");

            // This index has to be removed first because the same name is recreated at the end of
            // the method, and two indexes cannot share a name.
            migrationBuilder.DropIndex(
                name: "ix_nomina_pago_linea_id",
                schema: "lanverex",
                table: "nomina_pago");

            migrationBuilder.DropIndex(
                name: "ix_nomina_liquidacion_tipo_anio_mes_quincena",
                schema: "lanverex",
                table: "nomina_liquidacion");

            migrationBuilder.DropIndex(
                name: "ix_inventario_conteo_bodega_id",
                schema: "lanverex",
                table: "inventario_conteo");

            migrationBuilder.DropIndex(
                name: "ix_compra_proveedor_id_factura_referencia",
                schema: "lanverex",
                table: "compra");

            // Dropping contado_utc and esperado_al_contar deletes their stored values for every
            // count line.
            migrationBuilder.DropColumn(
                name: "contado_utc",
                schema: "lanverex",
                table: "inventario_conteo_linea");

            migrationBuilder.DropColumn(
                name: "esperado_al_contar",
                schema: "lanverex",
                table: "inventario_conteo_linea");
            // With no unique argument, CreateIndex builds a non-unique index, so nomina_pago
            // accepts duplicate linea_id values.
            migrationBuilder.CreateIndex(
                name: "ix_nomina_pago_linea_id",
                schema: "lanverex",
                table: "nomina_pago",
                column: "linea_id");
        }
    }
}
