using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations;

[global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(LanverexDbContext))]
[global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261127024528_Inicial")]
public partial class Inicial : global::Microsoft.EntityFrameworkCore.Migrations.Migration
{
    protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "layaway_lines",
            columns: table => new
            {
                document_id = table.Column<int>(type: "integer", nullable: false),
                line_no = table.Column<int>(type: "integer", nullable: false)
            },
            constraints: table =>
            {
                // Line numbers are unique only within one document, and document_id leads the key
                // so its index also serves lookups of a document's lines.
                table.PrimaryKey("pk_layaway_lines", x => new { x.document_id, x.line_no });
                // Deleting a layaway row also deletes its lines, and the layaways table must
                // already exist when this runs.
                table.ForeignKey("fk_layaway_lines_layaways_document_id", x => x.document_id, "layaways", "id", onDelete: ReferentialAction.Cascade);
            });
    }
}
