/*
 * Adds currency, exchange-rate and conversion columns to the venta_pago, venta_lista_precios,
 * venta, empresa, caja_turno_denominacion, caja_turno_arqueo and caja_medio_pago tables in the
 * lanverex schema. It also creates the moneda, moneda_tipo_tasa and moneda_tasa tables, and then
 * indexes them. Up runs in a fixed order: it drops the two cash-shift primary keys, adds the new
 * columns with defaults that fill existing rows, then rebuilds those keys to include moneda. Each
 * rate row in moneda_tasa points at its rate type through a restricting foreign key. Currency
 * codes and rate-type codes must be unique only among rows whose eliminado_utc is null.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261209002804_MultimonedaYPaises")]
    public partial class MultimonedaYPaises : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The key has to be dropped before its column set can change; it is added back further
            // down with moneda as an extra column.
            migrationBuilder.DropPrimaryKey(
                name: "pk_caja_turno_denominacion",
                schema: "lanverex",
                table: "caja_turno_denominacion");

            // Same reason as the key above: caja_turno_arqueo's key is rebuilt later with moneda
            // included.
            migrationBuilder.DropPrimaryKey(
                name: "pk_caja_turno_arqueo",
                schema: "lanverex",
                table: "caja_turno_arqueo");

            // Non-null columns added to a table that already has rows need a default, so every
            // existing payment gets 0 here. numeric(18,4) allows 14 digits before the point and 4
            // after, e.g. 12345678901234.5678.
            migrationBuilder.AddColumn<decimal>(
                name: "cambio_moneda",
                schema: "lanverex",
                table: "venta_pago",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "entregado_moneda",
                schema: "lanverex",
                table: "venta_pago",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Nullable with no default, so existing payments keep NULL. The 3-character limit
            // matches every other moneda column in this migration and moneda.codigo.
            migrationBuilder.AddColumn<string>(
                name: "moneda",
                schema: "lanverex",
                table: "venta_pago",
                type: "character varying(3)",
                maxLength: 3,
                nullable: true,
                collation: "es_ci_ai");

            migrationBuilder.AddColumn<string>(
                name: "moneda_cambio",
                schema: "lanverex",
                table: "venta_pago",
                type: "character varying(3)",
                maxLength: 3,
                nullable: true,
                collation: "es_ci_ai");

            // Rates use numeric(20,8), which allows 12 integer digits and 8 fractional ones, e.g.
            // 4036.12345678. Existing rows get 1 rather than 0, so an amount multiplied or divided
            // by this rate stays the same (100 × 1 = 100), where 0 would zero it or fail a
            // division.
            migrationBuilder.AddColumn<decimal>(
                name: "tasa",
                schema: "lanverex",
                table: "venta_pago",
                type: "numeric(20,8)",
                precision: 20,
                scale: 8,
                nullable: false,
                defaultValue: 1m);

            // A nullable uuid with no default, so existing payments carry NULL. No foreign key is
            // declared for it in this migration.
            migrationBuilder.AddColumn<Guid>(
                name: "tipo_tasa_id",
                schema: "lanverex",
                table: "venta_pago",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "valor_moneda",
                schema: "lanverex",
                table: "venta_pago",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Price lists get the same nullable rate-type reference as payments; existing lists
            // keep NULL.
            migrationBuilder.AddColumn<Guid>(
                name: "tipo_tasa_id",
                schema: "lanverex",
                table: "venta_lista_precios",
                type: "uuid",
                nullable: true);

            // igtf and igtf_base start at 0 for every existing sale.
            migrationBuilder.AddColumn<decimal>(
                name: "igtf",
                schema: "lanverex",
                table: "venta",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "igtf_base",
                schema: "lanverex",
                table: "venta",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Nullable, so existing sales have no reference currency. empresa.moneda_referencia,
            // added below, is instead non-null with a default.
            migrationBuilder.AddColumn<string>(
                name: "moneda_referencia",
                schema: "lanverex",
                table: "venta",
                type: "character varying(3)",
                maxLength: 3,
                nullable: true,
                collation: "es_ci_ai");

            // Unlike tasa_precios below, this rate is nullable with no default, so existing sales
            // get NULL and not 1.
            migrationBuilder.AddColumn<decimal>(
                name: "tasa_oficial",
                schema: "lanverex",
                table: "venta",
                type: "numeric(20,8)",
                precision: 20,
                scale: 8,
                nullable: true);

            // Defaults to 1 for existing sales, for the same reason as venta_pago.tasa.
            migrationBuilder.AddColumn<decimal>(
                name: "tasa_precios",
                schema: "lanverex",
                table: "venta",
                type: "numeric(20,8)",
                precision: 20,
                scale: 8,
                nullable: false,
                defaultValue: 1m);

            migrationBuilder.AddColumn<Guid>(
                name: "tipo_tasa_precios_id",
                schema: "lanverex",
                table: "venta",
                type: "uuid",
                nullable: true);

            // total_referencia starts at 0 for existing sales, not at a value computed from their
            // current totals.
            migrationBuilder.AddColumn<decimal>(
                name: "total_referencia",
                schema: "lanverex",
                table: "venta",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Existing companies get false.
            migrationBuilder.AddColumn<bool>(
                name: "exige_tasa_del_dia",
                schema: "lanverex",
                table: "empresa",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Uses numeric(18,4), like the amount columns, and starts at 0 for existing companies.
            migrationBuilder.AddColumn<decimal>(
                name: "igtf_porcentaje",
                schema: "lanverex",
                table: "empresa",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Non-null with default "COP", so every existing company row is filled with that code.
            // moneda_referencia below gets the same default, so both columns start out equal.
            migrationBuilder.AddColumn<string>(
                name: "moneda_legal",
                schema: "lanverex",
                table: "empresa",
                type: "character varying(3)",
                maxLength: 3,
                nullable: false,
                collation: "es_ci_ai",
                defaultValue: "COP");

            migrationBuilder.AddColumn<string>(
                name: "moneda_referencia",
                schema: "lanverex",
                table: "empresa",
                type: "character varying(3)",
                maxLength: 3,
                nullable: false,
                collation: "es_ci_ai",
                defaultValue: "COP");

            // A nullable rate-type reference on the company, left NULL for existing rows.
            migrationBuilder.AddColumn<Guid>(
                name: "tipo_tasa_precios_id",
                schema: "lanverex",
                table: "empresa",
                type: "uuid",
                nullable: true);

            // Non-null with an empty-string default, so existing denomination rows get that value
            // before the key is rebuilt with moneda as one of its columns.
            migrationBuilder.AddColumn<string>(
                name: "moneda",
                schema: "lanverex",
                table: "caja_turno_denominacion",
                type: "character varying(3)",
                maxLength: 3,
                nullable: false,
                collation: "es_ci_ai",
                defaultValue: "");

            // Same as the denomination column: existing arqueo rows are filled with the default,
            // and the key is then rebuilt over it.
            migrationBuilder.AddColumn<string>(
                name: "moneda",
                schema: "lanverex",
                table: "caja_turno_arqueo",
                type: "character varying(3)",
                maxLength: 3,
                nullable: false,
                collation: "es_ci_ai",
                defaultValue: "");

            // Existing payment methods get false.
            migrationBuilder.AddColumn<bool>(
                name: "causa_igtf",
                schema: "lanverex",
                table: "caja_medio_pago",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Nullable on caja_medio_pago, unlike the non-null moneda on the two cash-shift
            // tables.
            migrationBuilder.AddColumn<string>(
                name: "moneda",
                schema: "lanverex",
                table: "caja_medio_pago",
                type: "character varying(3)",
                maxLength: 3,
                nullable: true,
                collation: "es_ci_ai");

            migrationBuilder.AddColumn<Guid>(
                name: "tipo_tasa_id",
                schema: "lanverex",
                table: "caja_medio_pago",
                type: "uuid",
                nullable: true);

            // This key is only possible after moneda exists. A shift may now hold the same valor
            // once per currency, e.g. (turno, "A", 10) and (turno, "B", 10) are both allowed.
            migrationBuilder.AddPrimaryKey(
                name: "pk_caja_turno_denominacion",
                schema: "lanverex",
                table: "caja_turno_denominacion",
                columns: new[] { "turno_caja_id", "moneda", "valor" });

            // A shift may now hold one arqueo row per combination of medio_pago and moneda.
            migrationBuilder.AddPrimaryKey(
                name: "pk_caja_turno_arqueo",
                schema: "lanverex",
                table: "caja_turno_arqueo",
                columns: new[] { "turno_caja_id", "medio_pago", "moneda" });

            // Soft deletion is recorded in eliminado_utc and eliminado_por_id instead of removing
            // the row. The codigo index below relies on eliminado_utc.
            migrationBuilder.CreateTable(
                name: "moneda",
                schema: "lanverex",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    codigo = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: false, collation: "es_ci_ai"),
                    nombre = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false, collation: "es_ci_ai"),
                    simbolo = table.Column<string>(type: "character varying(6)", maxLength: 6, nullable: false, collation: "es_ci_ai"),
                    decimales = table.Column<int>(type: "integer", nullable: false),
                    activo = table.Column<bool>(type: "boolean", nullable: false),
                    eliminado_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    eliminado_por_id = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    // The key is the uuid id, not codigo, so uniqueness of codigo comes only from
                    // the filtered index created later.
                    table.PrimaryKey("pk_moneda", x => x.id);
                });

            // moneda here is a plain 3-character code, with no foreign key to the moneda table.
            // origen and es_oficial are stored as an integer and a boolean.
            migrationBuilder.CreateTable(
                name: "moneda_tipo_tasa",
                schema: "lanverex",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    codigo = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false, collation: "es_ci_ai"),
                    nombre = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false, collation: "es_ci_ai"),
                    moneda = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: false, collation: "es_ci_ai"),
                    origen = table.Column<int>(type: "integer", nullable: false),
                    es_oficial = table.Column<bool>(type: "boolean", nullable: false),
                    activo = table.Column<bool>(type: "boolean", nullable: false),
                    eliminado_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    eliminado_por_id = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    // As with moneda, codigo uniqueness comes from a filtered index, not from the
                    // key.
                    table.PrimaryKey("pk_moneda_tipo_tasa", x => x.id);
                });

            // Each row holds one rate value for one rate type, starting at vigente_desde_utc.
            // usuario_id and nota are optional.
            migrationBuilder.CreateTable(
                name: "moneda_tasa",
                schema: "lanverex",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    tipo_tasa_id = table.Column<Guid>(type: "uuid", nullable: false),
                    vigente_desde_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    valor = table.Column<decimal>(type: "numeric(20,8)", precision: 20, scale: 8, nullable: false),
                    origen = table.Column<int>(type: "integer", nullable: false),
                    usuario_id = table.Column<Guid>(type: "uuid", nullable: true),
                    nota = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true, collation: "es_ci_ai")
                },
                constraints: table =>
                {
                    // Uses a surrogate key, so two rates for the same type and instant are not
                    // rejected by any constraint in this migration.
                    table.PrimaryKey("pk_moneda_tasa", x => x.id);
                    // With Restrict, deleting a moneda_tipo_tasa row that still has rates fails
                    // instead of cascading, so rate history is kept unless its rows are removed
                    // first.
                    table.ForeignKey(
                        name: "fk_moneda_tasa_tipo_tasa_id",
                        column: x => x.tipo_tasa_id,
                        principalSchema: "lanverex",
                        principalTable: "moneda_tipo_tasa",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The filter makes codigo unique only among rows where eliminado_utc is null. Two rows
            // coded "X" are allowed if one has been soft-deleted, while two active "X" rows are
            // rejected.
            migrationBuilder.CreateIndex(
                name: "ix_moneda_codigo",
                schema: "lanverex",
                table: "moneda",
                column: "codigo",
                unique: true,
                filter: "eliminado_utc IS NULL");

            // A non-unique composite index with tipo_tasa_id first, which suits lookups of one
            // type's rates ordered or ranged by vigente_desde_utc.
            migrationBuilder.CreateIndex(
                name: "ix_moneda_tasa_tipo_tasa_id_vigente_desde_utc",
                schema: "lanverex",
                table: "moneda_tasa",
                columns: new[] { "tipo_tasa_id", "vigente_desde_utc" });

            // The same filtered uniqueness as ix_moneda_codigo, applied to rate-type codes of up
            // to 20 characters.
            migrationBuilder.CreateIndex(
                name: "ix_moneda_tipo_tasa_codigo",
                schema: "lanverex",
                table: "moneda_tipo_tasa",
                column: "codigo",
                unique: true,
                filter: "eliminado_utc IS NULL");
        }
    }
}
