/*
 * Reverts the BitacoraAntifraude migration on the PostgreSQL lanverex schema. It restores the
 * row-to-text function for seguridad_bitacora, removes the seguridad_bitacora_producto table
 * together with its triggers and trigger function, and drops the indexes and columns added to
 * seguridad_bitacora and restaurante_pedido.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Lanverex.Infrastructure.Persistence;
namespace Lanverex.Infrastructure.Persistence.Migrations;

public partial class BitacoraAntifraude : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Redefines bitacora_texto_fila using only columns this rollback keeps, so it stays valid
        // after the drops below. Nullable fields are coalesced to empty strings because concat_ws
        // skips nulls, so a null terminal still leaves an empty slot between two bars and later
        // fields keep their positions. The doubled quotes become "T", a quoted literal in the
        // to_char pattern, giving UTC time to microseconds.
        migrationBuilder.Sql(
            @"CREATE OR REPLACE FUNCTION lanverex.bitacora_texto_fila(r lanverex.seguridad_bitacora) RETURNS text LANGUAGE sql STABLE AS $f$
    SELECT concat_ws('|', r.sello_secuencia::text, r.id::text,
        to_char(r.ocurrido_utc AT TIME ZONE 'UTC', 'YYYY-MM-DD""T""HH24:MI:SS.US'), r.accion,
        coalesce(r.usuario_id::text, ''), coalesce(r.autorizado_por_id::text, ''), coalesce(r.terminal, ''),
        coalesce(r.detalles, ''), coalesce(r.permiso_autorizado, ''))
$f$;
DROP TRIGGER IF EXISTS bitacora_producto_proteger ON lanverex.seguridad_bitacora_producto;
DROP TRIGGER IF EXISTS bitacora_producto_sin_vaciar ON lanverex.seguridad_bitacora_producto;
DROP FUNCTION IF EXISTS lanverex.bitacora_producto_proteger();");

        // The table's triggers and function were removed in the SQL block above; this drops the
        // table and every row it holds.
        migrationBuilder.DropTable(
            name: "seguridad_bitacora_producto",
            schema: "lanverex");

        migrationBuilder.DropIndex(
            name: "ix_seguridad_bitacora_accion_ocurrido_utc",
            schema: "lanverex",
            table: "seguridad_bitacora");

        migrationBuilder.DropIndex(
            name: "ix_seguridad_bitacora_caja_id",
            schema: "lanverex",
            table: "seguridad_bitacora");

        migrationBuilder.DropColumn(
            name: "caja_id",
            schema: "lanverex",
            table: "seguridad_bitacora");

        migrationBuilder.DropColumn(
            name: "despues_de_precuenta",
            schema: "lanverex",
            table: "seguridad_bitacora");

        migrationBuilder.DropColumn(
            name: "motivo",
            schema: "lanverex",
            table: "seguridad_bitacora");

        migrationBuilder.DropColumn(
            name: "referencia",
            schema: "lanverex",
            table: "seguridad_bitacora");

        migrationBuilder.DropColumn(
            name: "sin_conexion",
            schema: "lanverex",
            table: "seguridad_bitacora");

        migrationBuilder.DropColumn(
            name: "sucursal_id",
            schema: "lanverex",
            table: "seguridad_bitacora");

        migrationBuilder.DropColumn(
            name: "turno_id",
            schema: "lanverex",
            table: "seguridad_bitacora");

        migrationBuilder.DropColumn(
            name: "valor",
            schema: "lanverex",
            table: "seguridad_bitacora");

        migrationBuilder.DropColumn(
            name: "vendedor_id",
            schema: "lanverex",
            table: "seguridad_bitacora");

        migrationBuilder.DropColumn(
            name: "vendedor_nombre",
            schema: "lanverex",
            table: "seguridad_bitacora");

        // Both restaurante_pedido columns are dropped outright, so any stored values in them are
        // lost.
        migrationBuilder.DropColumn(
            name: "precuenta_total",
            schema: "lanverex",
            table: "restaurante_pedido");

        migrationBuilder.DropColumn(
            name: "precuenta_utc",
            schema: "lanverex",
            table: "restaurante_pedido");
    }
}
