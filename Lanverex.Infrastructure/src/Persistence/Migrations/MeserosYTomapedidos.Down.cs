/*
 * Undoes the MeserosYTomapedidos schema changes in the lanverex schema. It first deletes role
 * grants for two permission keys as raw SQL, then drops the restaurante_mesero and
 * restaurante_propina_pago tables, then drops the added columns from seguridad_terminal,
 * restaurante_mesa and empresa.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class MeserosYTomapedidos : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes every role's grant of these two keys. These are data rows, not schema
            // objects, so the drop calls below would leave them in place.
            migrationBuilder.Sql(@"DELETE FROM lanverex.seguridad_rol_permiso WHERE permiso IN ('tables.transfer', 'waiters.manage');");

            // Dropping the table discards every stored row along with its structure.
            migrationBuilder.DropTable(
                name: "restaurante_mesero",
                schema: "lanverex");

            migrationBuilder.DropTable(
                name: "restaurante_propina_pago",
                schema: "lanverex");

            // Dropping these two terminal columns discards each terminal's stored values for them.
            migrationBuilder.DropColumn(
                name: "tomapedidos",
                table: "seguridad_terminal",
                schema: "lanverex");

            migrationBuilder.DropColumn(
                name: "tomapedidos_decidido_por",
                table: "seguridad_terminal",
                schema: "lanverex");

            // Removes each table's waiter assignment column.
            migrationBuilder.DropColumn(
                name: "mesero_id",
                table: "restaurante_mesa",
                schema: "lanverex");

            // These three empresa columns hold per-company settings, and rolling back loses the
            // values.
            migrationBuilder.DropColumn(
                name: "pedir_mesero",
                table: "empresa",
                schema: "lanverex");

            migrationBuilder.DropColumn(
                name: "propina_cocina_pct",
                table: "empresa",
                schema: "lanverex");

            migrationBuilder.DropColumn(
                name: "reparto_propina",
                table: "empresa",
                schema: "lanverex");
        }
    }
}
