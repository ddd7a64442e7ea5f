/*
 * Holds SQL that chains audit_log rows by hash and blocks edits to them. audit_log_seal takes a
 * transaction-scoped advisory lock, returning 0 if another session holds it. It then numbers
 * unsealed rows in occurred_utc, id order after the highest sealed_seq, and stores for each the
 * SHA-256 hex of the previous hash (empty for the first), a pipe and audit_log_row_text.
 * audit_log_verify repeats that walk by sealed_seq; a bad hash on row 3 gives checked 2, broken_at
 * 3. The guard rejects DELETE, TRUNCATE and any UPDATE except filling a null chain_hash with other
 * columns unchanged, as sealing does.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Protección de datos, en la capa de BD porque es donde no miente:
    /// bitácora encadenada → <c>sealed_seq</c>/<c>chain_hash</c> y triggers que la
    /// protegen de modificaciones, borrados y TRUNCATE.
    /// </summary>
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261202154936_ProteccionDeDatos")]
    public partial class ProteccionDeDatos : Migration
    {
        // Encadenamiento. La cadena se siembra al final con audit_log_seal y el guard
        // acepta solo ese único rellenado posterior de chain_hash/sealed_seq.
        private const string AuditChainUp = @"ALTER TABLE audit_log ADD COLUMN sealed_seq bigint;
ALTER TABLE audit_log ADD COLUMN chain_hash character(64);
CREATE UNIQUE INDEX ix_audit_log_sealed_seq ON audit_log (sealed_seq);

CREATE FUNCTION audit_log_row_text(r audit_log) RETURNS text LANGUAGE sql STABLE AS $f$
    SELECT concat_ws('|', r.sealed_seq::text, r.id::text,
        to_char(r.occurred_utc AT TIME ZONE 'UTC', 'YYYY-MM-DD""T""HH24:MI:SS.US'), r.action,
        coalesce(r.user_id::text, ''), coalesce(r.authorized_by_id::text, ''), coalesce(r.terminal, ''),
        coalesce(r.details, ''), coalesce(r.authorized_permission, ''))
$f$;

CREATE FUNCTION audit_log_seal(max_rows integer DEFAULT 5000) RETURNS integer LANGUAGE plpgsql AS $f$
DECLARE
    prev text;
    last bigint;
    r audit_log;
    n integer := 0;
BEGIN
    IF NOT pg_try_advisory_xact_lock(hashtext('lanverex.audit_log.seal')) THEN RETURN 0; END IF;
    SELECT chain_hash, sealed_seq INTO prev, last FROM audit_log WHERE sealed_seq IS NOT NULL ORDER BY sealed_seq DESC LIMIT 1;
    last := coalesce(last, 0);
    FOR r IN SELECT * FROM audit_log WHERE sealed_seq IS NULL ORDER BY occurred_utc, id LIMIT max_rows LOOP
        last := last + 1;
        r.sealed_seq := last;
        prev := encode(sha256(convert_to(coalesce(prev, '') || '|' || audit_log_row_text(r), 'UTF8')), 'hex');
        UPDATE audit_log SET sealed_seq = last, chain_hash = prev WHERE id = r.id;
        n := n + 1;
    END LOOP;
    RETURN n;
END
$f$;

CREATE FUNCTION audit_log_verify(OUT checked bigint, OUT broken_at bigint) LANGUAGE plpgsql AS $f$
DECLARE
    prev text;
    r audit_log;
BEGIN
    checked := 0;
    broken_at := NULL;
    FOR r IN SELECT * FROM audit_log WHERE sealed_seq IS NOT NULL ORDER BY sealed_seq LOOP
        IF r.sealed_seq <> checked + 1
           OR r.chain_hash <> encode(sha256(convert_to(coalesce(prev, '') || '|' || audit_log_row_text(r), 'UTF8')), 'hex') THEN
            broken_at := checked + 1;
            RETURN;
        END IF;
        prev := r.chain_hash;
        checked := checked + 1;
    END LOOP;
END
$f$;

CREATE FUNCTION audit_log_guard() RETURNS trigger LANGUAGE plpgsql AS $f$
BEGIN
    IF TG_OP = 'UPDATE' AND OLD.chain_hash IS NULL AND NEW.chain_hash IS NOT NULL
       AND (to_jsonb(NEW) - 'chain_hash' - 'sealed_seq') = (to_jsonb(OLD) - 'chain_hash' - 'sealed_seq') THEN
        RETURN NEW;
    END IF;
    RAISE EXCEPTION 'La bitácora no se puede modificar ni borrar.' USING ERRCODE = 'insufficient_privilege';
END
$f$;
CREATE TRIGGER audit_log_guard BEFORE UPDATE OR DELETE ON audit_log FOR EACH ROW EXECUTE FUNCTION audit_log_guard();
CREATE TRIGGER audit_log_no_truncate BEFORE TRUNCATE ON audit_log FOR EACH STATEMENT EXECUTE FUNCTION audit_log_guard();

SELECT audit_log_seal(2147483647);";

        /// <summary>
        /// Undoes the chain with the triggers dropped before audit_log_guard, because PostgreSQL
        /// refuses to drop a function while a trigger still uses it. Functions are identified by
        /// their input argument types, so audit_log_verify, which has only OUT parameters, is
        /// dropped as audit_log_verify(). IF EXISTS on every statement lets the script run when an
        /// object is already gone.
        /// </summary>
        private const string AuditChainDown = @"DROP TRIGGER IF EXISTS audit_log_no_truncate ON audit_log;
DROP TRIGGER IF EXISTS audit_log_guard ON audit_log;
DROP FUNCTION IF EXISTS audit_log_guard();
DROP FUNCTION IF EXISTS audit_log_verify();
DROP FUNCTION IF EXISTS audit_log_seal(integer);
DROP FUNCTION IF EXISTS audit_log_row_text(audit_log);
DROP INDEX IF EXISTS ix_audit_log_sealed_seq;
ALTER TABLE audit_log DROP COLUMN IF EXISTS chain_hash;
ALTER TABLE audit_log DROP COLUMN IF EXISTS sealed_seq;";
    }
}
