/*
 * Rolls the lanverex schema back from this migration by removing its currency and rate structures.
 * It drops the moneda, moneda_tasa and moneda_tipo_tasa tables. It then drops the primary keys of
 * caja_turno_denominacion and caja_turno_arqueo, removes the added columns from six tables, and
 * finally rebuilds those two keys on fewer columns. Data held in the dropped tables and columns is
 * lost; applying Up again restores the structure but not the data.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace Lanverex.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
public partial class MultimonedaYPaises : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The three tables go first, and their rows are discarded with them.
        migrationBuilder.DropTable(
            name: "moneda",
            schema: "lanverex");

        migrationBuilder.DropTable(
            name: "moneda_tasa",
            schema: "lanverex");

        migrationBuilder.DropTable(
            name: "moneda_tipo_tasa",
            schema: "lanverex");

        // Both keys are removed before any moneda column is dropped and are re-added only at the
        // end, after those columns are gone, so the restored keys never reference moneda.
        migrationBuilder.DropPrimaryKey(
            name: "pk_caja_turno_denominacion",
            table: "caja_turno_denominacion",
            schema: "lanverex");

        migrationBuilder.DropPrimaryKey(
            name: "pk_caja_turno_arqueo",
            table: "caja_turno_arqueo",
            schema: "lanverex");

        // Seven columns leave venta_pago, so the currency, rate and rate-type values recorded per
        // payment row are discarded.
        migrationBuilder.DropColumn(
            name: "cambio_moneda",
            table: "venta_pago",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "entregado_moneda",
            table: "venta_pago",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "moneda",
            table: "venta_pago",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "moneda_cambio",
            table: "venta_pago",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "tasa",
            table: "venta_pago",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "tipo_tasa_id",
            table: "venta_pago",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "valor_moneda",
            table: "venta_pago",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "tipo_tasa_id",
            table: "venta_lista_precios",
            schema: "lanverex");

        // The igtf figures, reference currency and total, and both rates stored on each venta row
        // are discarded here.
        migrationBuilder.DropColumn(
            name: "igtf",
            table: "venta",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "igtf_base",
            table: "venta",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "moneda_referencia",
            table: "venta",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "tasa_oficial",
            table: "venta",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "tasa_precios",
            table: "venta",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "tipo_tasa_precios_id",
            table: "venta",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "total_referencia",
            table: "venta",
            schema: "lanverex");

        // The company-level settings go here: exige_tasa_del_dia, igtf_porcentaje, both currency
        // columns and the default price rate type.
        migrationBuilder.DropColumn(
            name: "exige_tasa_del_dia",
            table: "empresa",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "igtf_porcentaje",
            table: "empresa",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "moneda_legal",
            table: "empresa",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "moneda_referencia",
            table: "empresa",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "tipo_tasa_precios_id",
            table: "empresa",
            schema: "lanverex");

        // Dropping moneda from both cash-shift tables is what lets the narrower keys below be
        // created.
        migrationBuilder.DropColumn(
            name: "moneda",
            table: "caja_turno_denominacion",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "moneda",
            table: "caja_turno_arqueo",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "causa_igtf",
            table: "caja_medio_pago",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "moneda",
            table: "caja_medio_pago",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "tipo_tasa_id",
            table: "caja_medio_pago",
            schema: "lanverex");

        // The key covers only turno_caja_id and valor. If a shift has two rows with the same valor
        // that differed only by moneda, this step fails and the rollback stops here.
        migrationBuilder.AddPrimaryKey(
            name: "pk_caja_turno_denominacion",
            table: "caja_turno_denominacion",
            columns: new[] { "turno_caja_id", "valor" },
            schema: "lanverex");

        // Same rule on turno_caja_id and medio_pago. Arqueo rows of one shift that differed only
        // by moneda make this key creation fail.
        migrationBuilder.AddPrimaryKey(
            name: "pk_caja_turno_arqueo",
            table: "caja_turno_arqueo",
            columns: new[] { "turno_caja_id", "medio_pago" },
            schema: "lanverex");
    }
}
