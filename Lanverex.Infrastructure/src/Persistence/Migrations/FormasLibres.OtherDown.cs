/*
 * Undoes the FormasLibres migration on rollback by dropping its two tables from the lanverex
 * schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class FormasLibres : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the tables also deletes every row they hold, so rolling back loses that
            // data.
            migrationBuilder.DropTable(
                name: "documento_forma_libre",
                schema: "lanverex");

            migrationBuilder.DropTable(
                name: "forma_libre_rango",
                schema: "lanverex");
        }
    }
}
