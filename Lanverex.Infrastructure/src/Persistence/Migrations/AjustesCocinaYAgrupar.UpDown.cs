/*
 * Brings the schema forward by adding four non-nullable columns, each with a default, and seeding
 * one global configuration row; Down undoes both steps. Up and Down must stay mirrored, since Down
 * removes exactly the row key and the columns that Up creates.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261204065511_AjustesCocinaYAgrupar")]
    public partial class AjustesCocinaYAgrupar : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, existing sale detail rows receive a price of
            // 0.00 when it is added; numeric(18,2) keeps two decimal places, so a value such as
            // 12.345 is stored rounded to scale 2.
            migrationBuilder.AddColumn<decimal>(
                name: "PrecioUnitario",
                table: "DetallesVenta",
                type: "numeric(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // Existing basket rows start with this flag off.
            migrationBuilder.AddColumn<bool>(
                name: "RequiereFraccionamientoSeguro",
                table: "Canastillas",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<decimal>(
                name: "PrecioPorTrozo",
                table: "ItemsPedido",
                type: "numeric(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // Unlike the other new columns, existing rows default to 2 pieces per order rather
            // than zero.
            migrationBuilder.AddColumn<int>(
                name: "TrozosPorPedido",
                table: "Beneficios",
                type: "integer",
                nullable: false,
                defaultValue: 2);

            // Seeds one configuration row under a fixed Guid that Down deletes by the same key.
            // The packing window runs from 8:00 to 18:00, every other nullable setting is null,
            // and the flags and lock hours are false or zero.
            migrationBuilder.InsertData(
                table: "ConfiguracionesGlobales",
                columns: new[] { "Id", "AlertaAsientosNoCuadrantes", "BancoPago", "DiasTrabajo", "FinEmpaque", "HoraApertura", "HoraCierre", "InicioEmpaque", "LimiteIntentos", "MantenimientoProgramado", "NombrePlaza", "Numero", "PlazaNombre", "RequiereAdjuntosEstrictos", "TiempoBloqueoHoras", "UsoCoinvestor" },
                values: new object[] { new Guid("11111111-1111-1111-1111-111111111001"), false, null, null, new TimeSpan(0, 18, 0, 0, 0), null, null, new TimeSpan(0, 8, 0, 0, 0), null, false, null, null, null, false, 0, false });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Deletes by the same literal key used in Up, so the two Guid values must match.
            migrationBuilder.DeleteData(
                table: "ConfiguracionesGlobales",
                keyColumn: "Id",
                keyValue: new Guid("11111111-1111-1111-1111-111111111001"));

            // Dropping a column discards its stored values; running Up again restores only the
            // defaults.
            migrationBuilder.DropColumn(
                name: "PrecioUnitario",
                table: "DetallesVenta");

            migrationBuilder.DropColumn(
                name: "RequiereFraccionamientoSeguro",
                table: "Canastillas");

            migrationBuilder.DropColumn(
                name: "PrecioPorTrozo",
                table: "ItemsPedido");

            migrationBuilder.DropColumn(
                name: "TrozosPorPedido",
                table: "Beneficios");
        }
    }
}
