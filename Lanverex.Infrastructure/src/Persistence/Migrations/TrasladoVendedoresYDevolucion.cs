/*
 * An Entity Framework Core migration that adds five nullable columns to
 * lanverex.inventario_traslado: a return reason, plus an id and a name for each of the sending and
 * receiving seller. Down drops the same five columns, so rolling back loses whatever values they
 * held.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Vendedor origen y destino en inventario_traslado (quién envía y quién recibe).
    /// Motivo de devolución: texto libre.
    /// </summary>
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261207223652_TrasladoVendedoresYDevolucion")]
    public partial class TrasladoVendedoresYDevolucion : Migration
    {
        /// <summary>
        /// Every column is nullable, so PostgreSQL can add them to a table that already has rows
        /// without needing a default; existing rows get NULL.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The collation named here must already exist in the database, or this statement fails
            // and the migration stops.
            migrationBuilder.AddColumn<string>(
                name: "motivo_devolucion",
                schema: "lanverex",
                table: "inventario_traslado",
                type: "character varying(500)",
                maxLength: 500,
                nullable: true,
                collation: "es_ci_ai");

            // Only a uuid column is added, with no foreign key, so the database does not check
            // that the id refers to any existing row.
            migrationBuilder.AddColumn<Guid>(
                name: "vendedor_envia_id",
                schema: "lanverex",
                table: "inventario_traslado",
                type: "uuid",
                nullable: true);

            // The name is stored next to the id and limited to 120 characters, matching maxLength.
            migrationBuilder.AddColumn<string>(
                name: "vendedor_envia_nombre",
                schema: "lanverex",
                table: "inventario_traslado",
                type: "character varying(120)",
                maxLength: 120,
                nullable: true,
                collation: "es_ci_ai");

            migrationBuilder.AddColumn<Guid>(
                name: "vendedor_recibe_id",
                schema: "lanverex",
                table: "inventario_traslado",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "vendedor_recibe_nombre",
                schema: "lanverex",
                table: "inventario_traslado",
                type: "character varying(120)",
                maxLength: 120,
                nullable: true,
                collation: "es_ci_ai");
        }

        /// <summary>
        /// The columns do not depend on one another, so the order of the drops does not matter.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "motivo_devolucion",
                schema: "lanverex",
                table: "inventario_traslado");

            migrationBuilder.DropColumn(
                name: "vendedor_envia_id",
                schema: "lanverex",
                table: "inventario_traslado");

            migrationBuilder.DropColumn(
                name: "vendedor_envia_nombre",
                schema: "lanverex",
                table: "inventario_traslado");

            migrationBuilder.DropColumn(
                name: "vendedor_recibe_id",
                schema: "lanverex",
                table: "inventario_traslado");

            migrationBuilder.DropColumn(
                name: "vendedor_recibe_nombre",
                schema: "lanverex",
                table: "inventario_traslado");
        }
    }
}
