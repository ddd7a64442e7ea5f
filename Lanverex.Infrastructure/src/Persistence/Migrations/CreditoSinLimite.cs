/*
 * Adds a required boolean column, credito_sin_limite, to the lanverex.cliente table when the
 * migration is applied, and removes it when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261208011621_CreditoSinLimite")]
    public partial class CreditoSinLimite : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills existing rows, so the non-nullable column can be added to a
            // table that already has data.
            migrationBuilder.AddColumn<bool>(
                name: "credito_sin_limite",
                schema: "lanverex",
                table: "cliente",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column loses its stored values, so reapplying Up sets every row back to
            // false.
            migrationBuilder.DropColumn(
                name: "credito_sin_limite",
                schema: "lanverex",
                table: "cliente");
        }
    }
}
