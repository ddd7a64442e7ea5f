/*
 * Entity Framework Core migration for PostgreSQL, all in the lanverex schema, that adds waiter
 * support to the restaurant model. Up first adds flag and setting columns to the terminal, table
 * and company tables, then creates the waiter table and the tip payment table, and then builds
 * their indexes. It finishes with raw SQL that grants two new permissions to existing system
 * roles.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
#nullable disable
namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <summary>Meseros, su asignación a mesas y el pago de sus propinas.</summary>
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261207232101_MeserosYTomapedidos")]
    public partial class MeserosYTomapedidos : Migration
    {
        /// <summary>
        /// The order matters: each CreateIndex names a table created above, so the indexes must
        /// follow the CreateTable calls. The closing SQL gives every system role named
        /// Administrador or Supervisor both permissions through the CROSS JOIN, so two such roles
        /// yield four rows, and ON CONFLICT DO NOTHING skips any row that would break a unique
        /// constraint.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-null, existing terminal rows need the default; every
            // current row starts as false.
            migrationBuilder.AddColumn<bool>(name: "tomapedidos", schema: "lanverex", table: "seguridad_terminal", type: "boolean", nullable: false, defaultValue: false);
            // Nullable, so existing terminals have no value here.
            migrationBuilder.AddColumn<string>(name: "tomapedidos_decidido_por", schema: "lanverex", table: "seguridad_terminal", type: "character varying(120)", maxLength: 120, nullable: true, collation: "es_ci_ai");
            // Nullable, so existing tables start with no waiter; no foreign key to
            // restaurante_mesero is declared here.
            migrationBuilder.AddColumn<Guid>(name: "mesero_id", schema: "lanverex", table: "restaurante_mesa", type: "uuid", nullable: true);
            // Existing companies receive 0.
            migrationBuilder.AddColumn<int>(name: "pedir_mesero", schema: "lanverex", table: "empresa", type: "integer", nullable: false, defaultValue: 0);
            // numeric(5,2) stores at most 999.99, and existing companies get 0.
            migrationBuilder.AddColumn<decimal>(name: "propina_cocina_pct", schema: "lanverex", table: "empresa", type: "numeric(5,2)", precision: 5, scale: 2, nullable: false, defaultValue: 0m);
            // Existing companies receive 0.
            migrationBuilder.AddColumn<int>(name: "reparto_propina", schema: "lanverex", table: "empresa", type: "integer", nullable: false, defaultValue: 0);

            // Rows are soft-deleted by setting eliminado_utc and eliminado_por_id, and the
            // filtered indexes below rely on that column. puntos_propina, as numeric(6,2), tops
            // out at 9999.99.
            migrationBuilder.CreateTable(
                name: "restaurante_mesero",
                schema: "lanverex",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    codigo = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false, collation: "es_ci_ai"),
                    nombre = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false, collation: "es_ci_ai"),
                    documento = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true, collation: "es_ci_ai"),
                    telefono = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true, collation: "es_ci_ai"),
                    sucursales = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true, collation: "es_ci_ai"),
                    usuario_id = table.Column<Guid>(type: "uuid", nullable: true),
                    puntos_propina = table.Column<decimal>(type: "numeric(6,2)", precision: 6, scale: 2, nullable: false),
                    pin_hash = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true, collation: "es_ci_ai"),
                    activo = table.Column<bool>(type: "boolean", nullable: false),
                    eliminado_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    eliminado_por_id = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table => table.PrimaryKey("pk_restaurante_mesero", x => x.id));

            // The name is stored next to the nullable mesero_id, so a payment row keeps a name
            // even when it has no waiter id. valor, as numeric(18,4), keeps four decimals and up
            // to 14 integer digits.
            migrationBuilder.CreateTable(
                name: "restaurante_propina_pago",
                schema: "lanverex",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    mesero_id = table.Column<Guid>(type: "uuid", nullable: true),
                    nombre = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false, collation: "es_ci_ai"),
                    desde = table.Column<DateOnly>(type: "date", nullable: false),
                    hasta = table.Column<DateOnly>(type: "date", nullable: false),
                    valor = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    movimiento_caja_id = table.Column<Guid>(type: "uuid", nullable: true),
                    pagado_por_id = table.Column<Guid>(type: "uuid", nullable: false),
                    pagado_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table => table.PrimaryKey("pk_restaurante_propina_pago", x => x.id));

            // Uniqueness applies only to rows that are not deleted, so a deleted waiter's code,
            // such as "M01", can be given to a new waiter.
            migrationBuilder.CreateIndex(name: "ix_restaurante_mesero_codigo", schema: "lanverex", table: "restaurante_mesero", column: "codigo", unique: true, filter: "eliminado_utc IS NULL");
            // One live waiter per user at most. Waiters with no user are left out of the index.
            migrationBuilder.CreateIndex(name: "ix_restaurante_mesero_usuario_id", schema: "lanverex", table: "restaurante_mesero", column: "usuario_id", unique: true, filter: "eliminado_utc IS NULL AND usuario_id IS NOT NULL");
            // A composite index with desde first. It serves queries that filter on desde, or on
            // desde and hasta together.
            migrationBuilder.CreateIndex(name: "ix_restaurante_propina_pago_desde_hasta", schema: "lanverex", table: "restaurante_propina_pago", columns: new[] { "desde", "hasta" });

            // Los permisos nuevos entran a los roles del sistema que ya existan:
            // transferir mesas y administrar el equipo de meseros.
            migrationBuilder.Sql(@"INSERT INTO lanverex.seguridad_rol_permiso (rol_id, permiso)
SELECT r.id, p.permiso FROM lanverex.seguridad_rol r
CROSS JOIN (VALUES ('tables.transfer'), ('waiters.manage')) AS p(permiso)
WHERE r.es_del_sistema AND r.nombre IN ('Administrador', 'Supervisor')
ON CONFLICT DO NOTHING;", suppressTransaction: false);
        }
    }
}
