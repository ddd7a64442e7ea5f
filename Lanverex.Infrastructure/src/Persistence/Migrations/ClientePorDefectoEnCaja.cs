/*
 * Entity Framework Core migration for LanverexDbContext that adds three columns in the "lanverex"
 * schema: a boolean on venta_borrador, and an integer plus a nullable uuid on empresa. Down
 * removes the same three columns.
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
    [Migration("20261209222156_ClientePorDefectoEnCaja")]
    public partial class ClientePorDefectoEnCaja : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Declared non-nullable with a default of false, so rows already in venta_borrador get
            // false when the column is added.
            migrationBuilder.AddColumn<bool>(
                name: "cliente_pendiente",
                schema: "lanverex",
                table: "venta_borrador",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Non-nullable with default 0, so each existing empresa row starts at 0.
            migrationBuilder.AddColumn<int>(
                name: "cliente_caja",
                schema: "lanverex",
                table: "empresa",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Nullable, so existing rows get NULL; no foreign key or index is created for it here.
            migrationBuilder.AddColumn<Guid>(
                name: "cliente_caja_id",
                schema: "lanverex",
                table: "empresa",
                type: "uuid",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards whatever values they hold, so rolling back loses
            // that data.
            migrationBuilder.DropColumn(
                name: "cliente_pendiente",
                schema: "lanverex",
                table: "venta_borrador");

            migrationBuilder.DropColumn(
                name: "cliente_caja",
                schema: "lanverex",
                table: "empresa");

            migrationBuilder.DropColumn(
                name: "cliente_caja_id",
                schema: "lanverex",
                table: "empresa");
        }
    }
}
