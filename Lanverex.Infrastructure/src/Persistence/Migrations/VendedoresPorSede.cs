/*
 * EF Core migration on the lanverex.venta_vendedor table that replaces the uuid column usuario_id
 * and its index with a nullable sucursales text column of at most 2000 characters, using the
 * es_ci_ai collation. Down undoes these steps in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261206001521_VendedoresPorSede")]
    public partial class VendedoresPorSede : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index is removed first because it is built on usuario_id, which is dropped next.
            migrationBuilder.DropIndex(
                name: "ix_venta_vendedor_usuario_id",
                schema: "lanverex",
                table: "venta_vendedor");

            // Any stored usuario_id values are discarded here, and Down does not bring them back.
            migrationBuilder.DropColumn(
                name: "usuario_id",
                schema: "lanverex",
                table: "venta_vendedor");

            // Being nullable, the column needs no default, and existing rows get null.
            migrationBuilder.AddColumn<string>(
                name: "sucursales",
                schema: "lanverex",
                table: "venta_vendedor",
                type: "character varying(2000)",
                maxLength: 2000,
                nullable: true,
                collation: "es_ci_ai");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "sucursales",
                schema: "lanverex",
                table: "venta_vendedor");

            // Restored as a nullable uuid, so every existing row comes back with null.
            migrationBuilder.AddColumn<Guid>(
                name: "usuario_id",
                schema: "lanverex",
                table: "venta_vendedor",
                type: "uuid",
                nullable: true);

            // Recreated only after the column exists, under the same name Up dropped.
            migrationBuilder.CreateIndex(
                name: "ix_venta_vendedor_usuario_id",
                schema: "lanverex",
                table: "venta_vendedor",
                column: "usuario_id");
        }
    }
}
