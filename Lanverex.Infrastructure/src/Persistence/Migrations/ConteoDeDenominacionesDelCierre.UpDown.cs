/*
 * Adds a lanverex.caja_turno_denominacion table in which each row holds one denominacion value and
 * its cantidad for a caja_turno row, and drops that table on rollback. Up creates the table with
 * its key and foreign key first, then indexes the foreign key column.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace Lanverex.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(LanverexDbContext))]
[Migration("20261208195036_ConteoDeDenominacionesDelCierre")]
public partial class ConteoDeDenominacionesDelCierre : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The id uses identity by default, so PostgreSQL generates it unless an insert supplies
        // one; denominacion keeps two decimals, so 0.5 is stored as 0.50.
        migrationBuilder.CreateTable(
            name: "caja_turno_denominacion",
            schema: "lanverex",
            columns: table => new
            {
                id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                turno_caja_id = table.Column<long>(type: "bigint", nullable: false),
                denominacion = table.Column<decimal>(type: "numeric(18,2)", nullable: false),
                cantidad = table.Column<int>(type: "integer", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_caja_turno_denominacion", x => x.id);
                // Cascade delete removes a shift's denominacion rows when its caja_turno row is
                // deleted, so no child row can point at a missing shift.
                table.ForeignKey(
                    name: "fk_caja_turno_denominacion_turno_caja_id",
                    column: x => x.turno_caja_id,
                    principalSchema: "lanverex",
                    principalTable: "caja_turno",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // PostgreSQL does not index foreign key columns itself, so this index serves lookups by
        // shift and the cascade deletes.
        migrationBuilder.CreateIndex(
            name: "ix_caja_turno_denominacion_turno_caja_id",
            schema: "lanverex",
            table: "caja_turno_denominacion",
            column: "turno_caja_id");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also drops its key, foreign key and index, and discards all stored
        // counts.
        migrationBuilder.DropTable(
            name: "caja_turno_denominacion",
            schema: "lanverex");
    }
}
