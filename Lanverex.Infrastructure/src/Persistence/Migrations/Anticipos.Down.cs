/*
 * Reverts the Anticipos migration by dropping two tables from the lanverex schema, one after the
 * other.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    public partial class Anticipos : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table discards every row it holds, so rolling back loses that data.
            migrationBuilder.DropTable(
                name: "cartera_anticipo",
                schema: "lanverex");

            // Runs second, after cartera_anticipo has been dropped.
            migrationBuilder.DropTable(
                name: "cartera_anticipo_aplicacion",
                schema: "lanverex");
        }
    }
}
