/*
 * Schema migration that adds three non-nullable columns to the lanverex.empresa table in Up and
 * drops the same three in Down, so the two methods must stay mirror images.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(LanverexDbContext))]
[Migration("20261204065511_AjustesCocinaYAgrupar")]
public partial class AjustesCocinaYAgrupar : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Because the column is non-nullable, every existing empresa row receives the default of
        // true when it is added.
        migrationBuilder.AddColumn<bool>(
            name: "agrupar_productos_iguales",
            schema: "lanverex",
            table: "empresa",
            type: "boolean",
            nullable: false,
            defaultValue: true);

        migrationBuilder.AddColumn<bool>(
            name: "cocina_enviar_al_cobrar",
            schema: "lanverex",
            table: "empresa",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        // Stored as a plain integer with no range check, so existing rows get 3 and any integer is
        // accepted.
        migrationBuilder.AddColumn<int>(
            name: "cocina_salida",
            schema: "lanverex",
            table: "empresa",
            type: "integer",
            nullable: false,
            defaultValue: 3);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping a column discards whatever values the rows held in it, so rolling back loses
        // these settings.
        migrationBuilder.DropColumn(
            name: "agrupar_productos_iguales",
            schema: "lanverex",
            table: "empresa");

        migrationBuilder.DropColumn(
            name: "cocina_enviar_al_cobrar",
            schema: "lanverex",
            table: "empresa");

        migrationBuilder.DropColumn(
            name: "cocina_salida",
            schema: "lanverex",
            table: "empresa");
    }
}
