using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Baja <b>lógica</b> de tarjetas de regalo: se agregan <code>deactivated_utc</code>
    /// (momento de la baja, nulo mientras la tarjeta sigue activa) y
    /// <code>forfeited_amount</code> (saldo perdido al darla de baja, <c>0</c> por defecto).
    /// Son columnas nuevas y aditivas — nada más cambia de forma.
    /// </summary>
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261202054634_BajaDeTarjetasRegalo")]
    public partial class BajaDeTarjetasRegalo : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable so existing cards read as still active; Npgsql expects UTC DateTime values
            // for this column type.
            migrationBuilder.AddColumn<DateTime>(
                name: "deactivated_utc",
                table: "gift_cards",
                type: "timestamp with time zone",
                nullable: true);

            // Non-nullable works on a populated table only because every existing row receives the
            // default 0; numeric(18,4) keeps 4 decimals and up to 14 integer digits.
            migrationBuilder.AddColumn<decimal>(
                name: "forfeited_amount",
                table: "gift_cards",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping erases recorded retirements and forfeits; rerunning Up restores neither.
            migrationBuilder.DropColumn(
                name: "deactivated_utc",
                table: "gift_cards");

            migrationBuilder.DropColumn(
                name: "forfeited_amount",
                table: "gift_cards");
        }
    }
}
