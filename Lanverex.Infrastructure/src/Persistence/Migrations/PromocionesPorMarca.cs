/*
 * EF Core migration that adds a nullable text column, marcas_ids, to lanverex.venta_regla_precio
 * in Up and removes it in Down.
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
    [Migration("20261205232637_PromocionesPorMarca")]
    public partial class PromocionesPorMarca : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows need no value. The collation named here
            // must already exist in the database, or the column cannot be created.
            migrationBuilder.AddColumn<string>(
                name: "marcas_ids",
                schema: "lanverex",
                table: "venta_regla_precio",
                type: "character varying(2000)",
                maxLength: 2000,
                nullable: true,
                collation: "es_ci_ai");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes the column along with any values stored in it.
            migrationBuilder.DropColumn(
                name: "marcas_ids",
                schema: "lanverex",
                table: "venta_regla_precio");
        }
    }
}
