/*
 * Undoes this migration by dropping five accounting tables one after another in Down, discarding
 * every row they hold.
 */
using Microsoft.EntityFrameworkCore;
using Lanverex.Infrastructure.Persistence;

using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    public partial class LibroContable : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Order matters here: PostgreSQL rejects dropping a table that another table's foreign
            // key still references, so any referencing table must be dropped first.
            migrationBuilder.DropTable(
                name: "accounting_lock");

            migrationBuilder.DropTable(
                name: "document_voids");

            migrationBuilder.DropTable(
                name: "journal_lines");

            migrationBuilder.DropTable(
                name: "ledger_accounts");

            migrationBuilder.DropTable(
                name: "journal_entries");
        }
    }
}
