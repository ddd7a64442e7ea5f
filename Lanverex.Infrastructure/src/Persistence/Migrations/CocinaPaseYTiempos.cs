/*
 * Schema migration that adds three columns, each to a different table, and whose Down drops
 * exactly those three again. Entity Framework Core applies Up or Down, and the attributes tie the
 * migration to LanverexDbContext.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261202002629_CocinaPaseYTiempos")]
    public partial class CocinaPaseYTiempos : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing product_kitchen rows get null rather than a filled-in value.
            migrationBuilder.AddColumn<int>(
                name: "prep_minutes",
                table: "product_kitchen",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "served_utc",
                table: "dining_order_items",
                type: "timestamp with time zone",
                nullable: true);

            // Non-nullable, so a default is required, and existing category_kitchen rows receive
            // false.
            migrationBuilder.AddColumn<bool>(
                name: "hidden_from_kitchen",
                table: "category_kitchen",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any values stored in these columns, and rerunning Up brings them
            // back as null or false.
            migrationBuilder.DropColumn(
                name: "prep_minutes",
                table: "product_kitchen");

            migrationBuilder.DropColumn(
                name: "served_utc",
                table: "dining_order_items");

            migrationBuilder.DropColumn(
                name: "hidden_from_kitchen",
                table: "category_kitchen");
        }
    }
}
