/*
 * Adds an integer "uso" column to lanverex.caja_concepto, then reassigns the account and marks
 * "uso" for specific employee concept rows; Down removes the column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261207213113_ConceptoAnticipoEmpleado")]
    public partial class ConceptoAnticipoEmpleado : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with default 0, so every existing row gets 0 and the NOT NULL
            // constraint holds.
            migrationBuilder.AddColumn<int>(
                name: "uso",
                schema: "lanverex",
                table: "caja_concepto",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Runs after AddColumn because it writes "uso". Only rows matching all three filters
            // change: tipo 2, one of the two listed accounts, and one of the two exact names.
            migrationBuilder.Sql(
                @"UPDATE lanverex.caja_concepto SET uso = 1, cuenta = '510506'
WHERE tipo = 2 AND cuenta IN ('133015', '136595') AND nombre IN ('ANTICIPO A EMPLEADO', 'PRÉSTAMO A EMPLEADO');");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column does not restore the cuenta values that Up changed.
            migrationBuilder.DropColumn(
                name: "uso",
                schema: "lanverex",
                table: "caja_concepto");
        }
    }
}
