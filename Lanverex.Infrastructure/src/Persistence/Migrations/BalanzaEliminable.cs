/*
 * Adds two nullable columns to the lanverex.balanza table: eliminado_por_id (uuid) and
 * eliminado_utc (timestamp with time zone). Down drops the same two columns to reverse it.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261208021442_BalanzaEliminable")]
    public partial class BalanzaEliminable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so rows already in balanza need no default value when it is
            // added.
            migrationBuilder.AddColumn<Guid>(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "balanza",
                type: "uuid",
                nullable: true);

            // Also nullable, and the schema sets no constraint linking it to eliminado_por_id.
            migrationBuilder.AddColumn<DateTime>(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "balanza",
                type: "timestamp with time zone",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any values stored in them, so rolling back loses
            // that data.
            migrationBuilder.DropColumn(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "balanza");

            migrationBuilder.DropColumn(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "balanza");
        }
    }
}
