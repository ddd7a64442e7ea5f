/*
 * Reverts this migration's schema changes in the lanverex schema by removing the
 * venta_sin_conexion_retenida table and rebuilding the caja_turno index on caja_id and estado.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class TurnoUnicoYVentasSinConexionRetenidas : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "venta_sin_conexion_retenida",
                schema: "lanverex");

            // The old index must be dropped first, since the recreated one reuses the same name in
            // the same schema.
            migrationBuilder.DropIndex(
                name: "ix_caja_turno_caja_id_estado",
                schema: "lanverex",
                table: "caja_turno");

            // No unique flag is passed, so EF Core creates a non-unique index here.
            migrationBuilder.CreateIndex(
                name: "ix_caja_turno_caja_id_estado",
                schema: "lanverex",
                table: "caja_turno",
                columns: new[] { "caja_id", "estado" });
        }
    }
}
