/*
 * Entity Framework Core migration for the PostgreSQL schema lanverex. Up adds a required boolean
 * column posterior_cierre to venta. It then creates table seguridad_llave_operacion, keyed by a
 * uuid, with an index on its creation time. Down undoes both steps in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261207184550_LlaveDeOperacionYVentaSinConexionComoSeCobro")]
    public partial class LlaveDeOperacionYVentaSinConexionComoSeCobro : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing venta rows get false, which lets a NOT NULL column be added to a table that
            // already holds data.
            migrationBuilder.AddColumn<bool>(
                name: "posterior_cierre",
                schema: "lanverex",
                table: "venta",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // llave is the sole key column; usuario_id and documento_id may be null, and no
            // foreign keys are declared on them. Collation C makes respuesta compare byte by byte.
            migrationBuilder.CreateTable(
                name: "seguridad_llave_operacion",
                schema: "lanverex",
                columns: table => new
                {
                    llave = table.Column<Guid>(type: "uuid", nullable: false),
                    tipo = table.Column<int>(type: "integer", nullable: false),
                    usuario_id = table.Column<Guid>(type: "uuid", nullable: true),
                    creada_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    documento_id = table.Column<Guid>(type: "uuid", nullable: true),
                    respuesta = table.Column<string>(type: "text", maxLength: 200, nullable: true, collation: "C")
                },
                constraints: table =>
                {
                    // A second insert with the same llave fails with a unique violation.
                    table.PrimaryKey("pk_seguridad_llave_operacion", x => x.llave);
                });

            // Non-unique index that serves queries filtering or ordering by creada_utc.
            migrationBuilder.CreateIndex(
                name: "ix_seguridad_llave_operacion_creada_utc",
                schema: "lanverex",
                table: "seguridad_llave_operacion",
                column: "creada_utc");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its index and primary key.
            migrationBuilder.DropTable(
                name: "seguridad_llave_operacion",
                schema: "lanverex");

            // Any stored posterior_cierre values are lost on rollback.
            migrationBuilder.DropColumn(
                name: "posterior_cierre",
                schema: "lanverex",
                table: "venta");
        }
    }
}
