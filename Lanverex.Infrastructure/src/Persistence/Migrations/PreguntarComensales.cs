/*
 * EF Core migration that adds a required boolean column to business_profile and drops it again on
 * rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261202010353_PreguntarComensales")]
    public partial class PreguntarComensales : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills existing rows, so this non-nullable column can be added to a
            // table that already holds data.
            migrationBuilder.AddColumn<bool>(
                name: "ask_guests_on_open",
                table: "business_profile",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards stored values; rerunning Up restores the column with false in
            // every row.
            migrationBuilder.DropColumn(
                name: "ask_guests_on_open",
                table: "business_profile");
        }
    }
}
