/*
 * Schema migration that, on Up, extends the lanverex schema for fiscal printing: two nullable
 * columns on caja_turno, a non-null flag on caja, and a new documento_impresora_fiscal table with
 * two indexes. Down undoes each change, so rolling back discards any data stored in them.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261209035149_ImpresoraFiscal")]
    public partial class ImpresoraFiscal : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing caja_turno rows need no value; the es_ci_ai collation must
            // already exist in the PostgreSQL database or this statement fails.
            migrationBuilder.AddColumn<string>(
                name: "serial_maquina_fiscal",
                schema: "lanverex",
                table: "caja_turno",
                type: "character varying(20)",
                maxLength: 20,
                nullable: true,
                collation: "es_ci_ai");

            // Also nullable, so existing shifts simply hold null here after the migration.
            migrationBuilder.AddColumn<int>(
                name: "z_fiscal",
                schema: "lanverex",
                table: "caja_turno",
                type: "integer",
                nullable: true);

            // Adding a non-null column to a table that has rows needs a default; defaultValue
            // false fills every existing caja row, so this migration switches no caja to fiscal
            // printing.
            migrationBuilder.AddColumn<bool>(
                name: "usa_impresora_fiscal",
                schema: "lanverex",
                table: "caja",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // numero_fiscal, serial_maquina, numero_z and impreso_utc are nullable, so a row can
            // be inserted without them; intentos is required and has no default here, so inserts
            // must supply it.
            migrationBuilder.CreateTable(
                name: "documento_impresora_fiscal",
                schema: "lanverex",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    venta_id = table.Column<Guid>(type: "uuid", nullable: false),
                    caja_id = table.Column<Guid>(type: "uuid", nullable: false),
                    tipo = table.Column<int>(type: "integer", nullable: false),
                    creado_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    numero_fiscal = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true, collation: "es_ci_ai"),
                    serial_maquina = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true, collation: "es_ci_ai"),
                    numero_z = table.Column<int>(type: "integer", nullable: true),
                    impreso_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    intentos = table.Column<int>(type: "integer", nullable: false),
                    ultimo_error = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true, collation: "es_ci_ai")
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_documento_impresora_fiscal", x => x.id);
                });

            // Ordered caja_id then impreso_utc, this index serves lookups by caja, optionally
            // narrowed by impreso_utc, but not queries on impreso_utc alone.
            migrationBuilder.CreateIndex(
                name: "ix_documento_impresora_fiscal_caja_id_impreso_utc",
                schema: "lanverex",
                table: "documento_impresora_fiscal",
                columns: new[] { "caja_id", "impreso_utc" });

            // Unique, so the database rejects a second row with the same venta_id, allowing at
            // most one documento_impresora_fiscal per venta.
            migrationBuilder.CreateIndex(
                name: "ix_documento_impresora_fiscal_venta_id",
                schema: "lanverex",
                table: "documento_impresora_fiscal",
                column: "venta_id",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its primary key and both indexes, so they need no
            // separate DropIndex calls.
            migrationBuilder.DropTable(
                name: "documento_impresora_fiscal",
                schema: "lanverex");

            // Dropped columns lose their values; running Up again restores them empty, with
            // usa_impresora_fiscal back to false.
            migrationBuilder.DropColumn(
                name: "serial_maquina_fiscal",
                schema: "lanverex",
                table: "caja_turno");

            migrationBuilder.DropColumn(
                name: "z_fiscal",
                schema: "lanverex",
                table: "caja_turno");

            migrationBuilder.DropColumn(
                name: "usa_impresora_fiscal",
                schema: "lanverex",
                table: "caja");
        }
    }
}
