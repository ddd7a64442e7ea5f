/*
 * Adds two nullable uuid columns, cliente_id and lista_precios_id, to lanverex.restaurante_pedido,
 * and Down drops the same two so a rollback returns the table to its earlier shape.
 */
using System;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261209213235_ClienteYListaEnCuenta")]
    public partial class ClienteYListaEnCuenta : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, existing rows take the new column without a default and read it as
            // null.
            migrationBuilder.AddColumn<Guid>(
                name: "cliente_id",
                schema: "lanverex",
                table: "restaurante_pedido",
                type: "uuid",
                nullable: true);

            // Only the bare column is created here, with no foreign key or index.
            migrationBuilder.AddColumn<Guid>(
                name: "lista_precios_id",
                schema: "lanverex",
                table: "restaurante_pedido",
                type: "uuid",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any values stored in these columns.
            migrationBuilder.DropColumn(
                name: "cliente_id",
                schema: "lanverex",
                table: "restaurante_pedido");

            migrationBuilder.DropColumn(
                name: "lista_precios_id",
                schema: "lanverex",
                table: "restaurante_pedido");
        }
    }
}
