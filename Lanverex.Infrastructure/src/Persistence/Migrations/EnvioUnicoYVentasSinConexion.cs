/*
 * An Entity Framework Core migration whose Up adds four nullable columns to three tables: a uuid
 * on sales, a timestamp on payroll_electronic_documents, and a 2000-character string plus a
 * timestamp on electronic_documents. It also puts a unique index on the new sales column. Down
 * undoes each step, removing the index before its column.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261202080454_EnvioUnicoYVentasSinConexion")]
    public partial class EnvioUnicoYVentasSinConexion : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing sales rows are left with null and need no backfill.
            migrationBuilder.AddColumn<Guid>(
                name: "offline_source_id",
                table: "sales",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "sending_until_utc",
                table: "payroll_electronic_documents",
                type: "timestamp with time zone",
                nullable: true);

            // The es_ci_ai collation is referenced by name, so the migration fails on a database
            // where that collation does not exist.
            migrationBuilder.AddColumn<string>(
                name: "email_error",
                table: "electronic_documents",
                type: "character varying(2000)",
                maxLength: 2000,
                nullable: true,
                collation: "es_ci_ai");

            migrationBuilder.AddColumn<DateTime>(
                name: "sending_until_utc",
                table: "electronic_documents",
                type: "timestamp with time zone",
                nullable: true);

            // PostgreSQL treats nulls as distinct in a unique index, so many rows may hold null,
            // but two sales with the same non-null value are rejected.
            migrationBuilder.CreateIndex(
                name: "ix_sales_offline_source_id",
                table: "sales",
                column: "offline_source_id",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first because the index depends on the offline_source_id column removed
            // next.
            migrationBuilder.DropIndex(
                name: "ix_sales_offline_source_id",
                table: "sales");

            migrationBuilder.DropColumn(
                name: "offline_source_id",
                table: "sales");

            migrationBuilder.DropColumn(
                name: "sending_until_utc",
                table: "payroll_electronic_documents");

            migrationBuilder.DropColumn(
                name: "email_error",
                table: "electronic_documents");

            migrationBuilder.DropColumn(
                name: "sending_until_utc",
                table: "electronic_documents");
        }
    }
}
