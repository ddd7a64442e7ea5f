/*
 * Entity Framework Core migration that adds a nullable jsonb column MediosPago to VentasProducto
 * in Up and drops it in Down, registered against LanverexDbContext.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261209052427_FormasLibres")]
    public partial class FormasLibres : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {

            // Nullable, so existing rows get null and need no default value.
            migrationBuilder.AddColumn<string>(
                name: "MediosPago",
                table: "VentasProducto",
                type: "jsonb",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up; any data stored in the column is lost.
            migrationBuilder.DropColumn(
                name: "MediosPago",
                table: "VentasProducto");
        }
    }
}
