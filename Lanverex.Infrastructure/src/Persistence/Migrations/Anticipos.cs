/*
 * Creates, in the lanverex schema of a PostgreSQL database, two tables and four indexes: a table
 * of anticipos (advance payments held for a tercero) and a table of their aplicaciones. Each
 * aplicacion row points back to its anticipo by anticipo_id. Both tables also repeat the
 * tercero_tipo and tercero_id pair, so each can be searched by tercero without joining the other.
 * The two tables are created before any index, because each CreateIndex needs its table to exist.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Anticipos — pagos anticipados / saldos a favor de un tercero.
    /// El valor aplicado de cada anticipo vive en <c>cartera_anticipo_aplicacion</c>.
    /// </summary>
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261202233026_Anticipos")]
    public partial class Anticipos : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Money is numeric(18,4), so the largest value is 14 integer digits and 4 decimals,
            // for example 99999999999999.9999. The tercero's name and document are stored next to
            // tercero_id. The turno_caja_id and recibo_caja_id columns are nullable, so an
            // anticipo can be saved without a cash shift or receipt.
            migrationBuilder.CreateTable(
                name: "cartera_anticipo",
                schema: "lanverex",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    numero = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false, collation: "es_ci_ai"),
                    tercero_tipo = table.Column<int>(type: "integer", nullable: false),
                    tercero_id = table.Column<Guid>(type: "uuid", nullable: false),
                    tercero_nombre = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false, collation: "es_ci_ai"),
                    tercero_documento = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true, collation: "es_ci_ai"),
                    ocurrido_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    valor = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    medio_pago = table.Column<int>(type: "integer", nullable: false),
                    medio_nombre = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false, collation: "es_ci_ai"),
                    referencia = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true, collation: "es_ci_ai"),
                    nota = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true, collation: "es_ci_ai"),
                    turno_caja_id = table.Column<Guid>(type: "uuid", nullable: true),
                    recibo_caja_id = table.Column<Guid>(type: "uuid", nullable: true),
                    usuario_id = table.Column<Guid>(type: "uuid", nullable: false),
                    usuario_nombre = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false, collation: "es_ci_ai")
                },
                constraints: table => table.PrimaryKey("pk_cartera_anticipo", x => x.id));

            // anticipo_id is indexed, but this migration declares no foreign key to
            // cartera_anticipo. The database therefore neither blocks nor cascades the deletion of
            // an anticipo that still has aplicaciones. destino_id is nullable while destino_numero
            // is required, so every aplicacion has a destination number even when it has no
            // destination id.
            migrationBuilder.CreateTable(
                name: "cartera_anticipo_aplicacion",
                schema: "lanverex",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    anticipo_id = table.Column<Guid>(type: "uuid", nullable: false),
                    anticipo_numero = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false, collation: "es_ci_ai"),
                    tercero_tipo = table.Column<int>(type: "integer", nullable: false),
                    tercero_id = table.Column<Guid>(type: "uuid", nullable: false),
                    tercero_nombre = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false, collation: "es_ci_ai"),
                    tercero_documento = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true, collation: "es_ci_ai"),
                    ocurrido_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    valor = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    uso = table.Column<int>(type: "integer", nullable: false),
                    destino_id = table.Column<Guid>(type: "uuid", nullable: true),
                    destino_numero = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false, collation: "es_ci_ai"),
                    usuario_id = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table => table.PrimaryKey("pk_cartera_anticipo_aplicacion", x => x.id));

            // Uniqueness is checked under the column's es_ci_ai collation, so two numero values
            // that the collation treats as equal count as duplicates, and the insert fails.
            migrationBuilder.CreateIndex(
                name: "ix_cartera_anticipo_numero",
                schema: "lanverex",
                table: "cartera_anticipo",
                column: "numero",
                unique: true);

            // tercero_tipo is the leading column, so this index serves filters on tercero_tipo
            // alone or on both columns. A filter on tercero_id alone cannot use the leading column
            // efficiently.
            migrationBuilder.CreateIndex(
                name: "ix_cartera_anticipo_tercero_tipo_tercero_id",
                schema: "lanverex",
                table: "cartera_anticipo",
                columns: new[] { "tercero_tipo", "tercero_id" });

            // Indexes anticipo_id so that all aplicaciones of one anticipo can be found without
            // scanning the whole table. This index is not unique, so one anticipo can have many
            // aplicaciones.
            migrationBuilder.CreateIndex(
                name: "ix_cartera_anticipo_aplicacion_anticipo_id",
                schema: "lanverex",
                table: "cartera_anticipo_aplicacion",
                column: "anticipo_id");

            // Repeats the tercero_tipo and tercero_id column order of the cartera_anticipo index,
            // so the same filter on a tercero can be served by an index on either table.
            migrationBuilder.CreateIndex(
                name: "ix_cartera_anticipo_aplicacion_tercero_tipo_tercero_id",
                schema: "lanverex",
                table: "cartera_anticipo_aplicacion",
                columns: new[] { "tercero_tipo", "tercero_id" });
        }
    }
}
