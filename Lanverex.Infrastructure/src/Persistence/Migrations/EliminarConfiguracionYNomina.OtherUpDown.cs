/*
 * Changes an EF Core schema for the LanverexDbContext model in two ways, and can undo both. It
 * rebuilds the unique index on Conductores.UsuarioId, and it rewrites the Clave text of four
 * SeccionesCatalogo seed rows, each found by its fixed Guid Id. Up removes the index's NULL filter
 * and sets the new keys. Down swaps the four keys back and puts the filter back. Each method drops
 * the index first and recreates it last, so the old and new definitions never exist at the same
 * time.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261204155626_EliminarConfiguracionYNomina")]
    public partial class EliminarConfiguracionYNomina : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // An index's filter can't be changed in place, so the index is dropped here and
            // rebuilt under the same name at the end of the method.
            migrationBuilder.DropIndex(
                name: "IX_Conductores_UsuarioId",
                table: "Conductores");

            // Only the Clave column of each matched row changes. If no row has the given Id,
            // nothing is updated.
            migrationBuilder.UpdateData(
                table: "SeccionesCatalogo",
                keyColumn: "Id",
                keyValue: new Guid("b1000000-0000-0000-0000-000000000006"),
                column: "Clave",
                value: "comunicaciones");

            migrationBuilder.UpdateData(
                table: "SeccionesCatalogo",
                keyColumn: "Id",
                keyValue: new Guid("b1000000-0000-0000-0000-000000000007"),
                column: "Clave",
                value: "taquilla");

            migrationBuilder.UpdateData(
                table: "SeccionesCatalogo",
                keyColumn: "Id",
                keyValue: new Guid("b1000000-0000-0000-0000-000000000008"),
                column: "Clave",
                value: "tquil_taquillas");

            migrationBuilder.UpdateData(
                table: "SeccionesCatalogo",
                keyColumn: "Id",
                keyValue: new Guid("b1000000-0000-0000-0000-000000000009"),
                column: "Clave",
                value: "tquil_ruteo");

            // Recreated with no filter, so rows with a NULL UsuarioId are no longer excluded from
            // the uniqueness check. Creation fails if the existing rows break uniqueness under
            // this definition.
            migrationBuilder.CreateIndex(
                name: "IX_Conductores_UsuarioId",
                table: "Conductores",
                column: "UsuarioId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Mirrors Up, dropping the unfiltered index before the filtered one is rebuilt.
            migrationBuilder.DropIndex(
                name: "IX_Conductores_UsuarioId",
                table: "Conductores");

            // Restores the earlier Clave values for the same four Ids, in the same order Up used.
            migrationBuilder.UpdateData(
                table: "SeccionesCatalogo",
                keyColumn: "Id",
                keyValue: new Guid("b1000000-0000-0000-0000-000000000006"),
                column: "Clave",
                value: "nomina");

            migrationBuilder.UpdateData(
                table: "SeccionesCatalogo",
                keyColumn: "Id",
                keyValue: new Guid("b1000000-0000-0000-0000-000000000007"),
                column: "Clave",
                value: "kiosco");

            migrationBuilder.UpdateData(
                table: "SeccionesCatalogo",
                keyColumn: "Id",
                keyValue: new Guid("b1000000-0000-0000-0000-000000000008"),
                column: "Clave",
                value: "kiosco_taquillas");

            migrationBuilder.UpdateData(
                table: "SeccionesCatalogo",
                keyColumn: "Id",
                keyValue: new Guid("b1000000-0000-0000-0000-000000000009"),
                column: "Clave",
                value: "kiosco_ruteo");

            // The filter leaves rows whose UsuarioId is NULL out of the uniqueness check, as
            // before Up ran.
            migrationBuilder.CreateIndex(
                name: "IX_Conductores_UsuarioId",
                table: "Conductores",
                column: "UsuarioId",
                unique: true,
                filter: "\"UsuarioId\" IS NOT NULL");
        }
    }
}
