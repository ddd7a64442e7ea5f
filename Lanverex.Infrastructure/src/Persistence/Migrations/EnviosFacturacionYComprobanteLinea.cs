/*
 * Reshapes the PostgreSQL schema "lanverex" for the model tracked by LanverexDbContext. Up renames
 * the comprobante line's link column from compra_id to comprobante_id and rebuilds its cascade
 * foreign key under the new name. It changes empresa.cuentas_contables from character
 * varying(2000) to text and adds the facturacion_documento_envio table. Down undoes each step in
 * reverse order, so the two methods must stay mirror images.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261203004506_EnviosFacturacionYComprobanteLinea")]
    public partial class EnviosFacturacionYComprobanteLinea : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint is named after the old column, so it is dropped here and recreated
            // under the new name once the rename is done.
            migrationBuilder.DropForeignKey(
                name: "fk_contable_comprobante_linea_compra_id",
                schema: "lanverex",
                table: "contable_comprobante_linea");

            // A rename keeps the existing values in place, so every line still points at the same
            // contable_comprobante row afterwards.
            migrationBuilder.RenameColumn(
                name: "compra_id",
                schema: "lanverex",
                table: "contable_comprobante_linea",
                newName: "comprobante_id");

            // The column keeps its nullability and es_ci_ai collation, and only the store type
            // moves from character varying(2000) to text.
            migrationBuilder.AlterColumn<string>(
                name: "cuentas_contables",
                schema: "lanverex",
                table: "empresa",
                type: "text",
                maxLength: 200,
                nullable: true,
                collation: "es_ci_ai",
                oldClrType: typeof(string),
                oldType: "character varying(2000)",
                oldMaxLength: 2000,
                oldNullable: true,
                oldCollation: "es_ci_ai");

            // Each row records one send of a facturacion document: when it happened, the method
            // used, a short result string, the JSON sent and, if there is one, the JSON received.
            // documento_numero is stored next to documento_id as its own column.
            migrationBuilder.CreateTable(
                name: "facturacion_documento_envio",
                schema: "lanverex",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    documento_id = table.Column<Guid>(type: "uuid", nullable: false),
                    documento_numero = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false, collation: "es_ci_ai"),
                    ocurrido_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    metodo = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false, collation: "es_ci_ai"),
                    resultado = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false, collation: "es_ci_ai"),
                    json_enviado = table.Column<string>(type: "text", maxLength: 200, nullable: false, collation: "C"),
                    json_respuesta = table.Column<string>(type: "text", maxLength: 200, nullable: true, collation: "C")
                },
                constraints: table =>
                {
                    // id is the only key, so one document can have any number of send rows.
                    table.PrimaryKey("pk_facturacion_documento_envio", x => x.id);
                });

            // documento_id gets an index for lookups by document, but this migration adds no
            // foreign key or uniqueness on it.
            migrationBuilder.CreateIndex(
                name: "ix_facturacion_documento_envio_documento_id",
                schema: "lanverex",
                table: "facturacion_documento_envio",
                column: "documento_id");

            // The rule matches the dropped one: deleting a contable_comprobante still deletes its
            // lines.
            migrationBuilder.AddForeignKey(
                name: "fk_contable_comprobante_linea_comprobante_id",
                schema: "lanverex",
                table: "contable_comprobante_linea",
                column: "comprobante_id",
                principalSchema: "lanverex",
                principalTable: "contable_comprobante",
                principalColumn: "id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The new-named constraint has to go before comprobante_id can be renamed back.
            migrationBuilder.DropForeignKey(
                name: "fk_contable_comprobante_linea_comprobante_id",
                schema: "lanverex",
                table: "contable_comprobante_linea");

            // Dropping the table also discards every recorded send.
            migrationBuilder.DropTable(
                name: "facturacion_documento_envio",
                schema: "lanverex");

            migrationBuilder.RenameColumn(
                name: "comprobante_id",
                schema: "lanverex",
                table: "contable_comprobante_linea",
                newName: "compra_id");

            migrationBuilder.AlterColumn<string>(
                name: "cuentas_contables",
                schema: "lanverex",
                table: "empresa",
                type: "character varying(2000)",
                maxLength: 2000,
                nullable: true,
                collation: "es_ci_ai",
                oldClrType: typeof(string),
                oldType: "text",
                oldMaxLength: 200,
                oldNullable: true,
                oldCollation: "es_ci_ai");

            // This restores the constraint that Up dropped, with the same cascade rule.
            migrationBuilder.AddForeignKey(
                name: "fk_contable_comprobante_linea_compra_id",
                schema: "lanverex",
                table: "contable_comprobante_linea",
                column: "compra_id",
                principalSchema: "lanverex",
                principalTable: "contable_comprobante",
                principalColumn: "id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
