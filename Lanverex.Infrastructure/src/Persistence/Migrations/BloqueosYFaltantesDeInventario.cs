/*
 * Adds inventory-shortage tracking and turns several business rules into database constraints in
 * the "lanverex" PostgreSQL schema. Up first cleans existing data: it annuls duplicate payroll
 * payments and payroll runs, renames repeated purchase invoice references, and closes all but one
 * open count per warehouse. Only then does it create the filtered unique indexes, because
 * PostgreSQL refuses to build a unique index over rows that already collide. It also adds two
 * nullable columns to count lines and creates the inventario_faltante table with its indexes.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261207184726_BloqueosYFaltantesDeInventario")]
    public partial class BloqueosYFaltantesDeInventario : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index is dropped here because the same name is reused at the end of Up for a
            // unique, filtered version.
            migrationBuilder.DropIndex(
                name: "ix_nomina_pago_linea_id",
                schema: "lanverex",
                table: "nomina_pago");

            // Anula los pagos repetidos de una misma linea: se conserva el que la linea referencia
            // y, si no hay, el mas viejo. Sin esto la unicidad nueva no podria crearse.
            migrationBuilder.Sql(suppressTransaction: false, sql: @"UPDATE lanverex.nomina_pago p SET anulado_utc = now()
FROM (SELECT x.id, row_number() OVER (PARTITION BY x.linea_id
             ORDER BY (x.id = l.pago_id) DESC NULLS LAST, x.ocurrido_utc, x.id) AS n
      FROM lanverex.nomina_pago x
      LEFT JOIN lanverex.nomina_liquidacion_linea l ON l.id = x.linea_id
      WHERE x.anulado_utc IS NULL) d
WHERE p.id = d.id AND d.n > 1;");

            // Among open runs (estado 1) that are not tipo 5, each period (tipo, anio, mes,
            // quincena) keeps only its earliest run by creado_utc, then id. For example, three
            // open runs for one period created at 08:00, 09:00 and 10:00 number 1, 2 and 3. The
            // last two get estado 2, which takes them out of the new index filter. Their reason
            // names the numero of the 08:00 run and is cut to 300 characters.
            migrationBuilder.Sql(suppressTransaction: false, sql: @"UPDATE lanverex.nomina_liquidacion r
SET estado = 2, anulado_utc = now(), motivo_anulacion = left('Repetida: el periodo ya tenía la nómina ' || d.primera, 300)
FROM (SELECT id, row_number() OVER (PARTITION BY tipo, anio, mes, quincena ORDER BY creado_utc, id) AS n,
             first_value(numero) OVER (PARTITION BY tipo, anio, mes, quincena ORDER BY creado_utc, id) AS primera
      FROM lanverex.nomina_liquidacion WHERE estado = 1 AND tipo <> 5) d
WHERE r.id = d.id AND d.n > 1;");

            // Las compras con la misma referencia de factura del mismo proveedor no se borran ni se
            // anulan: a la repetida se le agrega un consecutivo a la referencia.
            migrationBuilder.Sql(suppressTransaction: false, sql: @"UPDATE lanverex.compra c SET factura_referencia = left(c.factura_referencia, 44) || ' (' || d.n || ')'
FROM (SELECT id, row_number() OVER (PARTITION BY proveedor_id, factura_referencia ORDER BY ocurrido_utc, id) AS n
      FROM lanverex.compra
      WHERE proveedor_id IS NOT NULL AND factura_referencia IS NOT NULL AND factura_referencia <> '') d
WHERE c.id = d.id AND d.n > 1;");

            // Deja abierto solo el conteo mas reciente de cada bodega para que el indice unico pueda crearse.
            migrationBuilder.Sql(suppressTransaction: false, sql: @"UPDATE lanverex.inventario_conteo c SET estado = 3
FROM (SELECT id, row_number() OVER (PARTITION BY bodega_id ORDER BY abierto_utc DESC, id) AS n
      FROM lanverex.inventario_conteo WHERE estado = 1) d
WHERE c.id = d.id AND d.n > 1;");

            // Nullable with no default, so existing count lines are left with null.
            migrationBuilder.AddColumn<DateTime>(
                name: "contado_utc",
                schema: "lanverex",
                table: "inventario_conteo_linea",
                type: "timestamp with time zone",
                nullable: true);

            // Also nullable, so lines counted before this migration have no stored expected
            // quantity.
            migrationBuilder.AddColumn<decimal>(
                name: "esperado_al_contar",
                schema: "lanverex",
                table: "inventario_conteo_linea",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            // Only a primary key is declared; producto_id, bodega_id, usuario_id and documento_id
            // are plain uuid columns with no foreign key here. The resuelto_* and resolucion
            // columns stay null until a shortage is resolved.
            migrationBuilder.CreateTable(
                name: "inventario_faltante",
                schema: "lanverex",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    producto_id = table.Column<Guid>(type: "uuid", nullable: false),
                    bodega_id = table.Column<Guid>(type: "uuid", nullable: false),
                    cantidad = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    saldo_despues = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    tipo_movimiento = table.Column<int>(type: "integer", nullable: false),
                    documento_numero = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false, collation: "es_ci_ai"),
                    documento_id = table.Column<Guid>(type: "uuid", nullable: true),
                    ocurrido_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    usuario_id = table.Column<Guid>(type: "uuid", nullable: false),
                    estado = table.Column<int>(type: "integer", nullable: false),
                    resuelto_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    resuelto_por_id = table.Column<Guid>(type: "uuid", nullable: true),
                    resuelto_por_nombre = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true, collation: "es_ci_ai"),
                    resolucion = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true, collation: "es_ci_ai")
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_inventario_faltante", x => x.id);
                });

            // Annulled payments fall outside the filter, so the duplicates annulled earlier can
            // coexist with the one kept. In that cleanup, a line with no pago_id makes the
            // comparison null, and NULLS LAST then leaves the choice to ocurrido_utc and id.
            migrationBuilder.CreateIndex(
                name: "ix_nomina_pago_linea_id",
                schema: "lanverex",
                table: "nomina_pago",
                column: "linea_id",
                unique: true,
                filter: "anulado_utc IS NULL");

            // Runs of tipo 5 are excluded, so that type may still have several open runs in one
            // period.
            migrationBuilder.CreateIndex(
                name: "ix_nomina_liquidacion_tipo_anio_mes_quincena",
                schema: "lanverex",
                table: "nomina_liquidacion",
                columns: new[] { "tipo", "anio", "mes", "quincena" },
                unique: true,
                filter: "estado = 1 AND tipo <> 5");

            // Closed counts are not in the filter, which lets the counts moved to estado 3 by the
            // cleanup remain.
            migrationBuilder.CreateIndex(
                name: "ix_inventario_conteo_bodega_id",
                schema: "lanverex",
                table: "inventario_conteo",
                column: "bodega_id",
                unique: true,
                filter: "estado = 1");

            // The cleanup keeps the earliest purchase unchanged and gives later ones a suffix
            // after cutting the reference to 44 characters, so the second "F-100" from a supplier
            // becomes "F-100 (2)". Null or empty references, and rows with no supplier, are
            // outside both the cleanup and this index.
            migrationBuilder.CreateIndex(
                name: "ix_compra_proveedor_id_factura_referencia",
                schema: "lanverex",
                table: "compra",
                columns: new[] { "proveedor_id", "factura_referencia" },
                unique: true,
                filter: "proveedor_id IS NOT NULL AND factura_referencia IS NOT NULL AND factura_referencia <> ''");

            // Orders rows by estado and then ocurrido_utc, which suits reading shortages of one
            // estado in date order.
            migrationBuilder.CreateIndex(
                name: "ix_inventario_faltante_estado_ocurrido_utc",
                schema: "lanverex",
                table: "inventario_faltante",
                columns: new[] { "estado", "ocurrido_utc" });

            // Not unique, so one product and warehouse pair may have many shortage rows.
            migrationBuilder.CreateIndex(
                name: "ix_inventario_faltante_producto_id_bodega_id",
                schema: "lanverex",
                table: "inventario_faltante",
                columns: new[] { "producto_id", "bodega_id" });
        }
    }
}
