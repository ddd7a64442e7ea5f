/*
 * EF Core schema migration that adds an optional five-character town_code column to
 * retention_concepts when applied, and removes it again when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261201231532_ReteIcaPorMunicipio")]
    public partial class ReteIcaPorMunicipio : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows stay valid without a value, and it uses the
            // es_ci_ai collation.
            migrationBuilder.AddColumn<string>(
                name: "town_code",
                table: "retention_concepts",
                type: "character varying(5)",
                maxLength: 5,
                nullable: true,
                collation: "es_ci_ai");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the column, so any town codes stored in it are lost.
            migrationBuilder.DropColumn(
                name: "town_code",
                table: "retention_concepts");
        }
    }
}
