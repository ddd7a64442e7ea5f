/*
 * Entity Framework Core migration that adds a required jsonb column "pagos" to lanverex.compra,
 * defaulting to an empty JSON array, and drops it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261210000243_PagosDeCompraRepartidos")]
    public partial class PagosDeCompraRepartidos : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The SQL default '[]'::jsonb fills rows that already exist, so the NOT NULL column
            // can be added to a table that holds data.
            migrationBuilder.AddColumn<string>(
                name: "pagos",
                schema: "lanverex",
                table: "compra",
                type: "jsonb",
                nullable: false,
                defaultValueSql: "'[]'::jsonb");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes every value stored in the column.
            migrationBuilder.DropColumn(
                name: "pagos",
                schema: "lanverex",
                table: "compra");
        }
    }
}
