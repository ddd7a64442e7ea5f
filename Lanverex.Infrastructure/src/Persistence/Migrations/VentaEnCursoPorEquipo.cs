using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Lanverex.Infrastructure.Persistence.Migrations;

/// <summary>
/// Migración de la venta en curso por equipo.
///
/// Solo se agrega la columna <c>equipo_id</c> al borrador de venta, para saber a
/// qué equipo está ligado. Es nullable: una venta abierta sin equipo identificado
/// sigue siendo válida.
/// </summary>
[DbContext(typeof(LanverexDbContext))]
[Migration("20261207205307_VentaEnCursoPorEquipo")]
public partial class VentaEnCursoPorEquipo : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable with no default, so existing draft rows simply get null and need no backfill;
        // code reading equipo_id must handle null.
        migrationBuilder.AddColumn<Guid>(
            name: "equipo_id",
            schema: "lanverex",
            table: "venta_borrador",
            type: "uuid",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back deletes the stored device ids, so the link between each draft sale and its
        // equipment is lost.
        migrationBuilder.DropColumn(
            name: "equipo_id",
            schema: "lanverex",
            table: "venta_borrador");
    }
}
