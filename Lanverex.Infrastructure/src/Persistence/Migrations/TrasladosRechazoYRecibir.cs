/*
 * EF Core migration that adds rejection tracking to the lanverex.inventario_traslado table and
 * grants the 'inventory.receive' permission to three system roles. Up adds four columns: a
 * rejection reason, the id of the user who rejected, a rejection timestamp and a resend counter.
 * It then inserts the permission rows. Down deletes those permission rows first and then drops the
 * same four columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261205152206_TrasladosRechazoYRecibir")]
    public partial class TrasladosRechazoYRecibir : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable text of up to 500 characters, using the es_ci_ai collation.
            migrationBuilder.AddColumn<string>(
                name: "motivo_rechazo",
                schema: "lanverex",
                table: "inventario_traslado",
                type: "character varying(500)",
                maxLength: 500,
                nullable: true,
                collation: "es_ci_ai");

            // Nullable, so rows that already exist keep no rejecting user.
            migrationBuilder.AddColumn<Guid>(
                name: "rechazado_por_id",
                schema: "lanverex",
                table: "inventario_traslado",
                type: "uuid",
                nullable: true);

            // Stored as timestamp with time zone and left null on rows that already exist.
            migrationBuilder.AddColumn<DateTime>(
                name: "rechazado_utc",
                schema: "lanverex",
                table: "inventario_traslado",
                type: "timestamp with time zone",
                nullable: true);

            // Not nullable, so the default of 0 fills the rows that already exist when the column
            // is added.
            migrationBuilder.AddColumn<int>(
                name: "reenvios",
                schema: "lanverex",
                table: "inventario_traslado",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Only roles flagged es_del_sistema with one of the three listed names get the
            // permission. ON CONFLICT DO NOTHING skips any row that would break a constraint, so a
            // pair that is already present does not make the migration fail.
            migrationBuilder.Sql(
                """
                INSERT INTO lanverex.seguridad_rol_permiso (rol_id, permiso)
                SELECT r.id, 'inventory.receive' FROM lanverex.seguridad_rol r
                WHERE r.es_del_sistema AND r.nombre IN ('Administrador', 'Supervisor', 'Cajero')
                ON CONFLICT DO NOTHING;
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Matches on the permission alone, so it removes 'inventory.receive' from every role.
            migrationBuilder.Sql(
                "DELETE FROM lanverex.seguridad_rol_permiso WHERE permiso = 'inventory.receive';");

            migrationBuilder.DropColumn(
                name: "motivo_rechazo",
                schema: "lanverex",
                table: "inventario_traslado");

            migrationBuilder.DropColumn(
                name: "rechazado_por_id",
                schema: "lanverex",
                table: "inventario_traslado");

            migrationBuilder.DropColumn(
                name: "rechazado_utc",
                schema: "lanverex",
                table: "inventario_traslado");

            migrationBuilder.DropColumn(
                name: "reenvios",
                schema: "lanverex",
                table: "inventario_traslado");
        }
    }
}
