/*
 * Adds a required integer column tipo to the lanverex.restaurante_modificador_grupo table, then
 * fills it from the existing obligatorio boolean: true becomes 1 and false becomes 2. The column
 * must exist before the UPDATE runs, and that UPDATE rewrites every row. Down removes the column
 * again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261204073136_TipoGrupoOpciones")]
    public partial class TipoGrupoOpciones : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Se agrega el campo Tipo a RestauranteModificadorGrupo (default OPCIONES=2).
            migrationBuilder.AddColumn<int>(
                name: "tipo",
                schema: "lanverex",
                table: "restaurante_modificador_grupo",
                type: "integer",
                nullable: false,
                defaultValue: 2);

            // Backfill: Grupos con Obligatorio=1 pasan a Tipo=OBLIGATORIOS=1.
            migrationBuilder.Sql("UPDATE lanverex.restaurante_modificador_grupo SET tipo = CASE WHEN obligatorio THEN 1 ELSE 2 END;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops tipo and all its values, but obligatorio is left as it was, so running Up
            // again rebuilds tipo from it.
            migrationBuilder.DropColumn(
                name: "tipo",
                schema: "lanverex",
                table: "restaurante_modificador_grupo");
        }
    }
}
