/*
 * Down drops three tables from the lanverex schema and the es_integracion column from
 * seguridad_usuario.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class Integraciones : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropTable deletes the table together with all rows stored in it.
            migrationBuilder.DropTable(
                name: "integracion_respuesta_guardada",
                schema: "lanverex");

            migrationBuilder.DropTable(
                name: "integracion_uso_diario",
                schema: "lanverex");

            migrationBuilder.DropTable(
                name: "integracion",
                schema: "lanverex");

            // Only this column is removed; seguridad_usuario and its other columns stay in place.
            migrationBuilder.DropColumn(
                name: "es_integracion",
                schema: "lanverex",
                table: "seguridad_usuario");
        }
    }
}
