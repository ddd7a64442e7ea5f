/*
 * Adds two nullable columns, eliminado_por_id (uuid) and eliminado_utc (timestamp with time zone),
 * to six tables in the lanverex schema, and turns five existing unique indexes into filtered ones
 * that only cover rows whose eliminado_utc is NULL. Up drops each index, adds the columns, then
 * recreates each index under the same name with the filter. Down runs the same steps in reverse
 * and restores the unfiltered unique indexes. Rows with eliminado_utc set no longer count toward
 * these uniqueness checks while Up is applied.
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
    [Migration("20261204155626_EliminarConfiguracionYNomina")]
    public partial class EliminarConfiguracionYNomina : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each index is dropped here because Up recreates it later under the same name with a
            // filter. Creating it while the old index still exists would fail on the duplicate
            // name.
            migrationBuilder.DropIndex(
                name: "ix_nomina_empleado_numero_documento",
                schema: "lanverex",
                table: "nomina_empleado");

            migrationBuilder.DropIndex(
                name: "ix_facturacion_rango_tipo_prefijo_desde_numero",
                schema: "lanverex",
                table: "facturacion_rango");

            migrationBuilder.DropIndex(
                name: "ix_empresa_sucursal_codigo",
                schema: "lanverex",
                table: "empresa_sucursal");

            migrationBuilder.DropIndex(
                name: "ix_caja_medio_pago_nombre",
                schema: "lanverex",
                table: "caja_medio_pago");

            migrationBuilder.DropIndex(
                name: "ix_caja_codigo",
                schema: "lanverex",
                table: "caja");

            // The new columns are nullable and have no default. Existing rows get NULL in both
            // columns, so every existing row stays inside the filtered unique indexes created at
            // the end of Up.
            migrationBuilder.AddColumn<Guid>(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "nomina_empleado",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "nomina_empleado",
                type: "timestamp with time zone",
                nullable: true);

            // inventario_bodega gets both columns but has no index dropped or recreated in this
            // migration, so its uniqueness rules do not change.
            migrationBuilder.AddColumn<Guid>(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "inventario_bodega",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "inventario_bodega",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "facturacion_rango",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "facturacion_rango",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "empresa_sucursal",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "empresa_sucursal",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "caja_medio_pago",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "caja_medio_pago",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "caja",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "caja",
                type: "timestamp with time zone",
                nullable: true);

            // The filtered indexes are created only after the columns exist, because the filter
            // refers to eliminado_utc. For example, two nomina_empleado rows can share
            // numero_documento if one of them has eliminado_utc set. A second row with that value
            // and a NULL eliminado_utc is rejected.
            migrationBuilder.CreateIndex(
                name: "ix_nomina_empleado_numero_documento",
                schema: "lanverex",
                table: "nomina_empleado",
                column: "numero_documento",
                unique: true,
                filter: "eliminado_utc IS NULL");

            // Uniqueness applies to the combination of tipo, prefijo and desde_numero among rows
            // with NULL eliminado_utc. For example, rows with the same tipo and prefijo but
            // different desde_numero values can both exist.
            migrationBuilder.CreateIndex(
                name: "ix_facturacion_rango_tipo_prefijo_desde_numero",
                schema: "lanverex",
                table: "facturacion_rango",
                columns: new[] { "tipo", "prefijo", "desde_numero" },
                unique: true,
                filter: "eliminado_utc IS NULL");

            migrationBuilder.CreateIndex(
                name: "ix_empresa_sucursal_codigo",
                schema: "lanverex",
                table: "empresa_sucursal",
                column: "codigo",
                unique: true,
                filter: "eliminado_utc IS NULL");

            migrationBuilder.CreateIndex(
                name: "ix_caja_medio_pago_nombre",
                schema: "lanverex",
                table: "caja_medio_pago",
                column: "nombre",
                unique: true,
                filter: "eliminado_utc IS NULL");

            // Unlike the others, caja_codigo and empresa_sucursal_codigo each cover a single
            // column (codigo) in their own tables. A value may repeat between the two tables.
            migrationBuilder.CreateIndex(
                name: "ix_caja_codigo",
                schema: "lanverex",
                table: "caja",
                column: "codigo",
                unique: true,
                filter: "eliminado_utc IS NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the filtered indexes before dropping eliminado_utc. In PostgreSQL,
            // dropping a column also removes any index that depends on it, so reversing this order
            // would make these DropIndex calls fail because the index would no longer exist.
            migrationBuilder.DropIndex(
                name: "ix_nomina_empleado_numero_documento",
                schema: "lanverex",
                table: "nomina_empleado");

            migrationBuilder.DropIndex(
                name: "ix_facturacion_rango_tipo_prefijo_desde_numero",
                schema: "lanverex",
                table: "facturacion_rango");

            migrationBuilder.DropIndex(
                name: "ix_empresa_sucursal_codigo",
                schema: "lanverex",
                table: "empresa_sucursal");

            migrationBuilder.DropIndex(
                name: "ix_caja_medio_pago_nombre",
                schema: "lanverex",
                table: "caja_medio_pago");

            migrationBuilder.DropIndex(
                name: "ix_caja_codigo",
                schema: "lanverex",
                table: "caja");

            // Dropping these columns discards any values stored in them. If Up is applied again,
            // every row comes back with NULL in both columns.
            migrationBuilder.DropColumn(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "nomina_empleado");

            migrationBuilder.DropColumn(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "nomina_empleado");

            migrationBuilder.DropColumn(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "inventario_bodega");

            migrationBuilder.DropColumn(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "inventario_bodega");

            migrationBuilder.DropColumn(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "facturacion_rango");

            migrationBuilder.DropColumn(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "facturacion_rango");

            migrationBuilder.DropColumn(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "empresa_sucursal");

            migrationBuilder.DropColumn(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "empresa_sucursal");

            migrationBuilder.DropColumn(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "caja_medio_pago");

            migrationBuilder.DropColumn(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "caja_medio_pago");

            migrationBuilder.DropColumn(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "caja");

            migrationBuilder.DropColumn(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "caja");

            // These indexes are recreated without a filter, so uniqueness again covers every row.
            // The CreateIndex call fails if the table holds duplicate values. This happens, for
            // example, when two rows share numero_documento because one of them had eliminado_utc
            // set while Up was applied.
            migrationBuilder.CreateIndex(
                name: "ix_nomina_empleado_numero_documento",
                schema: "lanverex",
                table: "nomina_empleado",
                column: "numero_documento",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_facturacion_rango_tipo_prefijo_desde_numero",
                schema: "lanverex",
                table: "facturacion_rango",
                columns: new[] { "tipo", "prefijo", "desde_numero" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_empresa_sucursal_codigo",
                schema: "lanverex",
                table: "empresa_sucursal",
                column: "codigo",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_caja_medio_pago_nombre",
                schema: "lanverex",
                table: "caja_medio_pago",
                column: "nombre",
                unique: true);

            // After this last step, the indexes and columns of all six tables are back to their
            // state before Up. The one exception is data that was lost in the dropped columns.
            migrationBuilder.CreateIndex(
                name: "ix_caja_codigo",
                schema: "lanverex",
                table: "caja",
                column: "codigo",
                unique: true);
        }
    }
}
