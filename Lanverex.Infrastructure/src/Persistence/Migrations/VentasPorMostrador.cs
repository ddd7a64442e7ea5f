/*
 * Adds a required boolean flag column to the business_profile table when applied, and removes it
 * again when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace Lanverex.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261201223404_VentasPorMostrador")]
    public partial class VentasPorMostrador : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills every existing row, which lets the column be created as NOT
            // NULL without failing on current data.
            migrationBuilder.AddColumn<bool>(
                name: "counter_sales_enabled",
                table: "business_profile",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored values, so reapplying Up resets every row to
            // false.
            migrationBuilder.DropColumn(
                name: "counter_sales_enabled",
                table: "business_profile");
        }
    }
}
