/*
 * Moves the PostgreSQL schema "lanverex" forward and back through EF Core migrations. Up lets
 * price rules, coupons and price lists carry branch data, and adds tables for per-warehouse stock
 * bounds and per-presentation list prices. Every added column is nullable, so existing rows take
 * NULL and need no backfill. Down undoes Up by dropping the new tables first, then the index, then
 * the columns, which discards any data stored in them.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261207212514_ReposicionYPreciosPorSede")]
    public partial class ReposicionYPreciosPorSede : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The collation es_ci_ai must already exist in the database, or adding this column
            // fails; the same holds for the venta_cupon column below.
            migrationBuilder.AddColumn<string>(
                name: "sucursales",
                schema: "lanverex",
                table: "venta_regla_precio",
                type: "character varying(2000)",
                maxLength: 2000,
                nullable: true,
                collation: "es_ci_ai");

            // Because the column is nullable, existing price lists stay valid with no branch
            // assigned.
            migrationBuilder.AddColumn<Guid>(
                name: "sucursal_id",
                schema: "lanverex",
                table: "venta_lista_precios",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "sucursales",
                schema: "lanverex",
                table: "venta_cupon",
                type: "character varying(2000)",
                maxLength: 2000,
                nullable: true,
                collation: "es_ci_ai");

            // Both stock bounds are nullable, so a row may set either bound, both or neither.
            migrationBuilder.CreateTable(
                name: "inventario_minimo_por_bodega",
                schema: "lanverex",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    producto_id = table.Column<Guid>(type: "uuid", nullable: false),
                    bodega_id = table.Column<Guid>(type: "uuid", nullable: false),
                    existencia_minima = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    existencia_maxima = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_inventario_minimo_por_bodega", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "inventario_presentacion_precio",
                schema: "lanverex",
                columns: table => new
                {
                    lista_precios_id = table.Column<Guid>(type: "uuid", nullable: false),
                    presentacion_id = table.Column<Guid>(type: "uuid", nullable: false),
                    precio = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows one price per presentation in each list, and
                    // numeric(18,4) keeps four decimals, so 12.34567 is stored as 12.3457.
                    table.PrimaryKey("pk_inventario_presentacion_precio", x => new { x.lista_precios_id, x.presentacion_id });
                });

            migrationBuilder.CreateIndex(
                name: "ix_venta_lista_precios_sucursal_id",
                schema: "lanverex",
                table: "venta_lista_precios",
                column: "sucursal_id");

            // The composite index below leads with producto_id, so this index serves lookups by
            // bodega_id alone.
            migrationBuilder.CreateIndex(
                name: "ix_inventario_minimo_por_bodega_bodega_id",
                schema: "lanverex",
                table: "inventario_minimo_por_bodega",
                column: "bodega_id");

            // Because the index is unique, a second row for the same product and warehouse is
            // rejected.
            migrationBuilder.CreateIndex(
                name: "ix_inventario_minimo_por_bodega_producto_id_bodega_id",
                schema: "lanverex",
                table: "inventario_minimo_por_bodega",
                columns: new[] { "producto_id", "bodega_id" },
                unique: true);

            // The primary key leads with lista_precios_id, so filtering by presentacion_id alone
            // needs this separate index.
            migrationBuilder.CreateIndex(
                name: "ix_inventario_presentacion_precio_presentacion_id",
                schema: "lanverex",
                table: "inventario_presentacion_precio",
                column: "presentacion_id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these tables deletes all stored bounds and presentation prices, and
            // rerunning Up recreates them empty.
            migrationBuilder.DropTable(
                name: "inventario_minimo_por_bodega",
                schema: "lanverex");

            migrationBuilder.DropTable(
                name: "inventario_presentacion_precio",
                schema: "lanverex");

            // The index is dropped before sucursal_id, the column it covers.
            migrationBuilder.DropIndex(
                name: "ix_venta_lista_precios_sucursal_id",
                schema: "lanverex",
                table: "venta_lista_precios");

            migrationBuilder.DropColumn(
                name: "sucursales",
                schema: "lanverex",
                table: "venta_regla_precio");

            migrationBuilder.DropColumn(
                name: "sucursal_id",
                schema: "lanverex",
                table: "venta_lista_precios");

            // This completes the reversal, and any values written to the three added columns are
            // lost.
            migrationBuilder.DropColumn(
                name: "sucursales",
                schema: "lanverex",
                table: "venta_cupon");
        }
    }
}
