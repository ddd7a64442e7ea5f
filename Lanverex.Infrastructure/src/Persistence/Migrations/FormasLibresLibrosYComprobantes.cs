/*
 * An Entity Framework Core migration for PostgreSQL that adds retention-voucher storage under the
 * lanverex schema. Up adds two nullable text columns to existing tables, then creates a voucher
 * table and a per-type counter table, and then adds two unique indexes on the voucher table. Down
 * undoes these steps in reverse order, removing the tables before the columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261209054653_FormasLibresLibrosYComprobantes")]
    public partial class FormasLibresLibrosYComprobantes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable and has no default, existing rows get null. The
            // es_ci_ai collation must already exist in the database, or this statement fails.
            migrationBuilder.AddColumn<string>(
                name: "codigo",
                schema: "lanverex",
                table: "contable_concepto_retencion",
                type: "character varying(10)",
                maxLength: 10,
                nullable: true,
                collation: "es_ci_ai");

            // The column allows up to 30 characters and is also nullable, so existing purchases
            // need no value.
            migrationBuilder.AddColumn<string>(
                name: "numero_control",
                schema: "lanverex",
                table: "compra",
                type: "character varying(30)",
                maxLength: 30,
                nullable: true,
                collation: "es_ci_ai");

            // The valor column is numeric(18,2), which holds up to 16 integer digits and two
            // decimals; PostgreSQL rounds 1234.567 to 1234.57 when storing it. Only the primary
            // key is declared here, so compra_id and usuario_id are plain uuid columns.
            migrationBuilder.CreateTable(
                name: "comprobante_retencion",
                schema: "lanverex",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    tipo = table.Column<int>(type: "integer", nullable: false),
                    numero = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false, collation: "es_ci_ai"),
                    consecutivo = table.Column<long>(type: "bigint", nullable: false),
                    emitido_el = table.Column<DateOnly>(type: "date", nullable: false),
                    compra_id = table.Column<Guid>(type: "uuid", nullable: false),
                    valor = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    creado_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    usuario_id = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_comprobante_retencion", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "comprobante_retencion_consecutivo",
                schema: "lanverex",
                columns: table => new
                {
                    tipo = table.Column<int>(type: "integer", nullable: false),
                    siguiente = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // Keying on tipo allows at most one siguiente counter row per voucher type.
                    table.PrimaryKey("pk_comprobante_retencion_consecutivo", x => x.tipo);
                });

            // Allows at most one voucher of each tipo per compra, so inserting a second row with
            // the same pair fails.
            migrationBuilder.CreateIndex(
                name: "ix_comprobante_retencion_compra_id_tipo",
                schema: "lanverex",
                table: "comprobante_retencion",
                columns: new[] { "compra_id", "tipo" },
                unique: true);

            // Consecutive numbers are unique within a tipo but may repeat across types: tipo 1
            // with consecutivo 5 and tipo 2 with consecutivo 5 can both exist.
            migrationBuilder.CreateIndex(
                name: "ix_comprobante_retencion_tipo_consecutivo",
                schema: "lanverex",
                table: "comprobante_retencion",
                columns: new[] { "tipo", "consecutivo" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also drops its two indexes, so no separate DropIndex calls are
            // needed.
            migrationBuilder.DropTable(
                name: "comprobante_retencion",
                schema: "lanverex");

            migrationBuilder.DropTable(
                name: "comprobante_retencion_consecutivo",
                schema: "lanverex");

            // Dropping the columns discards any values already stored in them.
            migrationBuilder.DropColumn(
                name: "codigo",
                schema: "lanverex",
                table: "contable_concepto_retencion");

            migrationBuilder.DropColumn(
                name: "numero_control",
                schema: "lanverex",
                table: "compra");
        }
    }
}
