/*
 * Adds purchase-by-presentation columns to tables in the lanverex schema and removes them on
 * rollback. Up adds a boolean flag to inventario_producto_presentacion. It also adds a numeric
 * factor and an optional presentation name to both compra_orden_linea and compra_linea, and a
 * presentacion_id column to compra_orden_linea only. Down drops exactly the six columns Up adds.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261205012018_CompraPorPresentacion")]
    /// <inheritdoc />
    public partial class CompraPorPresentacion : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-null with a default of false, so existing presentation rows get false and need
            // no backfill.
            migrationBuilder.AddColumn<bool>(
                name: "es_de_compra",
                schema: "lanverex",
                table: "inventario_producto_presentacion",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // numeric(18,4) stores up to four decimal places, such as 2.5 or 0.0833, and the
            // default of 1 gives every existing order line a factor of 1.
            migrationBuilder.AddColumn<decimal>(
                name: "factor",
                schema: "lanverex",
                table: "compra_orden_linea",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 1m);

            // Nullable uuid with no foreign key or index declared here, so the database does not
            // check it against any presentation row.
            migrationBuilder.AddColumn<Guid>(
                name: "presentacion_id",
                schema: "lanverex",
                table: "compra_orden_linea",
                type: "uuid",
                nullable: true);

            // Uses the es_ci_ai collation, which must already exist in the PostgreSQL database or
            // this step fails.
            migrationBuilder.AddColumn<string>(
                name: "presentacion_nombre",
                schema: "lanverex",
                table: "compra_orden_linea",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true,
                collation: "es_ci_ai");

            migrationBuilder.AddColumn<decimal>(
                name: "factor",
                schema: "lanverex",
                table: "compra_linea",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 1m);

            // compra_linea gets this name but no presentacion_id, unlike compra_orden_linea.
            migrationBuilder.AddColumn<string>(
                name: "presentacion_nombre",
                schema: "lanverex",
                table: "compra_linea",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true,
                collation: "es_ci_ai");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any values stored in these columns since Up ran.
            migrationBuilder.DropColumn(
                name: "es_de_compra",
                schema: "lanverex",
                table: "inventario_producto_presentacion");

            migrationBuilder.DropColumn(
                name: "factor",
                schema: "lanverex",
                table: "compra_orden_linea");

            migrationBuilder.DropColumn(
                name: "presentacion_id",
                schema: "lanverex",
                table: "compra_orden_linea");

            migrationBuilder.DropColumn(
                name: "presentacion_nombre",
                schema: "lanverex",
                table: "compra_orden_linea");

            migrationBuilder.DropColumn(
                name: "factor",
                schema: "lanverex",
                table: "compra_linea");

            migrationBuilder.DropColumn(
                name: "presentacion_nombre",
                schema: "lanverex",
                table: "compra_linea");
        }
    }
}
