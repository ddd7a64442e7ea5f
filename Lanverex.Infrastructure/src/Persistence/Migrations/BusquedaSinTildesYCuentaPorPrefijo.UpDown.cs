/*
 * Installs a search-key SQL function and derives stored, "C"-collated search columns from it on
 * the product, client and purchase tables. It then indexes those columns and adds status/date,
 * destino_id and account-prefix indexes. Up has to create the function before any generated column
 * that calls it. Down removes everything in near-reverse order and drops the function last,
 * because the generated columns depend on it.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class BusquedaSinTildesYCuentaPorPrefijo : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Must run before any AddColumn below, since each computed column calls
            // lanverex.texto_busqueda.
            migrationBuilder.Sql(SearchKeyFunction);

            // Each key column is a STORED generated column, so PostgreSQL recomputes it on every
            // insert and update and it cannot be written directly. Collation "C" compares bytes,
            // which lets a plain B-tree index serve LIKE 'prefix%' lookups.
            migrationBuilder.AddColumn<string>(
                name: "codigo_busqueda",
                schema: "lanverex",
                table: "inventario_producto",
                type: "text",
                maxLength: 200,
                nullable: false,
                computedColumnSql: "lanverex.texto_busqueda(codigo)",
                collation: "C",
                stored: true);

            migrationBuilder.AddColumn<string>(
                name: "nombre_busqueda",
                schema: "lanverex",
                table: "inventario_producto",
                type: "text",
                maxLength: 200,
                nullable: false,
                computedColumnSql: "lanverex.texto_busqueda(nombre)",
                collation: "C",
                stored: true);

            // This is the only key column declared nullable; every other column added here is NOT
            // NULL.
            migrationBuilder.AddColumn<string>(
                name: "correo_busqueda",
                schema: "lanverex",
                table: "cliente",
                type: "text",
                maxLength: 200,
                nullable: true,
                computedColumnSql: "lanverex.texto_busqueda(correo)",
                collation: "C",
                stored: true);

            migrationBuilder.AddColumn<string>(
                name: "documento_busqueda",
                schema: "lanverex",
                table: "cliente",
                type: "text",
                maxLength: 200,
                nullable: false,
                computedColumnSql: "lanverex.texto_busqueda(numero_documento)",
                collation: "C",
                stored: true);

            migrationBuilder.AddColumn<string>(
                name: "nombre_busqueda",
                schema: "lanverex",
                table: "cliente",
                type: "text",
                maxLength: 200,
                nullable: false,
                computedColumnSql: "lanverex.texto_busqueda(nombre)",
                collation: "C",
                stored: true);

            // These two B-tree indexes depend on their columns' "C" collation to serve prefix
            // matches on the product code key and the client document key.
            migrationBuilder.CreateIndex(
                name: "ix_inventario_producto_codigo_busqueda",
                schema: "lanverex",
                table: "inventario_producto",
                column: "codigo_busqueda");

            migrationBuilder.CreateIndex(
                name: "ix_cliente_documento_busqueda",
                schema: "lanverex",
                table: "cliente",
                column: "documento_busqueda");

            // Packs four purchase fields into one key with chr(1) between them, so a pattern that
            // lacks that character cannot match text spanning two fields. Under PostgreSQL's || a
            // single null operand nulls the whole result. The coalesce calls therefore turn a null
            // supplier name, NIT or invoice reference into an empty segment. For example, a
            // purchase with only numero set yields texto_busqueda(numero) followed by three chr(1)
            // characters with nothing between them.
            migrationBuilder.AddColumn<string>(
                name: "busqueda",
                schema: "lanverex",
                table: "compra",
                type: "text",
                maxLength: 200,
                nullable: false,
                computedColumnSql: "lanverex.texto_busqueda(numero) || chr(1) || coalesce(lanverex.texto_busqueda(proveedor_nombre), '') || chr(1) || coalesce(lanverex.texto_busqueda(proveedor_nit), '') || chr(1) || coalesce(lanverex.texto_busqueda(factura_referencia), '')",
                collation: "C",
                stored: true);

            // Each composite index puts estado first. It serves queries that filter on a status
            // and then range or sort on the timestamp, but not a filter on the timestamp alone.
            migrationBuilder.CreateIndex(
                name: "ix_venta_cotizacion_estado_creado_utc",
                schema: "lanverex",
                table: "venta_cotizacion",
                columns: ["estado", "creado_utc"]);

            migrationBuilder.CreateIndex(
                name: "ix_venta_apartado_estado_cerrado_utc",
                schema: "lanverex",
                table: "venta_apartado",
                columns: ["estado", "cerrado_utc"]);

            migrationBuilder.CreateIndex(
                name: "ix_inventario_traslado_estado_enviado_utc",
                schema: "lanverex",
                table: "inventario_traslado",
                columns: ["estado", "enviado_utc"]);

            migrationBuilder.CreateIndex(
                name: "ix_cartera_recibo_caja_destino_id",
                schema: "lanverex",
                table: "cartera_recibo_caja",
                column: "destino_id");

            migrationBuilder.Sql(TrigramIndexes);

            // Expression index on cuenta COLLATE "C" with text_pattern_ops, for prefix matches
            // such as cuenta LIKE '11%'. A query only uses it when it repeats the same COLLATE "C"
            // expression on cuenta.
            migrationBuilder.Sql("CREATE INDEX ix_contable_comprobante_linea_cuenta_prefijo ON lanverex.contable_comprobante_linea ((cuenta COLLATE \"C\") text_pattern_ops);");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Indexes created through raw SQL are dropped first. IF EXISTS lets Down proceed when
            // one of them is absent.
            migrationBuilder.Sql("DROP INDEX IF EXISTS lanverex.ix_contable_comprobante_linea_cuenta_prefijo;");
            migrationBuilder.Sql("DROP INDEX IF EXISTS lanverex.ix_inventario_producto_busqueda_trgm;");
            migrationBuilder.Sql("DROP INDEX IF EXISTS lanverex.ix_cliente_busqueda_trgm;");
            migrationBuilder.Sql("DROP INDEX IF EXISTS lanverex.ix_compra_busqueda_trgm;");

            // Indexes are removed before their columns. PostgreSQL would otherwise drop them
            // implicitly together with the column.
            migrationBuilder.DropIndex(
                name: "ix_inventario_producto_codigo_busqueda",
                schema: "lanverex",
                table: "inventario_producto");

            migrationBuilder.DropIndex(
                name: "ix_cliente_documento_busqueda",
                schema: "lanverex",
                table: "cliente");

            migrationBuilder.DropColumn(
                name: "codigo_busqueda",
                schema: "lanverex",
                table: "inventario_producto");

            migrationBuilder.DropColumn(
                name: "nombre_busqueda",
                schema: "lanverex",
                table: "inventario_producto");

            migrationBuilder.DropColumn(
                name: "correo_busqueda",
                schema: "lanverex",
                table: "cliente");

            migrationBuilder.DropColumn(
                name: "documento_busqueda",
                schema: "lanverex",
                table: "cliente");

            migrationBuilder.DropColumn(
                name: "nombre_busqueda",
                schema: "lanverex",
                table: "cliente");

            // These status/date and destino_id indexes do not involve the search function, so
            // their place among the drops has no ordering constraint.
            migrationBuilder.DropIndex(
                name: "ix_venta_cotizacion_estado_creado_utc",
                schema: "lanverex",
                table: "venta_cotizacion");

            migrationBuilder.DropIndex(
                name: "ix_venta_apartado_estado_cerrado_utc",
                schema: "lanverex",
                table: "venta_apartado");

            migrationBuilder.DropIndex(
                name: "ix_inventario_traslado_estado_enviado_utc",
                schema: "lanverex",
                table: "inventario_traslado");

            migrationBuilder.DropIndex(
                name: "ix_cartera_recibo_caja_destino_id",
                schema: "lanverex",
                table: "cartera_recibo_caja");

            // The purchase key column must be gone before the function drop below, because its
            // expression calls texto_busqueda four times.
            migrationBuilder.DropColumn(
                name: "busqueda",
                schema: "lanverex",
                table: "compra");

            // This must stay last. PostgreSQL refuses to drop a function that generated column
            // expressions still depend on unless CASCADE is given, and IF EXISTS tolerates a
            // function that is not there.
            migrationBuilder.Sql("DROP FUNCTION IF EXISTS lanverex.texto_busqueda(text);");
        }
    }
}
