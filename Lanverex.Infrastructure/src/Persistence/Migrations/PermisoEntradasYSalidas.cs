/*
 * Grants 'cash.movements' on migrate up to the system Administrador role and to each role already
 * holding 'cash.close', and deletes it from all roles on migrate down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations;

[DbContext(typeof(LanverexDbContext))]
[Migration("20261206120000_PermisoEntradasYSalidas")]
public partial class PermisoEntradasYSalidas : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Inserts one row per matching role; ON CONFLICT DO NOTHING skips rows that would break a
        // unique constraint instead of failing the migration.
        migrationBuilder.Sql(
            """
            INSERT INTO lanverex.seguridad_rol_permiso (rol_id, permiso)
            SELECT r.id, 'cash.movements' FROM lanverex.seguridad_rol r
            WHERE (r.es_del_sistema AND r.nombre = 'Administrador')
               OR EXISTS (SELECT 1 FROM lanverex.seguridad_rol_permiso p WHERE p.rol_id = r.id AND p.permiso = 'cash.close')
            ON CONFLICT DO NOTHING;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Removes the permission from every role, including grants made outside Up.
        migrationBuilder.Sql("DELETE FROM lanverex.seguridad_rol_permiso WHERE permiso = 'cash.movements';");
    }
}
