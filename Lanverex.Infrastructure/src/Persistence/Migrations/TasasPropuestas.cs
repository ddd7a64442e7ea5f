using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Nuevos campos a nivel empresa para que el operador decida si las
    /// tasas aplican solas y con qué frecuencia (`tasas_aplicar_solas`,
    /// `tasas_cada_horas` con default 2), y la nueva tabla
    /// lanverex.moneda_tasa_propuesta con las tasas propuestas.
    /// Cambios de esquema puros: no borra ni altera datos existentes. La
    /// columna nueva de empresa entra con default false para que las
    /// migradas sigan aplicándose a mano.
    /// </summary>
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261209042933_TasasPropuestas")]
    public partial class TasasPropuestas : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // NOT NULL on an existing table needs a default so PostgreSQL can fill rows already
            // present.
            migrationBuilder.AddColumn<bool>(
                name: "tasas_aplicar_solas",
                schema: "lanverex",
                table: "empresa",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Existing companies receive 2 hours; the value carries no range check here, so zero
            // or negative values are not rejected by the schema.
            migrationBuilder.AddColumn<int>(
                name: "tasas_cada_horas",
                schema: "lanverex",
                table: "empresa",
                type: "integer",
                nullable: false,
                defaultValue: 2);

            // Propuestas de tasa por tipo de tasa; la "resuelta" queda al
            // confirmar. Al borrar el tipo de tasa se borran sus propuestas.
            migrationBuilder.CreateTable(
                name: "moneda_tasa_propuesta",
                schema: "lanverex",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    tipo_tasa_id = table.Column<Guid>(type: "uuid", nullable: false),
                    vigente_desde_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    valor = table.Column<decimal>(type: "numeric(20,8)", precision: 20, scale: 8, nullable: false),
                    origen = table.Column<int>(type: "integer", nullable: false),
                    nota = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true, collation: "es_ci_ai"),
                    recibida_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    resuelta_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    resuelta_por_id = table.Column<Guid>(type: "uuid", nullable: true),
                    aplicada = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_moneda_tasa_propuesta", x => x.id);
                    table.ForeignKey(
                        name: "fk_moneda_tasa_propuesta_tipo_tasa_id",
                        column: x => x.tipo_tasa_id,
                        principalSchema: "lanverex",
                        principalTable: "moneda_tipo_tasa",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The composite index leads with tipo_tasa_id, so it serves lookups by rate type
            // alone, the cascade delete from moneda_tipo_tasa, and queries by type and
            // resuelta_utc, including PostgreSQL searches for unresolved proposals where
            // resuelta_utc IS NULL.
            migrationBuilder.CreateIndex(
                name: "ix_moneda_tasa_propuesta_tipo_tasa_id_resuelta_utc",
                schema: "lanverex",
                table: "moneda_tasa_propuesta",
                columns: ["tipo_tasa_id", "resuelta_utc"]);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards every stored proposal; running Up again recreates it
            // empty.
            migrationBuilder.DropTable(
                name: "moneda_tasa_propuesta",
                schema: "lanverex");

            // Dropping these columns loses each company's chosen settings; running Up again resets
            // every row to false and 2.
            migrationBuilder.DropColumn(
                name: "tasas_aplicar_solas",
                schema: "lanverex",
                table: "empresa");

            migrationBuilder.DropColumn(
                name: "tasas_cada_horas",
                schema: "lanverex",
                table: "empresa");
        }
    }
}
