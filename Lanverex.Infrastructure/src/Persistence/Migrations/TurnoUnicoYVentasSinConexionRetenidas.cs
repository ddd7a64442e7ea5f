/*
 * Migration that limits each caja to one open turno and adds a table for held offline sales. The
 * migration first drops the existing caja_id/estado index and closes every open turno that is not
 * the newest for its caja. It then recreates that index as unique over open rows only, creates the
 * held-sales table, and indexes that table by estado and by its offline origin id.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261207180330_TurnoUnicoYVentasSinConexionRetenidas")]
    public partial class TurnoUnicoYVentasSinConexionRetenidas : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index is dropped here so it can be recreated under the same name as a unique
            // filtered index further down.
            migrationBuilder.DropIndex(
                name: "ix_caja_turno_caja_id_estado",
                table: "caja_turno",
                schema: "lanverex");

            // Must run before the unique index is created, or that creation fails on any caja with
            // several turnos in estado 1. The row comparison on (abierto_utc, id) keeps only the
            // latest open turno and breaks ties on equal open times by id. Example: a caja with
            // open turno A at 10:00 and open turno B at 11:00 gets A set to estado 2 with a
            // closing note, and B stays open.
            migrationBuilder.Sql(@"UPDATE lanverex.caja_turno t
SET estado = 2, cerrado_utc = now(), cerrado_por_nombre = 'ACTUALIZACIÓN',
    notas_cierre = 'Cerrado al actualizar: la caja tenía otro turno abierto más reciente. Revise sus ventas y su efectivo.'
WHERE t.estado = 1 AND EXISTS (
    SELECT 1 FROM lanverex.caja_turno o
    WHERE o.caja_id = t.caja_id AND o.estado = 1 AND (o.abierto_utc, o.id) > (t.abierto_utc, t.id));", suppressTransaction: false);

            // Each row holds one offline sale that was not applied. The sale is kept as
            // venta_json, along with resolution fields that stay null until someone resolves it.
            migrationBuilder.CreateTable(
                name: "venta_sin_conexion_retenida",
                schema: "lanverex",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    origen_sin_conexion_id = table.Column<Guid>(type: "uuid", nullable: false),
                    caja_id = table.Column<Guid>(type: "uuid", nullable: false),
                    numero = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false, collation: "es_ci_ai"),
                    emitida_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    cajero = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false, collation: "es_ci_ai"),
                    total = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    venta_json = table.Column<string>(type: "text", maxLength: 200, nullable: false, collation: "C"),
                    motivo = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: false, collation: "es_ci_ai"),
                    subida_por_id = table.Column<Guid>(type: "uuid", nullable: true),
                    primera_vez_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ultima_vez_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    intentos = table.Column<int>(type: "integer", nullable: false),
                    estado = table.Column<int>(type: "integer", nullable: false),
                    resuelta_por_id = table.Column<Guid>(type: "uuid", nullable: true),
                    resuelta_por_nombre = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true, collation: "es_ci_ai"),
                    resuelta_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    resolucion = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true, collation: "es_ci_ai")
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_venta_sin_conexion_retenida", x => x.id);
                });

            // The filter covers only estado 1 rows, so any caja can have many closed turnos but at
            // most one open turno.
            migrationBuilder.CreateIndex(
                name: "ix_caja_turno_caja_id_estado",
                schema: "lanverex",
                table: "caja_turno",
                columns: new[] { "caja_id", "estado" },
                unique: true,
                filter: "estado = 1");

            // Supports lookups of held sales by estado.
            migrationBuilder.CreateIndex(
                name: "ix_venta_sin_conexion_retenida_estado",
                schema: "lanverex",
                table: "venta_sin_conexion_retenida",
                column: "estado");

            // Uniqueness means a given offline sale id can have only one held row, so inserting
            // the same sale id again fails.
            migrationBuilder.CreateIndex(
                name: "ix_venta_sin_conexion_retenida_origen_sin_conexion_id",
                schema: "lanverex",
                table: "venta_sin_conexion_retenida",
                column: "origen_sin_conexion_id",
                unique: true);
        }
    }
}
