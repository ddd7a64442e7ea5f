/*
 * Adds a nullable text column "ordenes_json" to the "talonarios" table on upgrade and drops it on
 * rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261209044423_ImprentaDigital")]
    public partial class ImprentaDigital : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no default value when the column is added.
            migrationBuilder.AddColumn<string>(
                name: "ordenes_json",
                table: "talonarios",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column deletes any data stored in it, and rolling forward again does
            // not restore that data.
            migrationBuilder.DropColumn(
                name: "ordenes_json",
                table: "talonarios");
        }
    }
}
