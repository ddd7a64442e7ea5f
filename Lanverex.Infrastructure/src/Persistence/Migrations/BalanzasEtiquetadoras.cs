/*
 * Undoes the label-scale schema for EF Core: Down drops four tables, then removes the
 * scale_ticket_id column from sale_draft_lines and the scale_key column from products.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    public partial class BalanzasEtiquetadoras : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The tables are dropped first, in this order, before either column is removed.
            migrationBuilder.DropTable(
                name: "label_scale_products");

            migrationBuilder.DropTable(
                name: "scale_ticket_lines");

            migrationBuilder.DropTable(
                name: "scale_tickets");

            migrationBuilder.DropTable(
                name: "label_scales");

            // Dropping the column discards any values stored in it, so running the migration
            // forward again will not bring them back.
            migrationBuilder.DropColumn(
                name: "scale_ticket_id",
                table: "sale_draft_lines");

            migrationBuilder.DropColumn(
                name: "scale_key",
                table: "products");
        }
    }
}
