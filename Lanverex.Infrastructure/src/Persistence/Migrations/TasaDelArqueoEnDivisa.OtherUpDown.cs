/*
 * Entity Framework Core migration that adds a required decimal column, TasaDelArqueoEnDivisa, to
 * the CierresDeTurno table in Up and removes it again in Down.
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
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column loses every value stored in it, and running Up again brings it
            // back as zero.
            migrationBuilder.DropColumn(
                name: "TasaDelArqueoEnDivisa",
                table: "CierresDeTurno");
        }

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, existing rows are filled with 0. numeric(18,4)
            // allows 14 integer digits and 4 decimals, for example 12345.6789.
            migrationBuilder.AddColumn<decimal>(
                name: "TasaDelArqueoEnDivisa",
                table: "CierresDeTurno",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);
        }

    }
}
