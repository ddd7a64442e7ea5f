/*
 * Extends the audit log so that each entry can carry sale context and a list of products, and adds
 * pre-bill fields to restaurant orders. It first adds nullable or false-defaulted columns to
 * seguridad_bitacora. It then creates the child table seguridad_bitacora_producto with its key and
 * indexes, and grants 'antifraud.view' to the system role named Administrador; ON CONFLICT DO
 * NOTHING makes a repeated grant harmless. Last, it replaces the function that builds each entry's
 * sealed text and installs triggers that reject changes to product rows. That SQL runs after the
 * columns and table exist, because the function reads them.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using System;
using Lanverex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261204165612_BitacoraAntifraude")]
    public partial class BitacoraAntifraude : Migration
    {
        /// <summary>El texto sellado de cada registro con sus productos, y los productos protegidos; Inicial lo crea igual.</summary>
        internal const string AuditRowWithProducts = @"CREATE OR REPLACE FUNCTION lanverex.bitacora_texto_fila(r lanverex.seguridad_bitacora) RETURNS text LANGUAGE sql STABLE AS $f$
    SELECT concat_ws('|', r.sello_secuencia::text, r.id::text,
        to_char(r.ocurrido_utc AT TIME ZONE 'UTC', 'YYYY-MM-DD""T""HH24:MI:SS.US'), r.accion,
        coalesce(r.usuario_id::text, ''), coalesce(r.autorizado_por_id::text, ''), coalesce(r.terminal, ''),
        coalesce(r.detalles, ''), coalesce(r.permiso_autorizado, ''))
    || CASE WHEN r.caja_id IS NULL AND r.turno_id IS NULL AND r.sucursal_id IS NULL AND r.vendedor_id IS NULL
                 AND r.vendedor_nombre IS NULL AND r.valor IS NULL AND r.referencia IS NULL AND r.motivo IS NULL
                 AND NOT r.sin_conexion AND NOT r.despues_de_precuenta
                 AND NOT EXISTS (SELECT 1 FROM lanverex.seguridad_bitacora_producto p WHERE p.bitacora_id = r.id)
            THEN ''
            ELSE '|' || concat_ws('|', coalesce(r.caja_id::text, ''), coalesce(r.turno_id::text, ''), coalesce(r.sucursal_id::text, ''),
                coalesce(r.vendedor_id::text, ''), coalesce(r.vendedor_nombre, ''), coalesce(r.valor::text, ''), coalesce(r.referencia, ''),
                coalesce(r.motivo, ''), r.sin_conexion::text, r.despues_de_precuenta::text,
                coalesce((SELECT string_agg(concat_ws(':', p.codigo, p.nombre, p.cantidad::text, p.precio_unitario::text, p.total::text), ','
                                            ORDER BY p.id)
                          FROM lanverex.seguridad_bitacora_producto p WHERE p.bitacora_id = r.id), ''))
       END
$f$;

-- Los productos de un registro tampoco se cambian ni se borran.
CREATE FUNCTION lanverex.bitacora_producto_proteger() RETURNS trigger LANGUAGE plpgsql AS $f$
BEGIN
    RAISE EXCEPTION 'La bitácora no se puede modificar ni borrar.' USING ERRCODE = 'insufficient_privilege';
END
$f$;
CREATE TRIGGER bitacora_producto_proteger BEFORE UPDATE OR DELETE ON lanverex.seguridad_bitacora_producto
    FOR EACH ROW EXECUTE FUNCTION lanverex.bitacora_producto_proteger();
CREATE TRIGGER bitacora_producto_sin_vaciar BEFORE TRUNCATE ON lanverex.seguridad_bitacora_producto
    FOR EACH STATEMENT EXECUTE FUNCTION lanverex.bitacora_producto_proteger();";

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get NULL here and in every other nullable column added below, so they
            // fall into the sealed-text function's empty branch and keep their old text.
            migrationBuilder.AddColumn<Guid>(
                name: "caja_id",
                schema: "lanverex",
                table: "seguridad_bitacora",
                type: "uuid",
                nullable: true);

            // The false default matters for existing rows: the function adds nothing only when
            // both flags are false, so old entries keep their sealed text.
            migrationBuilder.AddColumn<bool>(
                name: "despues_de_precuenta",
                schema: "lanverex",
                table: "seguridad_bitacora",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // The es_ci_ai collation must already exist in the database, or this column and the
            // other text columns using it fail to create.
            migrationBuilder.AddColumn<string>(
                name: "motivo",
                schema: "lanverex",
                table: "seguridad_bitacora",
                type: "character varying(300)",
                maxLength: 300,
                nullable: true,
                collation: "es_ci_ai");

            // The function writes an empty string when this is NULL, so a NULL reference and an
            // empty one give the same sealed text.
            migrationBuilder.AddColumn<string>(
                name: "referencia",
                schema: "lanverex",
                table: "seguridad_bitacora",
                type: "character varying(80)",
                maxLength: 80,
                nullable: true,
                collation: "es_ci_ai");

            // This is the second flag the sealed-text function checks; it is cast to 'true' or
            // 'false' in the extended text.
            migrationBuilder.AddColumn<bool>(
                name: "sin_conexion",
                schema: "lanverex",
                table: "seguridad_bitacora",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // This is one of the optional ids the function writes between pipes after the register
            // and shift ids.
            migrationBuilder.AddColumn<Guid>(
                name: "sucursal_id",
                schema: "lanverex",
                table: "seguridad_bitacora",
                type: "uuid",
                nullable: true);

            // The shift id comes second in the extended segment, after the register id.
            migrationBuilder.AddColumn<Guid>(
                name: "turno_id",
                schema: "lanverex",
                table: "seguridad_bitacora",
                type: "uuid",
                nullable: true);

            // The function casts this to text at scale 4. For example, a row with only valor 12.5
            // set gets "||||||12.5000|||false|false|" appended: a leading pipe, five empty fields,
            // the amount, two empty fields, the two flags and an empty product list.
            migrationBuilder.AddColumn<decimal>(
                name: "valor",
                schema: "lanverex",
                table: "seguridad_bitacora",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            // The seller id and the seller name below are written as separate fields, so both are
            // kept in the sealed text.
            migrationBuilder.AddColumn<Guid>(
                name: "vendedor_id",
                schema: "lanverex",
                table: "seguridad_bitacora",
                type: "uuid",
                nullable: true);

            // At most 120 characters; it is also part of the extended sealed segment.
            migrationBuilder.AddColumn<string>(
                name: "vendedor_nombre",
                schema: "lanverex",
                table: "seguridad_bitacora",
                type: "character varying(120)",
                maxLength: 120,
                nullable: true,
                collation: "es_ci_ai");

            // Scale 4 matches the amounts in the audit tables; orders that existed before this
            // migration stay NULL.
            migrationBuilder.AddColumn<decimal>(
                name: "precuenta_total",
                schema: "lanverex",
                table: "restaurante_pedido",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            // This is stored as timestamp with time zone, unlike the text fields; it stays NULL
            // until something writes it.
            migrationBuilder.AddColumn<DateTime>(
                name: "precuenta_utc",
                schema: "lanverex",
                table: "restaurante_pedido",
                type: "timestamp with time zone",
                nullable: true);

            // Each row is a product attached to one audit entry. The function joins them as
            // codigo:nombre:cantidad:precio_unitario:total separated by commas, ordered by id, so
            // the product order in the text does not depend on how rows are returned.
            migrationBuilder.CreateTable(
                name: "seguridad_bitacora_producto",
                schema: "lanverex",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    bitacora_id = table.Column<Guid>(type: "uuid", nullable: false),
                    codigo = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false, collation: "es_ci_ai"),
                    nombre = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false, collation: "es_ci_ai"),
                    cantidad = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    precio_unitario = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    total = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    // The function orders the product list by this id, so the ids set when rows
                    // are inserted decide the order in the sealed text.
                    table.PrimaryKey("pk_seguridad_bitacora_producto", x => x.id);
                    // With Restrict, an audit entry cannot be deleted while it still has product
                    // rows. The triggers installed later also block deleting those product rows.
                    table.ForeignKey(
                        name: "fk_seguridad_bitacora_producto_bitacora_id",
                        column: x => x.bitacora_id,
                        principalSchema: "lanverex",
                        principalTable: "seguridad_bitacora",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The index is ordered by action, then time, so it serves lookups for one action
            // within a time range.
            migrationBuilder.CreateIndex(
                name: "ix_seguridad_bitacora_accion_ocurrido_utc",
                schema: "lanverex",
                table: "seguridad_bitacora",
                columns: new[] { "accion", "ocurrido_utc" });

            // Only the register id gets its own index; shift, branch and seller ids are left
            // without one.
            migrationBuilder.CreateIndex(
                name: "ix_seguridad_bitacora_caja_id",
                schema: "lanverex",
                table: "seguridad_bitacora",
                column: "caja_id");

            // The function looks up products by bitacora_id twice per entry, once for NOT EXISTS
            // and once for the aggregate, and this index covers both lookups.
            migrationBuilder.CreateIndex(
                name: "ix_seguridad_bitacora_producto_bitacora_id",
                schema: "lanverex",
                table: "seguridad_bitacora_producto",
                column: "bitacora_id");

            // Quien administra la empresa ve la bitácora; el resto no.
            migrationBuilder.Sql(
                @"INSERT INTO lanverex.seguridad_rol_permiso (rol_id, permiso)
SELECT r.id, 'antifraud.view' FROM lanverex.seguridad_rol r
WHERE r.es_del_sistema AND r.nombre = 'Administrador'
ON CONFLICT DO NOTHING;",
                suppressTransaction: false);

            // La función del sello se extiende: base, luego caja|turno|sucursal|
            // vendedor|importe+referencia+motivo, después «sin conexión» y
            // «sobre precuenta», y al final los productos. No produce NULL
            // porque todo se protege con coalesce. Si no hay ninguno de los
            // extras ni productos, no se añade nada: así los registros antiguos
            // conservan su sello.
            migrationBuilder.Sql(
                AuditRowWithProducts,
                suppressTransaction: false);
        }
    }
}
