/*
 * Grants 'inventory.other-warehouses' on migrate up only to the system role named Administrador,
 * and deletes it from all roles on migrate down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations;

[DbContext(typeof(LanverexDbContext))]
[Migration("20261206130000_PermisoExistenciasOtrasBodegas")]
public partial class PermisoExistenciasOtrasBodegas : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The role must be both flagged es_del_sistema and named Administrador; a non-system role
        // with that name gets nothing.
        migrationBuilder.Sql(
            """
            INSERT INTO lanverex.seguridad_rol_permiso (rol_id, permiso)
            SELECT r.id, 'inventory.other-warehouses' FROM lanverex.seguridad_rol r
            WHERE r.es_del_sistema AND r.nombre = 'Administrador'
            ON CONFLICT DO NOTHING;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Deletes every row with this permission, whatever role holds it.
        migrationBuilder.Sql("DELETE FROM lanverex.seguridad_rol_permiso WHERE permiso = 'inventory.other-warehouses';");
    }
}
