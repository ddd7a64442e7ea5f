/*
 * Rolls back a schema step in the lanverex schema: Down drops the caja_concepto and
 * tesoreria_documento tables, the pagada_con column of compra, and the concepto, cuenta and
 * tercero columns of caja_movimiento together with their index.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable
#pragma warning disable CA1814

namespace Lanverex.Infrastructure.Persistence.Migrations;

public partial class ConceptosDeCajaYTesoreria : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Both tables are dropped whole, so any rows they hold are lost on rollback.
        migrationBuilder.DropTable(
            name: "caja_concepto",
            schema: "lanverex");

        migrationBuilder.DropTable(
            name: "tesoreria_documento",
            schema: "lanverex");

        // The index is removed first so no index still covers concepto_id when that column is
        // dropped below.
        migrationBuilder.DropIndex(
            name: "ix_caja_movimiento_concepto_id",
            table: "caja_movimiento",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "pagada_con",
            table: "compra",
            schema: "lanverex");

        // Dropping these columns discards their stored values, and rolling back cannot restore
        // them.
        migrationBuilder.DropColumn(
            name: "concepto_id",
            table: "caja_movimiento",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "concepto_nombre",
            table: "caja_movimiento",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "cuenta",
            table: "caja_movimiento",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "tercero_documento",
            table: "caja_movimiento",
            schema: "lanverex");

        migrationBuilder.DropColumn(
            name: "tercero_nombre",
            table: "caja_movimiento",
            schema: "lanverex");
    }
}
