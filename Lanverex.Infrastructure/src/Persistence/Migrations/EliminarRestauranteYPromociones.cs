/*
 * Adds the same pair of nullable columns, eliminado_por_id (uuid) and eliminado_utc (timestamp
 * with time zone), to four tables in the lanverex schema: venta_cupon, restaurante_zona,
 * restaurante_mesa and restaurante_estacion. Up adds all eight columns. Down drops exactly those
 * eight, which returns each table to its earlier shape. EF Core calls one method or the other
 * depending on the direction of the migration, and the two share no state.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261204153033_EliminarRestauranteYPromociones")]
    public partial class EliminarRestauranteYPromociones : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable with no default, so existing venta_cupon rows just hold NULL
            // and no backfill is needed; making it non-nullable later would need a value for every
            // existing row.
            migrationBuilder.AddColumn<Guid>(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "venta_cupon",
                type: "uuid",
                nullable: true);

            // This column is also nullable on its own, so a row may have eliminado_utc set while
            // eliminado_por_id is NULL, or the reverse; nothing in the schema ties the pair
            // together.
            migrationBuilder.AddColumn<DateTime>(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "venta_cupon",
                type: "timestamp with time zone",
                nullable: true);

            // restaurante_zona gets the identical pair, with the same names and types as
            // venta_cupon.
            migrationBuilder.AddColumn<Guid>(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "restaurante_zona",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "restaurante_zona",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "restaurante_mesa",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "restaurante_mesa",
                type: "timestamp with time zone",
                nullable: true);

            // restaurante_estacion is the last of the four tables to get the pair.
            migrationBuilder.AddColumn<Guid>(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "restaurante_estacion",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "restaurante_estacion",
                type: "timestamp with time zone",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Columns are dropped in the order Up added them; no column depends on another, so the
            // order is free, but any values stored in them are lost on rollback.
            migrationBuilder.DropColumn(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "venta_cupon");

            migrationBuilder.DropColumn(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "venta_cupon");

            migrationBuilder.DropColumn(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "restaurante_zona");

            migrationBuilder.DropColumn(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "restaurante_zona");

            migrationBuilder.DropColumn(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "restaurante_mesa");

            migrationBuilder.DropColumn(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "restaurante_mesa");

            migrationBuilder.DropColumn(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "restaurante_estacion");

            // After this drop, none of the four tables has either column.
            migrationBuilder.DropColumn(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "restaurante_estacion");
        }
    }
}
