/*
 * EF Core migration that adds an optional note column to cash_receipts and drops it again on
 * rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261202042414_NotaEnReciboDeCaja")]
    public partial class NotaEnReciboDeCaja : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, the column can be added to existing rows without a default; the
            // varchar type and maxLength both cap it at 200 characters, compared under the
            // es_ci_ai collation.
            migrationBuilder.AddColumn<string>(
                name: "note",
                table: "cash_receipts",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true,
                collation: "es_ci_ai");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back also discards every note already stored.
            migrationBuilder.DropColumn(
                name: "note",
                table: "cash_receipts");
        }
    }
}
