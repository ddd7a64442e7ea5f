/*
 * Moves the sales-line tables and the audit-log seal columns to Spanish names inside the lanverex
 * schema, keeping stored rows by renaming instead of recreating. Up works in a fixed order. First,
 * raw SQL drops the audit-log functions and triggers and the line tables' keys. Next come the
 * renames in AplicarRenombres. Last, raw SQL recreates the keys, renames NOT NULL constraints and
 * seal columns, and installs the audit chain under the new names. Because the audit functions
 * spell column names in their bodies, they can only be recreated after the final rename.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Pasa el modelo a nombres en español dentro del esquema lanverex. Las líneas de cotizaciones y apartados y los
    /// sellos de la bitácora se renombran conservando lo guardado; las funciones y disparadores de la bitácora se
    /// quitan antes y se crean de nuevo al final con los nombres nuevos.
    /// </summary>
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261202202808_NombresEnEspanol")]
    public partial class NombresEnEspanol : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Must run before any rename. Besides the audit objects, it drops the primary and
            // foreign keys of quote_lines and layaway_lines, so AfterRename can add pk_ and fk_
            // constraints with the new names without clashing. The IF EXISTS drops let the script
            // pass on a database where those audit objects are absent.
            migrationBuilder.Sql(BeforeRename);
            // Runs between the two SQL blocks. When it returns, AfterRename needs
            // lanverex.venta_cotizacion, lanverex.venta_apartado and lanverex.seguridad_bitacora
            // under those names. The last must also have the columns read by bitacora_texto_fila.
            AplicarRenombres(migrationBuilder);
            // AfterRename ends with AuditChainFunctions, whose last statement seals every pending
            // row at once (limit 2147483647). If another transaction holds the seal advisory lock,
            // it returns 0 and seals nothing. Sealing takes unsealed rows by ocurrido_utc then id
            // and numbers them on from the last sello_secuencia, starting at 1 if none. It sets
            // sello_hash to the hex SHA-256 of the previous hash, '|' and the row text.
            // bitacora_verificar replays this and returns in rota_en the first failing sequence.
            // The trigger rejects deletes, truncates and any update except one that sets a null
            // sello_hash and changes nothing but the seal columns.
            migrationBuilder.Sql(AfterRename);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }

        /// <summary>
        /// The tables are renamed and moved with ALTER rather than recreated, so their rows
        /// survive. The primary key is found in pg_constraint by kind 'p' instead of by name,
        /// because its case differs by origin. A table with no primary key makes the subquery NULL,
        /// and EXECUTE then raises, aborting the migration. The fk_ drops have no IF EXISTS, so
        /// those constraints must exist too. The collation moves only while it is still in public,
        /// so a database where it already sits in lanverex passes unchanged.
        /// </summary>
        private const string BeforeRename = @"CREATE SCHEMA IF NOT EXISTS lanverex;

-- Las funciones y disparadores de la bitácora nombran columnas en su cuerpo: se quitan y se crean de nuevo al final.
DROP TRIGGER IF EXISTS audit_log_no_truncate ON audit_log;
DROP TRIGGER IF EXISTS audit_log_guard ON audit_log;
DROP FUNCTION IF EXISTS audit_log_guard();
DROP FUNCTION IF EXISTS audit_log_verify();
DROP FUNCTION IF EXISTS audit_log_seal(integer);
DROP FUNCTION IF EXISTS audit_log_row_text(audit_log);

-- La intercalación sin tildes ni mayúsculas pasa al esquema lanverex (en una base nueva ya nació allí).
DO $do$ BEGIN
    IF EXISTS (SELECT FROM pg_collation c JOIN pg_namespace n ON n.oid = c.collnamespace WHERE c.collname = 'es_ci_ai' AND n.nspname = 'public') THEN
        ALTER COLLATION public.es_ci_ai SET SCHEMA lanverex;
    END IF;
END $do$;

-- Líneas de cotizaciones y apartados: se renombran conservando lo guardado.
ALTER TABLE quote_lines DROP CONSTRAINT fk_quote_lines_quotes_document_id;
-- La llave de esta tabla quedó como PK_quote_lines o pk_quote_lines según la versión que la creó.
DO $do$ BEGIN EXECUTE (SELECT format('ALTER TABLE quote_lines DROP CONSTRAINT %I', conname) FROM pg_constraint WHERE conrelid = 'quote_lines'::regclass AND contype = 'p'); END $do$;
ALTER TABLE quote_lines RENAME TO venta_cotizacion_linea;
ALTER TABLE venta_cotizacion_linea SET SCHEMA lanverex;
ALTER TABLE lanverex.venta_cotizacion_linea RENAME COLUMN document_id TO documento_id;
ALTER TABLE lanverex.venta_cotizacion_linea RENAME COLUMN line_no TO linea;
ALTER TABLE lanverex.venta_cotizacion_linea RENAME COLUMN product_id TO producto_id;
ALTER TABLE lanverex.venta_cotizacion_linea RENAME COLUMN product_code TO producto_codigo;
ALTER TABLE lanverex.venta_cotizacion_linea RENAME COLUMN product_name TO producto_nombre;
ALTER TABLE lanverex.venta_cotizacion_linea RENAME COLUMN unit TO unidad;
ALTER TABLE lanverex.venta_cotizacion_linea RENAME COLUMN presentation_id TO presentacion_id;
ALTER TABLE lanverex.venta_cotizacion_linea RENAME COLUMN quantity TO cantidad;
ALTER TABLE lanverex.venta_cotizacion_linea RENAME COLUMN unit_price TO precio_unitario;
ALTER TABLE lanverex.venta_cotizacion_linea RENAME COLUMN discount_kind TO descuento_tipo;
ALTER TABLE lanverex.venta_cotizacion_linea RENAME COLUMN discount_value TO descuento_valor;
ALTER TABLE lanverex.venta_cotizacion_linea RENAME COLUMN tax_percent TO porcentaje_impuesto;
ALTER TABLE lanverex.venta_cotizacion_linea RENAME COLUMN gross TO bruto;
ALTER TABLE lanverex.venta_cotizacion_linea RENAME COLUMN line_discount TO descuento_linea;
ALTER TABLE lanverex.venta_cotizacion_linea RENAME COLUMN total_discount_share TO descuento_total_proporcion;
ALTER TABLE lanverex.venta_cotizacion_linea RENAME COLUMN tax TO impuesto;
ALTER TABLE lanverex.venta_cotizacion_linea RENAME COLUMN liquor_tax TO impuesto_licores;
ALTER TABLE layaway_lines DROP CONSTRAINT fk_layaway_lines_layaways_document_id;
-- La llave de esta tabla quedó como PK_layaway_lines o pk_layaway_lines según la versión que la creó.
DO $do$ BEGIN EXECUTE (SELECT format('ALTER TABLE layaway_lines DROP CONSTRAINT %I', conname) FROM pg_constraint WHERE conrelid = 'layaway_lines'::regclass AND contype = 'p'); END $do$;
ALTER TABLE layaway_lines RENAME TO venta_apartado_linea;
ALTER TABLE venta_apartado_linea SET SCHEMA lanverex;
ALTER TABLE lanverex.venta_apartado_linea RENAME COLUMN document_id TO documento_id;
ALTER TABLE lanverex.venta_apartado_linea RENAME COLUMN line_no TO linea;
ALTER TABLE lanverex.venta_apartado_linea RENAME COLUMN product_id TO producto_id;
ALTER TABLE lanverex.venta_apartado_linea RENAME COLUMN product_code TO producto_codigo;
ALTER TABLE lanverex.venta_apartado_linea RENAME COLUMN product_name TO producto_nombre;
ALTER TABLE lanverex.venta_apartado_linea RENAME COLUMN unit TO unidad;
ALTER TABLE lanverex.venta_apartado_linea RENAME COLUMN presentation_id TO presentacion_id;
ALTER TABLE lanverex.venta_apartado_linea RENAME COLUMN quantity TO cantidad;
ALTER TABLE lanverex.venta_apartado_linea RENAME COLUMN unit_price TO precio_unitario;
ALTER TABLE lanverex.venta_apartado_linea RENAME COLUMN discount_kind TO descuento_tipo;
ALTER TABLE lanverex.venta_apartado_linea RENAME COLUMN discount_value TO descuento_valor;
ALTER TABLE lanverex.venta_apartado_linea RENAME COLUMN tax_percent TO porcentaje_impuesto;
ALTER TABLE lanverex.venta_apartado_linea RENAME COLUMN gross TO bruto;
ALTER TABLE lanverex.venta_apartado_linea RENAME COLUMN line_discount TO descuento_linea;
ALTER TABLE lanverex.venta_apartado_linea RENAME COLUMN total_discount_share TO descuento_total_proporcion;
ALTER TABLE lanverex.venta_apartado_linea RENAME COLUMN tax TO impuesto;
ALTER TABLE lanverex.venta_apartado_linea RENAME COLUMN liquor_tax TO impuesto_licores;";

        /// <summary>
        /// The NOT NULL loop builds names from each constraint's table and first conkey column. For
        /// example, a NOT NULL on venta_cotizacion_linea.cantidad becomes
        /// venta_cotizacion_linea_cantidad_not_null. The prefix is cut to 63 − 9 = 54 characters so
        /// the whole name stays within 63. A constraint already named that way is skipped. On
        /// duplicate_object, n becomes 1 and the retry cuts the prefix to 53 characters and ends in
        /// _not_null1, and so on until the rename succeeds. The seal columns and their index are
        /// renamed by hand because EF does not track them.
        /// </summary>
        private const string AfterRename = @"-- Llaves de las líneas de cotizaciones y apartados.
ALTER TABLE lanverex.venta_cotizacion_linea ADD CONSTRAINT pk_venta_cotizacion_linea PRIMARY KEY (documento_id, linea);
ALTER TABLE lanverex.venta_cotizacion_linea ADD CONSTRAINT fk_venta_cotizacion_linea_documento_id
    FOREIGN KEY (documento_id) REFERENCES lanverex.venta_cotizacion (id) ON DELETE CASCADE;
ALTER TABLE lanverex.venta_apartado_linea ADD CONSTRAINT pk_venta_apartado_linea PRIMARY KEY (documento_id, linea);
ALTER TABLE lanverex.venta_apartado_linea ADD CONSTRAINT fk_venta_apartado_linea_documento_id
    FOREIGN KEY (documento_id) REFERENCES lanverex.venta_apartado (id) ON DELETE CASCADE;

-- PostgreSQL 18 nombra cada restricción NOT NULL con la tabla y la columna que tenían al crearse: se vuelven a nombrar
-- igual que las nombraría hoy (tabla_columna_not_null, recortado a 63 letras y con número si se repite).
DO $do$
DECLARE
    r record;
    nuevo text;
    n integer;
BEGIN
    FOR r IN
        SELECT c.conrelid, c.conname, cl.relname, a.attname
        FROM pg_constraint c
        JOIN pg_class cl ON cl.oid = c.conrelid
        JOIN pg_namespace ns ON ns.oid = cl.relnamespace
        JOIN pg_attribute a ON a.attrelid = c.conrelid AND a.attnum = c.conkey[1]
        WHERE ns.nspname = 'lanverex' AND c.contype = 'n'
    LOOP
        nuevo := left(r.relname || '_' || r.attname, 63 - length('_not_null')) || '_not_null';
        n := 0;
        CONTINUE WHEN r.conname = nuevo;
        LOOP
            BEGIN
                EXECUTE format('ALTER TABLE %s RENAME CONSTRAINT %I TO %I', r.conrelid::regclass, r.conname, nuevo);
                EXIT;
            EXCEPTION WHEN duplicate_object THEN
                n := n + 1;
                nuevo := left(r.relname || '_' || r.attname, 63 - length('_not_null' || n)) || '_not_null' || n;
            END;
        END LOOP;
    END LOOP;
END $do$;

-- Sellos de la bitácora: columnas que EF no conoce.
ALTER TABLE lanverex.seguridad_bitacora RENAME COLUMN sealed_seq TO sello_secuencia;
ALTER TABLE lanverex.seguridad_bitacora RENAME COLUMN chain_hash TO sello_hash;
ALTER INDEX lanverex.ix_audit_log_sealed_seq RENAME TO ix_seguridad_bitacora_sello_secuencia;

" + AuditChainFunctions;

        /// <summary>Las funciones y disparadores de la bitácora sellada con los nombres en español; Inicial los crea igual.</summary>
        internal const string AuditChainFunctions = @"CREATE FUNCTION lanverex.bitacora_texto_fila(r lanverex.seguridad_bitacora) RETURNS text LANGUAGE sql STABLE AS $f$
    SELECT concat_ws('|', r.sello_secuencia::text, r.id::text,
        to_char(r.ocurrido_utc AT TIME ZONE 'UTC', 'YYYY-MM-DD""T""HH24:MI:SS.US'), r.accion,
        coalesce(r.usuario_id::text, ''), coalesce(r.autorizado_por_id::text, ''), coalesce(r.terminal, ''),
        coalesce(r.detalles, ''), coalesce(r.permiso_autorizado, ''))
$f$;

CREATE FUNCTION lanverex.bitacora_sellar(max_filas integer DEFAULT 5000) RETURNS integer LANGUAGE plpgsql
SET search_path = lanverex, pg_catalog AS $f$
DECLARE
    anterior text;
    ultimo bigint;
    r seguridad_bitacora;
    n integer := 0;
BEGIN
    IF NOT pg_try_advisory_xact_lock(hashtext('lanverex.audit_log.seal')) THEN RETURN 0; END IF;
    SELECT sello_hash, sello_secuencia INTO anterior, ultimo FROM seguridad_bitacora WHERE sello_secuencia IS NOT NULL ORDER BY sello_secuencia DESC LIMIT 1;
    ultimo := coalesce(ultimo, 0);
    FOR r IN SELECT * FROM seguridad_bitacora WHERE sello_secuencia IS NULL ORDER BY ocurrido_utc, id LIMIT max_filas LOOP
        ultimo := ultimo + 1;
        r.sello_secuencia := ultimo;
        anterior := encode(sha256(convert_to(coalesce(anterior, '') || '|' || bitacora_texto_fila(r), 'UTF8')), 'hex');
        UPDATE seguridad_bitacora SET sello_secuencia = ultimo, sello_hash = anterior WHERE id = r.id;
        n := n + 1;
    END LOOP;
    RETURN n;
END
$f$;

CREATE FUNCTION lanverex.bitacora_verificar(OUT revisados bigint, OUT rota_en bigint) LANGUAGE plpgsql
SET search_path = lanverex, pg_catalog AS $f$
DECLARE
    anterior text;
    r seguridad_bitacora;
BEGIN
    revisados := 0;
    rota_en := NULL;
    FOR r IN SELECT * FROM seguridad_bitacora WHERE sello_secuencia IS NOT NULL ORDER BY sello_secuencia LOOP
        IF r.sello_secuencia <> revisados + 1
           OR r.sello_hash <> encode(sha256(convert_to(coalesce(anterior, '') || '|' || bitacora_texto_fila(r), 'UTF8')), 'hex') THEN
            rota_en := revisados + 1;
            RETURN;
        END IF;
        anterior := r.sello_hash;
        revisados := revisados + 1;
    END LOOP;
END
$f$;

CREATE FUNCTION lanverex.bitacora_proteger() RETURNS trigger LANGUAGE plpgsql AS $f$
BEGIN
    IF TG_OP = 'UPDATE' AND OLD.sello_hash IS NULL AND NEW.sello_hash IS NOT NULL
       AND (to_jsonb(NEW) - 'sello_hash' - 'sello_secuencia') = (to_jsonb(OLD) - 'sello_hash' - 'sello_secuencia') THEN
        RETURN NEW;
    END IF;
    RAISE EXCEPTION 'La bitácora no se puede modificar ni borrar.' USING ERRCODE = 'insufficient_privilege';
END
$f$;
CREATE TRIGGER bitacora_proteger BEFORE UPDATE OR DELETE ON lanverex.seguridad_bitacora FOR EACH ROW EXECUTE FUNCTION lanverex.bitacora_proteger();
CREATE TRIGGER bitacora_sin_vaciar BEFORE TRUNCATE ON lanverex.seguridad_bitacora FOR EACH STATEMENT EXECUTE FUNCTION lanverex.bitacora_proteger();

SELECT lanverex.bitacora_sellar(2147483647);";
    }
}
