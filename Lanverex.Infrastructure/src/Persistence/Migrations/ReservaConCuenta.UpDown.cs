/*
 * Links reservations to accounts by adding a nullable uuid column cuenta_id to reservas, indexing
 * it, and making it a foreign key to cuentas.id. Down undoes these steps in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261203205057_ReservaConCuenta")]
    public partial class ReservaConCuenta : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing reservas rows can take the column with no default and no
            // account assigned.
            migrationBuilder.AddColumn<Guid>(
                name: "cuenta_id",
                table: "reservas",
                type: "uuid",
                nullable: true
            );

            // The index speeds lookups of reservas by account and the referential check run when a
            // cuentas row is deleted.
            migrationBuilder.CreateIndex(
                name: "ix_reservas_cuenta_id",
                table: "reservas",
                column: "cuenta_id"
            );

            // Restrict makes deleting a cuentas row fail while any reserva still references it.
            // Rows whose cuenta_id is null are not checked.
            migrationBuilder.AddForeignKey(
                name: "FK_reservas_cuentas_cuenta_id",
                table: "reservas",
                column: "cuenta_id",
                principalTable: "cuentas",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict
            );
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(name: "FK_reservas_cuentas_cuenta_id", table: "reservas");

            migrationBuilder.DropIndex(name: "ix_reservas_cuenta_id", table: "reservas");

            // Dropping the column discards any account links stored since Up ran.
            migrationBuilder.DropColumn(name: "cuenta_id", table: "reservas");
        }
    }
}
