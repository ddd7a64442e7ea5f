/*
 * Adds deletion fields (who, when) and factory copy fields (key, fingerprint, version) to
 * empresa_plantilla_reporte in the lanverex schema. It also creates empresa_diseno_documento,
 * which ties a documento value, with or without a sucursal_id, to a plantilla_id. Up adds the five
 * columns, the new table and three indexes. Down reverses them, dropping the new table first and
 * the fabrica_clave index before its column.
 */
using System;
#pragma warning disable CA1814
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Diseño de documentos por plantilla y sucursal. Además, en cada
    /// plantilla: eliminación (quién, cuándo) y copia de fábrica (clave,
    /// huella, versión).
    /// </summary>
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Lanverex.Infrastructure.Persistence.LanverexDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261210045655_DisenosDeDocumentos")]
    public partial class DisenosDeDocumentos : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in the table receive null instead of needing a value.
            migrationBuilder.AddColumn<Guid>(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "empresa_plantilla_reporte",
                type: "uuid",
                nullable: true);

            // Stored as timestamp with time zone, and like eliminado_por_id it is null on existing
            // rows.
            migrationBuilder.AddColumn<DateTime>(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "empresa_plantilla_reporte",
                type: "timestamp with time zone",
                nullable: true);

            // The es_ci_ai collation also governs how the unique index created further down
            // compares these keys.
            migrationBuilder.AddColumn<string>(
                name: "fabrica_clave",
                schema: "lanverex",
                table: "empresa_plantilla_reporte",
                type: "character varying(60)",
                maxLength: 60,
                nullable: true,
                collation: "es_ci_ai");

            // Capped at 64 characters and nullable, so existing rows hold null.
            migrationBuilder.AddColumn<string>(
                name: "fabrica_huella",
                schema: "lanverex",
                table: "empresa_plantilla_reporte",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true,
                collation: "es_ci_ai");

            // Because the column is non-null, the default of 0 is what every existing row receives
            // when it is added.
            migrationBuilder.AddColumn<int>(
                name: "fabrica_version",
                schema: "lanverex",
                table: "empresa_plantilla_reporte",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Only id is constrained here; plantilla_id and sucursal_id are plain uuid columns,
            // and lookups on them rely on the indexes created below.
            migrationBuilder.CreateTable(
                name: "empresa_diseno_documento",
                schema: "lanverex",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    documento = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false, collation: "es_ci_ai"),
                    sucursal_id = table.Column<Guid>(type: "uuid", nullable: true),
                    plantilla_id = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_empresa_diseno_documento", x => x.id);
                });

            // The filter keeps null keys out of the index, so any number of rows may lack
            // fabrica_clave while each non-null key can appear only once.
            migrationBuilder.CreateIndex(
                name: "ix_empresa_plantilla_reporte_fabrica_clave",
                schema: "lanverex",
                table: "empresa_plantilla_reporte",
                column: "fabrica_clave",
                unique: true,
                filter: "fabrica_clave IS NOT NULL");

            // NullsDistinct false makes nulls compare equal. Two rows with documento 'A' and null
            // sucursal_id therefore conflict, so each documento has at most one row without
            // sucursal_id plus one per sucursal_id.
            migrationBuilder.CreateIndex(
                name: "ix_empresa_diseno_documento_documento_sucursal_id",
                schema: "lanverex",
                table: "empresa_diseno_documento",
                columns: new[] { "documento", "sucursal_id" },
                unique: true)
                .Annotation("Npgsql:NullsDistinct", false);

            // Non-unique, so one plantilla_id may be referenced by many rows.
            migrationBuilder.CreateIndex(
                name: "ix_empresa_diseno_documento_plantilla_id",
                schema: "lanverex",
                table: "empresa_diseno_documento",
                column: "plantilla_id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes both of its indexes, so they need no separate
            // DropIndex calls.
            migrationBuilder.DropTable(
                name: "empresa_diseno_documento",
                schema: "lanverex");

            // The index is dropped before the fabrica_clave column it covers is removed.
            migrationBuilder.DropIndex(
                name: "ix_empresa_plantilla_reporte_fabrica_clave",
                schema: "lanverex",
                table: "empresa_plantilla_reporte");

            migrationBuilder.DropColumn(
                name: "eliminado_por_id",
                schema: "lanverex",
                table: "empresa_plantilla_reporte");

            migrationBuilder.DropColumn(
                name: "eliminado_utc",
                schema: "lanverex",
                table: "empresa_plantilla_reporte");

            migrationBuilder.DropColumn(
                name: "fabrica_clave",
                schema: "lanverex",
                table: "empresa_plantilla_reporte");

            migrationBuilder.DropColumn(
                name: "fabrica_huella",
                schema: "lanverex",
                table: "empresa_plantilla_reporte");

            // Reverting discards every value in these five columns, and running Up again puts
            // fabrica_version back at 0 on each row.
            migrationBuilder.DropColumn(
                name: "fabrica_version",
                schema: "lanverex",
                table: "empresa_plantilla_reporte");
        }
    }
}
