/*
 * Adds a nullable uuid column pedido_id to the lanverex.restaurante_reserva table when applied,
 * and removes it when rolled back.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261203205057_ReservaConCuenta")]
    public partial class ReservaConCuenta : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing reservation rows get null and need no default value.
            migrationBuilder.AddColumn<Guid>(
                name: "pedido_id",
                schema: "lanverex",
                table: "restaurante_reserva",
                type: "uuid",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every pedido_id value stored since Up ran.
            migrationBuilder.DropColumn(
                name: "pedido_id",
                schema: "lanverex",
                table: "restaurante_reserva");
        }
    }
}
