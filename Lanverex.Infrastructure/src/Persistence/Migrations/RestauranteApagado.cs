/*
 * Entity Framework Core migration for LanverexDbContext: Up adds the non-nullable boolean column
 * restaurante_apagado to lanverex.empresa, and Down drops it again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261208024019_RestauranteApagado")]
    public partial class RestauranteApagado : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false gives every existing empresa row a value, which a non-nullable
            // column added to a populated table needs.
            migrationBuilder.AddColumn<bool>(
                name: "restaurante_apagado",
                schema: "lanverex",
                table: "empresa",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, so running Up again sets every row
            // back to false.
            migrationBuilder.DropColumn(
                name: "restaurante_apagado",
                schema: "lanverex",
                table: "empresa");
        }
    }
}
