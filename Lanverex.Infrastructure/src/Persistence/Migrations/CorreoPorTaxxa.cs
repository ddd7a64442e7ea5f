/*
 * Adds an integer column correo_lo_envia to two tables in the lanverex schema, backfilling
 * existing rows, and Down drops both columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261209173825_CorreoPorTaxxa")]
    public partial class CorreoPorTaxxa : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so every existing document row starts as NULL.
            migrationBuilder.AddColumn<int>("correo_lo_envia", "facturacion_documento_electronico", "integer", default(bool?), null, false, "lanverex", true, null, null, null, null, null, null, null, null, null);

            // Must run after the column exists; rows with correo_enviado_utc set become 2, the
            // rest stay NULL.
            migrationBuilder.Sql(
                "UPDATE lanverex.facturacion_documento_electronico SET correo_lo_envia = 2 WHERE correo_enviado_utc IS NOT NULL;");

            // Non-nullable with default 1, so existing config rows get 1.
            migrationBuilder.AddColumn<int>("correo_lo_envia", "facturacion_config", "integer", default(bool?), null, false, "lanverex", false, 1, null, null, null, null, null, null, null, null);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored values, including the backfilled 2s.
            migrationBuilder.DropColumn("correo_lo_envia", "facturacion_documento_electronico", "lanverex");

            migrationBuilder.DropColumn("correo_lo_envia", "facturacion_config", "lanverex");
        }
    }
}
