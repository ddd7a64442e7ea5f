/*
 * An EF Core migration on the purchase_returns table. Up lets purchase_number hold nulls, gives
 * kind a database default of 1 and moves existing rows with kind 0 to 1. Down restores the NOT
 * NULL rule and drops the default.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261202035040_NotaCreditoSinCompra")]
    public partial class NotaCreditoSinCompra : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Type, length and collation stay as they were, so the only change is that the NOT
            // NULL rule is dropped.
            migrationBuilder.AlterColumn<string>(
                name: "purchase_number",
                table: "purchase_returns",
                type: "character varying(30)",
                maxLength: 30,
                nullable: true,
                collation: "es_ci_ai",
                oldClrType: typeof(string),
                oldType: "character varying(30)",
                oldMaxLength: 30,
                oldCollation: "es_ci_ai");

            // Inserts that leave kind out now get 1 instead of failing or storing the type's zero.
            migrationBuilder.AlterColumn<int>(
                name: "kind",
                table: "purchase_returns",
                type: "integer",
                nullable: false,
                defaultValue: 1,
                oldClrType: typeof(int),
                oldType: "integer");

            // A column default only affects new inserts, so rows already stored with kind 0 must
            // be rewritten here.
            migrationBuilder.Sql("UPDATE purchase_returns SET kind = 1 WHERE kind = 0;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Empty string is the default that comes with the restored NOT NULL.
            migrationBuilder.AlterColumn<string>(
                name: "purchase_number",
                table: "purchase_returns",
                type: "character varying(30)",
                maxLength: 30,
                nullable: false,
                defaultValue: "",
                collation: "es_ci_ai",
                oldClrType: typeof(string),
                oldType: "character varying(30)",
                oldMaxLength: 30,
                oldNullable: true,
                oldCollation: "es_ci_ai");

            // Only the default is removed, so rows changed from 0 to 1 keep the value 1.
            migrationBuilder.AlterColumn<int>(
                name: "kind",
                table: "purchase_returns",
                type: "integer",
                nullable: false,
                oldClrType: typeof(int),
                oldType: "integer",
                oldDefaultValue: 1);
        }
    }
}
