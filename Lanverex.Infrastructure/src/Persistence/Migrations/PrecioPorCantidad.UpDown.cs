/*
 * Entity Framework Core migration that adds a nullable integer quantity column and a nullable
 * numeric(18,2) price column to two tables in the core schema. Up adds all four columns and Down
 * drops the same four, so rolling back returns both tables to their earlier shape.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Lanverex.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(LanverexDbContext))]
[Migration("20261203222244_PrecioPorCantidad")]
public partial class PrecioPorCantidad : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is nullable, so existing rows need no default value and simply get NULL.
        migrationBuilder.AddColumn<int>(
            name: "CantidadActual",
            schema: "core",
            table: "OperacionesAlmacen",
            type: "integer",
            nullable: true);

        // numeric(18,2) holds at most 16 digits before the decimal point and 2 after it.
        migrationBuilder.AddColumn<decimal>(
            name: "PrecioActual",
            schema: "core",
            table: "OperacionesAlmacen",
            type: "numeric(18,2)",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "CantidadActual",
            schema: "core",
            table: "NegociosEntidades",
            type: "integer",
            nullable: true);

        migrationBuilder.AddColumn<decimal>(
            name: "PrecioActual",
            schema: "core",
            table: "NegociosEntidades",
            type: "numeric(18,2)",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping a column discards any values written to it after Up ran, so a rollback loses
        // that data.
        migrationBuilder.DropColumn(
            name: "CantidadActual",
            schema: "core",
            table: "OperacionesAlmacen");

        migrationBuilder.DropColumn(
            name: "PrecioActual",
            schema: "core",
            table: "OperacionesAlmacen");

        migrationBuilder.DropColumn(
            name: "CantidadActual",
            schema: "core",
            table: "NegociosEntidades");

        migrationBuilder.DropColumn(
            name: "PrecioActual",
            schema: "core",
            table: "NegociosEntidades");
    }
}
