/*
 * Grants 'accounting.export' to the system Administrador role on migrate up and removes it from
 * all roles on migrate down, using raw SQL.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations;

[DbContext(typeof(LanverexDbContext))]
[Migration("20261207120000_PermisoExportarContabilidad")]
public partial class PermisoExportarContabilidad : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // If no such role exists the SELECT returns nothing and no row is inserted; conflicting
        // rows are skipped.
        migrationBuilder.Sql(
            """
            INSERT INTO lanverex.seguridad_rol_permiso (rol_id, permiso)
            SELECT r.id, 'accounting.export' FROM lanverex.seguridad_rol r
            WHERE r.es_del_sistema AND r.nombre = 'Administrador'
            ON CONFLICT DO NOTHING;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Deletes the grant for all roles, not only Administrador.
        migrationBuilder.Sql("DELETE FROM lanverex.seguridad_rol_permiso WHERE permiso = 'accounting.export';");
    }
}
