/*
 * Adds branch (sucursal_id) and warehouse (bodega_id) columns to sales, purchases, purchase
 * returns, cash receipts, cash shifts and ledger lines, then fills them from existing data with
 * raw PostgreSQL, then indexes them. The columns must exist before the SQL runs, and the SQL fills
 * each table from ones filled earlier in the same batch. Down drops the indexes and then the
 * columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations;

[DbContext(typeof(LanverexDbContext))]
[Migration("20261207212145_SedeEnLosDocumentos")]
public partial class SedeEnLosDocumentos : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable because a sale's warehouse is only inferred later and may stay unknown.
        migrationBuilder.AddColumn<Guid>(
            name: "bodega_id",
            schema: "lanverex",
            table: "venta",
            type: "uuid",
            nullable: true);

        // Existing rows get the column default here and keep it unless the UPDATE finds a cash
        // shift through turno_caja_id.
        migrationBuilder.AddColumn<Guid>(
            name: "sucursal_id",
            schema: "lanverex",
            table: "venta",
            type: "uuid",
            nullable: false,
            defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

        // Filled last, from whichever source table's id equals the voucher's origen_id. For
        // origins 13 to 16, a second pass fills lines still null from the warehouse of the
        // matching inventory movement. Lines neither pass reaches stay null.
        migrationBuilder.AddColumn<Guid>(
            name: "sucursal_id",
            schema: "lanverex",
            table: "contable_comprobante_linea",
            type: "uuid",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "sucursal_id",
            schema: "lanverex",
            table: "compra_devolucion",
            type: "uuid",
            nullable: true);

        // Backfilled from the branch of the purchase's own warehouse, so it stays null when
        // bodega_id matches no warehouse.
        migrationBuilder.AddColumn<Guid>(
            name: "sucursal_id",
            schema: "lanverex",
            table: "compra",
            type: "uuid",
            nullable: true);

        // Non-nullable like venta; backfilled from the receipt's cash shift.
        migrationBuilder.AddColumn<Guid>(
            name: "sucursal_id",
            schema: "lanverex",
            table: "cartera_recibo_caja",
            type: "uuid",
            nullable: false,
            defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

        // A shift's warehouse is picked in the SQL from active warehouses of the shift's branch,
        // default first, then by name. It stays null if the branch has none.
        migrationBuilder.AddColumn<Guid>(
            name: "bodega_id",
            schema: "lanverex",
            table: "caja_turno",
            type: "uuid",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "sucursal_id",
            schema: "lanverex",
            table: "caja_turno",
            type: "uuid",
            nullable: false,
            defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

        // Statement order matters: caja_turno gets its branch from caja before its warehouse is
        // chosen. venta and cartera_recibo_caja then read from caja_turno. compra is filled before
        // compra_devolucion, and ledger lines come last once every source carries a branch. A
        // sale's warehouse comes from an inventory movement recorded for it, falling back to the
        // shift's warehouse. In the origin 13 to 16 pass, COALESCE(documento_id, id) lets a
        // movement match either by its parent document or by its own id.
        migrationBuilder.Sql("""
                             UPDATE lanverex.caja_turno t SET sucursal_id = c.sucursal_id
                             FROM lanverex.caja c WHERE c.id = t.caja_id;

                             UPDATE lanverex.caja_turno t SET bodega_id = (
                                 SELECT b.id FROM lanverex.inventario_bodega b
                                 WHERE b.sucursal_id = t.sucursal_id AND b.activo
                                 ORDER BY b.predeterminado DESC, b.nombre LIMIT 1);

                             UPDATE lanverex.venta v SET sucursal_id = t.sucursal_id, bodega_id = COALESCE(
                                 (SELECT m.bodega_id FROM lanverex.inventario_movimiento m WHERE m.documento_id = v.id LIMIT 1), t.bodega_id)
                             FROM lanverex.caja_turno t WHERE t.id = v.turno_caja_id;

                             UPDATE lanverex.cartera_recibo_caja r SET sucursal_id = t.sucursal_id
                             FROM lanverex.caja_turno t WHERE t.id = r.turno_caja_id;

                             UPDATE lanverex.compra c SET sucursal_id = b.sucursal_id
                             FROM lanverex.inventario_bodega b WHERE b.id = c.bodega_id;

                             UPDATE lanverex.compra_devolucion d SET sucursal_id = c.sucursal_id
                             FROM lanverex.compra c WHERE c.id = d.compra_id;

                             UPDATE lanverex.contable_comprobante_linea l SET sucursal_id = s.sucursal_id
                             FROM lanverex.contable_comprobante e
                             JOIN (
                                 SELECT id, sucursal_id FROM lanverex.venta
                                 UNION ALL SELECT id, sucursal_id FROM lanverex.compra
                                 UNION ALL SELECT id, sucursal_id FROM lanverex.compra_devolucion
                                 UNION ALL SELECT k.id, c.sucursal_id FROM lanverex.compra_correccion k JOIN lanverex.compra c ON c.id = k.compra_id
                                 UNION ALL SELECT id, sucursal_id FROM lanverex.caja_turno
                                 UNION ALL SELECT id, sucursal_id FROM lanverex.cartera_recibo_caja
                                 UNION ALL SELECT m.id, t.sucursal_id FROM lanverex.caja_movimiento m JOIN lanverex.caja_turno t ON t.id = m.turno_caja_id
                                 UNION ALL SELECT p.id, t.sucursal_id FROM lanverex.compra_pago_proveedor p JOIN lanverex.caja_turno t ON t.id = p.turno_caja_id
                             ) s ON s.id = e.origen_id
                             WHERE l.comprobante_id = e.id;

                             -- Ajustes, comprobantes, producciones e inventario inicial (origen 13 a 16): la sede de la bodega del movimiento.
                             UPDATE lanverex.contable_comprobante_linea l SET sucursal_id = b.sucursal_id
                             FROM lanverex.contable_comprobante e, lanverex.inventario_movimiento m, lanverex.inventario_bodega b
                             WHERE l.comprobante_id = e.id AND e.origen BETWEEN 13 AND 16 AND l.sucursal_id IS NULL
                               AND COALESCE(m.documento_id, m.id) = e.origen_id AND b.id = m.bodega_id;
                             """);

        // Branch first, then emission time, so per-branch sale queries can seek on branch and scan
        // a time range.
        migrationBuilder.CreateIndex(
            name: "ix_venta_sucursal_id_emitido_utc",
            schema: "lanverex",
            table: "venta",
            columns: new[] { "sucursal_id", "emitido_utc" });

        // Lets ledger lines be filtered by branch without a full scan.
        migrationBuilder.CreateIndex(
            name: "ix_contable_comprobante_linea_sucursal_id",
            schema: "lanverex",
            table: "contable_comprobante_linea",
            column: "sucursal_id");

        migrationBuilder.CreateIndex(
            name: "ix_caja_turno_sucursal_id",
            schema: "lanverex",
            table: "caja_turno",
            column: "sucursal_id");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Indexes are removed before the columns they cover are dropped below.
        migrationBuilder.DropIndex(
            name: "ix_venta_sucursal_id_emitido_utc",
            schema: "lanverex",
            table: "venta");

        migrationBuilder.DropIndex(
            name: "ix_contable_comprobante_linea_sucursal_id",
            schema: "lanverex",
            table: "contable_comprobante_linea");

        migrationBuilder.DropIndex(
            name: "ix_caja_turno_sucursal_id",
            schema: "lanverex",
            table: "caja_turno");

        // Dropping these columns discards the backfilled values; running Up again recomputes them
        // from the same joins.
        migrationBuilder.DropColumn(name: "bodega_id", schema: "lanverex", table: "venta");
        migrationBuilder.DropColumn(name: "sucursal_id", schema: "lanverex", table: "venta");
        migrationBuilder.DropColumn(name: "sucursal_id", schema: "lanverex", table: "contable_comprobante_linea");
        migrationBuilder.DropColumn(name: "sucursal_id", schema: "lanverex", table: "compra_devolucion");
        migrationBuilder.DropColumn(name: "sucursal_id", schema: "lanverex", table: "compra");
        migrationBuilder.DropColumn(name: "sucursal_id", schema: "lanverex", table: "cartera_recibo_caja");
        migrationBuilder.DropColumn(name: "bodega_id", schema: "lanverex", table: "caja_turno");
        migrationBuilder.DropColumn(name: "sucursal_id", schema: "lanverex", table: "caja_turno");
    }
}
