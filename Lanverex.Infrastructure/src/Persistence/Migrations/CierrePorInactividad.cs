/*
 * Adds two required integer columns to the business_profile table, and removes them again on
 * rollback. Up and Down touch the same two columns, so applying and then reverting the migration
 * leaves the table's columns as they were.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261202035739_CierrePorInactividad")]
    public partial class CierrePorInactividad : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so every existing business_profile row is filled with
            // the default value of 0 when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "app_inactivity_minutes",
                table: "business_profile",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Existing rows receive 30 here, unlike the app column above, which receives 0.
            migrationBuilder.AddColumn<int>(
                name: "browser_inactivity_minutes",
                table: "business_profile",
                type: "integer",
                nullable: false,
                defaultValue: 30);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards whatever values rows held in them, so rolling back and
            // reapplying resets every row to the defaults of 0 and 30.
            migrationBuilder.DropColumn(
                name: "app_inactivity_minutes",
                table: "business_profile");

            migrationBuilder.DropColumn(
                name: "browser_inactivity_minutes",
                table: "business_profile");
        }
    }
}
