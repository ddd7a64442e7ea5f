/*
 * Adds a non-nullable boolean column caja_fija_por_equipo to the lanverex.empresa table, and Down
 * drops it again to undo the change.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261205160418_CajaFijaOpcional")]
    public partial class CajaFijaOpcional : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is NOT NULL, the default of true is what fills the rows that
            // already exist, so every current empresa row starts as true.
            migrationBuilder.AddColumn<bool>(
                name: "caja_fija_por_equipo",
                schema: "lanverex",
                table: "empresa",
                type: "boolean",
                nullable: false,
                defaultValue: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column loses its stored values, so running Up again sets every row back
            // to true.
            migrationBuilder.DropColumn(
                name: "caja_fija_por_equipo",
                schema: "lanverex",
                table: "empresa");
        }
    }
}
