using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

// Los roles ganan los permisos de la caja:
//  - sales.remove-line, sales.clear: quitarle un ítem a una orden / vaciarla.
//  - tables.void-sent: sacarle ítems EMITIDOS a una orden enviada.
//    Supervisor/Administrador siempre; quien ya podía ANULAR una venta
//    (sales.void) gana también estos permisos.
// Down: retira los permisos insertados (ON CONFLICT DO NOTHING deja la ida
// idempotente).
namespace Lanverex.Infrastructure.Persistence.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(LanverexDbContext))]
    [Migration("20261130230000_PermisosDeCaja")]
    public partial class PermisosDeCaja : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each qualifying role gets two rows from the cross join. A role named Administrador
            // or Supervisor qualifies by name only when is_system is set; otherwise it needs
            // sales.void.
            migrationBuilder.Sql("""
                INSERT INTO role_permissions (role_id, permission)
                SELECT r.id, p.permission FROM roles r
                CROSS JOIN (VALUES ('sales.remove-line'), ('sales.clear')) AS p(permission)
                WHERE (r.is_system AND r.name IN ('Administrador', 'Supervisor'))
                   OR EXISTS (SELECT 1 FROM role_permissions v WHERE v.role_id = r.id AND v.permission = 'sales.void')
                ON CONFLICT DO NOTHING;
                """);
            // Same role filter as above; neither insert adds sales.void, so their order does not
            // matter.
            migrationBuilder.Sql("""
                INSERT INTO role_permissions (role_id, permission)
                SELECT r.id, 'tables.void-sent' FROM roles r
                WHERE (r.is_system AND r.name IN ('Administrador', 'Supervisor'))
                   OR EXISTS (SELECT 1 FROM role_permissions v WHERE v.role_id = r.id AND v.permission = 'sales.void')
                ON CONFLICT DO NOTHING;
                """);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Deletes every row holding these three permissions, including grants made before Up
            // ran or by hand afterwards, so Down leaves no role with them.
            migrationBuilder.Sql(
                "DELETE FROM role_permissions WHERE permission IN ('sales.remove-line', 'sales.clear', 'tables.void-sent');");
        }
    }
}
