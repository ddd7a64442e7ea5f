/*
 * EF Core migration that adds correction tracking for purchase entries. Up adds a counter and a
 * last-correction timestamp to purchase_entries, then creates a purchase_corrections table keyed
 * by id with a unique index on entry and sequence. Down drops the table and both columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(LanverexDbContext))]
[Migration("20261202041015_CorreccionDeCompras")]
public partial class CorreccionDeCompras : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Non-nullable with default 0, so existing rows receive 0 when the column is added instead
        // of the statement failing on a populated table.
        migrationBuilder.AddColumn<int>(
            name: "correction_count",
            table: "purchase_entries",
            type: "integer",
            nullable: false,
            defaultValue: 0);

        // Nullable and without a default, so every existing row starts with null here.
        migrationBuilder.AddColumn<DateTime>(
            name: "last_corrected_utc",
            table: "purchase_entries",
            type: "timestamp with time zone",
            nullable: true);

        // The reason, summary and purchase_number columns use the es_ci_ai collation. The before
        // and after columns use the PostgreSQL "C" collation, which compares bytewise.
        migrationBuilder.CreateTable(
            name: "purchase_corrections",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                purchase_entry_id = table.Column<Guid>(type: "uuid", nullable: false),
                purchase_number = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false, collation: "es_ci_ai"),
                sequence = table.Column<int>(type: "integer", nullable: false),
                occurred_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                reason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: false, collation: "es_ci_ai"),
                summary = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: false, collation: "es_ci_ai"),
                before = table.Column<string>(type: "text", maxLength: 200, nullable: false, collation: "C"),
                after = table.Column<string>(type: "text", maxLength: 200, nullable: false, collation: "C"),
                user_id = table.Column<Guid>(type: "uuid", nullable: false),
                authorized_by_id = table.Column<Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_purchase_corrections", x => x.id);
            });

        // Enforces at most one row per (purchase_entry_id, sequence); for example, if an entry
        // already has sequences 1 and 2, inserting another 2 is rejected.
        migrationBuilder.CreateIndex(
            name: "ix_purchase_corrections_purchase_entry_id_sequence",
            table: "purchase_corrections",
            columns: new[] { "purchase_entry_id", "sequence" },
            unique: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table discards every stored correction row, and the two column drops below
        // discard the counts and timestamps.
        migrationBuilder.DropTable(
            name: "purchase_corrections");

        migrationBuilder.DropColumn(
            name: "correction_count",
            table: "purchase_entries");

        migrationBuilder.DropColumn(
            name: "last_corrected_utc",
            table: "purchase_entries");
    }
}
