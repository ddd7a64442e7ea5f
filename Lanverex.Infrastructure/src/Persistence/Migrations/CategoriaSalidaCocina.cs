/*
 * An Entity Framework Core migration that adds the non-nullable boolean column sin_imprimir to
 * lanverex.restaurante_categoria_cocina, and removes it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261204071534_CategoriaSalidaCocina")]
    public partial class CategoriaSalidaCocina : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false fills the column on rows that already exist, which a
            // non-nullable column needs in order to be added.
            migrationBuilder.AddColumn<bool>(
                name: "sin_imprimir",
                schema: "lanverex",
                table: "restaurante_categoria_cocina",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored value, so reapplying Up resets each row to false.
            migrationBuilder.DropColumn(
                name: "sin_imprimir",
                schema: "lanverex",
                table: "restaurante_categoria_cocina");
        }
    }
}
