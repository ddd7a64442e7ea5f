/*
 * Adds a nullable uuid column caja_id to the lanverex.seguridad_terminal table as an EF Core
 * migration, and drops it again on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations;

[DbContext(typeof(LanverexDbContext))]
[Migration("20261205151319_CajaFijaPorEquipo")]
public partial class CajaFijaPorEquipo : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing terminal rows stay valid without a default value; no foreign key
        // or index is created here.
        migrationBuilder.AddColumn<Guid>(
            name: "caja_id",
            schema: "lanverex",
            table: "seguridad_terminal",
            type: "uuid",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back discards any caja_id values already stored.
        migrationBuilder.DropColumn(
            name: "caja_id",
            schema: "lanverex",
            table: "seguridad_terminal");
    }
}
