using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Separa permisos: descuentos en vivo por <c>sales.discount</c> en lugar de
    /// <c>max_discount_percent &gt; 0</c>, tope de ventas aparcadas específico y
    /// permisos propios para convertir/devolver, crear productos y editar ventas.
    /// A los roles existentes se les otorga el equivalente del permiso que ejercían
    /// de facto, para no modificar la operación. Los roles de sistema Administrador
    /// y Supervisor reciben los permisos nuevos; los descuentos solo se otorgan a
    /// roles con tope de descuento mayor que cero.
    /// </summary>
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261130234549_PermisosSeparados")]
    public partial class PermisosSeparados : Migration
    {
        /// <summary>Permiso nuevo ← permiso base del que hereda de facto.</summary>
        private static readonly (string New, string Base)[] Equivalents =
        {
            ("pos.convert_to_sale", "sales.create"),
            ("pos.return", "sales.create"),
            ("inventory.product.create", "inventory.product.edit"),
            ("sales.edit", "sales.create"),
        };

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Not null with default 0, so existing business_profile rows get 0.
            migrationBuilder.AddColumn<int>(
                name: "max_held_sales",
                table: "business_profile",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Each new permission goes to the Administrador and Supervisor system roles and to
            // every role that already holds its base permission. Each base is an existing
            // permission, not another new one, so the order of Equivalents does not matter. Rows
            // that hit a conflict are skipped.
            foreach (var (n, b) in Equivalents)
                migrationBuilder.Sql(
                    $"""
                    INSERT INTO role_permissions (role_id, permission)
                    SELECT r.id, '{n}' FROM roles r
                    WHERE (r.is_system AND r.name IN ('Administrador', 'Supervisor'))
                       OR EXISTS (SELECT 1 FROM role_permissions v WHERE v.role_id = r.id AND v.permission = '{b}')
                    ON CONFLICT DO NOTHING;
                    """);

            // Descuentos: quien tenía tope > 0 recibe el permiso (calcado del gate en vivo).
            migrationBuilder.Sql(
                """
                INSERT INTO role_permissions (role_id, permission)
                SELECT r.id, 'sales.discount' FROM roles r WHERE r.max_discount_percent > 0
                ON CONFLICT DO NOTHING;
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any limit stored in max_held_sales after Up is lost.
            migrationBuilder.DropColumn(
                name: "max_held_sales",
                table: "business_profile");

            // Removes every row with these permissions, including grants made after Up ran.
            foreach (var (n, _) in Equivalents)
                migrationBuilder.Sql($"DELETE FROM role_permissions WHERE permission = '{n}';");
        }
    }
}
