/*
 * Reverts the digital printing schema by dropping its two tables and turning the caja channel
 * number back into a boolean flag, which is filled from the old column before that column is
 * dropped.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class ImprentaDigital : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "documento_imprenta_digital",
                schema: "lanverex");

            migrationBuilder.DropTable(
                name: "imprenta_digital_config",
                schema: "lanverex");

            // The false default gives existing rows a value, so the column can be non-nullable.
            migrationBuilder.AddColumn<bool>(
                name: "usa_impresora_fiscal",
                schema: "lanverex",
                table: "caja",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // This must run before canal_fiscal is dropped; canal_fiscal 1 becomes true, and 2
            // becomes false.
            migrationBuilder.Sql(@"UPDATE lanverex.caja SET usa_impresora_fiscal = canal_fiscal = 1;");

            migrationBuilder.DropColumn(
                name: "canal_fiscal",
                schema: "lanverex",
                table: "caja");
        }
    }
}
