/*
 * EF Core migration that adds a required decimal column "tasa" to lanverex.caja_turno_arqueo,
 * filling existing rows with 1, and removes it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261209024103_TasaDelArqueoEnDivisa")]
    public partial class TasaDelArqueoEnDivisa : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-null, existing rows need the default of 1. numeric(20,8)
            // allows 12 integer digits and 8 decimal places.
            migrationBuilder.AddColumn<decimal>(
                name: "tasa",
                schema: "lanverex",
                table: "caja_turno_arqueo",
                type: "numeric(20,8)",
                precision: 20,
                scale: 8,
                nullable: false,
                defaultValue: 1m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards every stored value, so running Up again resets all rows to 1.
            migrationBuilder.DropColumn(
                name: "tasa",
                schema: "lanverex",
                table: "caja_turno_arqueo");
        }
    }
}
