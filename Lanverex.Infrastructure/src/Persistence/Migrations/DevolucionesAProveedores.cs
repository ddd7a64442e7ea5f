/*
 * Rolls back the purchase-returns schema: strips every role's 'purchases.returns' grant, then
 * drops purchase_return_lines before purchase_returns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class DevolucionesAProveedores : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Matches by exact permission text, so roles without this grant are left untouched.
            migrationBuilder.Sql("DELETE FROM role_permissions WHERE permission = 'purchases.returns';");

            migrationBuilder.DropTable(
                name: "purchase_return_lines");

            migrationBuilder.DropTable(
                name: "purchase_returns");
        }
    }
}
