/*
 * Adds sales-person support to the lanverex schema: a seller reference and name on each venta, a
 * pedir_vendedor setting on empresa, a venta_vendedor table of sellers, and a venta_vendedor_meta
 * table of monthly targets. It also grants the 'sellers.manage' permission to the system roles.
 * Down reverses all of this, and the data held in the new tables and columns is lost.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261205225845_VendedoresYMetas")]
    public partial class VendedoresYMetas : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing venta rows stay valid without a seller. No foreign key to
            // venta_vendedor is declared here.
            migrationBuilder.AddColumn<Guid>(
                name: "vendedor_id",
                schema: "lanverex",
                table: "venta",
                type: "uuid",
                nullable: true);

            // Stored on the sale next to vendedor_id, so the name is kept on the sale row itself.
            migrationBuilder.AddColumn<string>(
                name: "vendedor_nombre",
                schema: "lanverex",
                table: "venta",
                type: "character varying(120)",
                maxLength: 120,
                nullable: true,
                collation: "es_ci_ai");

            // Non-null with default 0, so every existing empresa row receives 0 when the column is
            // added.
            migrationBuilder.AddColumn<int>(
                name: "pedir_vendedor",
                schema: "lanverex",
                table: "empresa",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Sellers use soft deletion: eliminado_utc and eliminado_por_id mark a removed row
            // instead of deleting it.
            migrationBuilder.CreateTable(
                name: "venta_vendedor",
                schema: "lanverex",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    codigo = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false, collation: "es_ci_ai"),
                    nombre = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false, collation: "es_ci_ai"),
                    documento = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true, collation: "es_ci_ai"),
                    usuario_id = table.Column<Guid>(type: "uuid", nullable: true),
                    activo = table.Column<bool>(type: "boolean", nullable: false),
                    eliminado_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    eliminado_por_id = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_venta_vendedor", x => x.id);
                });

            // One row holds a target amount, numeric(18,4), for a seller in a given year and
            // month.
            migrationBuilder.CreateTable(
                name: "venta_vendedor_meta",
                schema: "lanverex",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    vendedor_id = table.Column<Guid>(type: "uuid", nullable: false),
                    anio = table.Column<int>(type: "integer", nullable: false),
                    mes = table.Column<int>(type: "integer", nullable: false),
                    meta = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_venta_vendedor_meta", x => x.id);
                });

            // Composite index on vendedor_id plus emitido_utc, for looking up a seller's sales by
            // emission time. It relies on emitido_utc already existing on venta.
            migrationBuilder.CreateIndex(
                name: "ix_venta_vendedor_id_emitido_utc",
                schema: "lanverex",
                table: "venta",
                columns: new[] { "vendedor_id", "emitido_utc" });

            // Unique only among rows with eliminado_utc NULL. A soft-deleted seller with codigo
            // 'V01' does not block a new active seller from taking 'V01', but two active sellers
            // cannot share it.
            migrationBuilder.CreateIndex(
                name: "ix_venta_vendedor_codigo",
                schema: "lanverex",
                table: "venta_vendedor",
                column: "codigo",
                unique: true,
                filter: "eliminado_utc IS NULL");

            // Not unique, so several seller rows may point to the same usuario_id.
            migrationBuilder.CreateIndex(
                name: "ix_venta_vendedor_usuario_id",
                schema: "lanverex",
                table: "venta_vendedor",
                column: "usuario_id");

            // Allows at most one target per seller per anio/mes pair. For example, a second row
            // for (seller, 2025, 3) is rejected.
            migrationBuilder.CreateIndex(
                name: "ix_venta_vendedor_meta_vendedor_id_anio_mes",
                schema: "lanverex",
                table: "venta_vendedor_meta",
                columns: new[] { "vendedor_id", "anio", "mes" },
                unique: true);

            // Permiso de gestionar vendedores, dado a los roles de sistema
            // Administrador y Supervisor.
            migrationBuilder.Sql(@"INSERT INTO lanverex.seguridad_rol_permiso (rol_id, permiso)
SELECT r.id, 'sellers.manage' FROM lanverex.seguridad_rol r
WHERE r.es_del_sistema AND r.nombre IN ('Administrador', 'Supervisor')
ON CONFLICT DO NOTHING;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes every row with this permission, including rows granted to other roles after
            // this migration ran.
            migrationBuilder.Sql("DELETE FROM lanverex.seguridad_rol_permiso WHERE permiso = 'sellers.manage';");
            // Dropping each table also drops its indexes, so the indexes on these two tables need
            // no separate DropIndex.
            migrationBuilder.DropTable(name: "venta_vendedor", schema: "lanverex");
            migrationBuilder.DropTable(name: "venta_vendedor_meta", schema: "lanverex");

            migrationBuilder.DropIndex(
                name: "ix_venta_vendedor_id_emitido_utc",
                schema: "lanverex",
                table: "venta");

            // These three columns and their values are lost on rollback.
            migrationBuilder.DropColumn(name: "vendedor_id", schema: "lanverex", table: "venta");
            migrationBuilder.DropColumn(name: "vendedor_nombre", schema: "lanverex", table: "venta");
            migrationBuilder.DropColumn(name: "pedir_vendedor", schema: "lanverex", table: "empresa");
        }
    }
}
