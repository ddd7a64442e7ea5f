/*
 * Alters the lanverex schema through EF Core. Up adds six columns across three tables, and Down
 * drops the same six so the schema returns to its prior shape. Every added column is either
 * nullable or has a default, so existing rows stay valid without a data backfill. The DbContext
 * and Migration attributes tie this step to LanverexDbContext and give EF Core the identifier it
 * records in its migrations history.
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
    [Migration("20261204001446_SedesNumeracionYUsuarios")]
    public partial class SedesNumeracionYUsuarios : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable text capped at 2000 characters, so existing rows get null. The es_ci_ai
            // collation is passed to PostgreSQL and must already exist in the database, or this
            // step fails.
            migrationBuilder.AddColumn<string>(
                name: "sucursales",
                schema: "lanverex",
                table: "seguridad_usuario",
                type: "character varying(2000)",
                maxLength: 2000,
                nullable: true,
                collation: "es_ci_ai");

            // A nullable uuid with no foreign key declared here, so existing rows keep null and no
            // referential check is added.
            migrationBuilder.AddColumn<Guid>(
                name: "sucursal_id",
                schema: "lanverex",
                table: "facturacion_rango",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "devolucion_prefijo",
                schema: "lanverex",
                table: "empresa_sucursal",
                type: "character varying(10)",
                maxLength: 10,
                nullable: true,
                collation: "es_ci_ai");

            // Because the column is non-nullable, existing rows need a value, and the default
            // fills it: every empresa_sucursal row already present gets 1.
            migrationBuilder.AddColumn<long>(
                name: "devolucion_siguiente_numero",
                schema: "lanverex",
                table: "empresa_sucursal",
                type: "bigint",
                nullable: false,
                defaultValue: 1L);

            migrationBuilder.AddColumn<string>(
                name: "venta_prefijo",
                schema: "lanverex",
                table: "empresa_sucursal",
                type: "character varying(10)",
                maxLength: 10,
                nullable: true,
                collation: "es_ci_ai");

            // Follows the same rule as devolucion_siguiente_numero, so existing rows also start at
            // 1.
            migrationBuilder.AddColumn<long>(
                name: "venta_siguiente_numero",
                schema: "lanverex",
                table: "empresa_sucursal",
                type: "bigint",
                nullable: false,
                defaultValue: 1L);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any data written into them after Up ran, and Down
            // does not preserve it.
            migrationBuilder.DropColumn(
                name: "sucursales",
                schema: "lanverex",
                table: "seguridad_usuario");

            migrationBuilder.DropColumn(
                name: "sucursal_id",
                schema: "lanverex",
                table: "facturacion_rango");

            migrationBuilder.DropColumn(
                name: "devolucion_prefijo",
                schema: "lanverex",
                table: "empresa_sucursal");

            migrationBuilder.DropColumn(
                name: "devolucion_siguiente_numero",
                schema: "lanverex",
                table: "empresa_sucursal");

            migrationBuilder.DropColumn(
                name: "venta_prefijo",
                schema: "lanverex",
                table: "empresa_sucursal");

            migrationBuilder.DropColumn(
                name: "venta_siguiente_numero",
                schema: "lanverex",
                table: "empresa_sucursal");
        }
    }
}
