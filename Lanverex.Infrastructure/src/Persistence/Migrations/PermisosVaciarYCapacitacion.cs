/*
 * Adds the data.reset and training.manage permissions to the system role named Administrador, and
 * removes them again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261204200000_PermisosVaciarYCapacitacion")]
    public partial class PermisosVaciarYCapacitacion : Migration
    {
        /// <summary>
        /// The cross join yields one row per permission for each matching role, so one role gives
        /// two rows; no matching role inserts nothing, and ON CONFLICT skips rows that hit a unique
        /// constraint.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Otorgamos explícitamente data.reset (vaciado de cartera y datos
            // operativos) y training.manage (capacitación) al rol del sistema
            // "Administrador".
            migrationBuilder.Sql(@"INSERT INTO lanverex.seguridad_rol_permiso (rol_id, permiso)
SELECT r.id, p.permiso FROM lanverex.seguridad_rol r
CROSS JOIN (VALUES ('data.reset'), ('training.manage')) AS p(permiso)
WHERE r.es_del_sistema AND r.nombre = 'Administrador'
ON CONFLICT DO NOTHING;");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Deletes both permissions from every role, not only Administrador.
            migrationBuilder.Sql(
                "DELETE FROM lanverex.seguridad_rol_permiso WHERE permiso IN ('data.reset', 'training.manage');");
        }
    }
}
