using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    // Migraciones del primer commit sin Up: sus pasos no están en él, y los hace el esquema que crea Inicial, así
    // que no se aplican (LanverexMigrationsAssembly). El Up vacío solo las deja compilar.
    public partial class EliminarRegistrosMaestros { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class AnularMovimientosDeCaja { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class BalanzasEtiquetadoras { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class ConceptosDeCajaYTesoreria { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class DeudasManuales { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class DevolucionesAProveedores { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class EstacionPorCategoria { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class Huellas { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class IclFacturado : Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class Integraciones { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class LibroContable { protected override void Up(MigrationBuilder migrationBuilder) { } }
    public partial class NotasCreditoDeProveedores { protected override void Up(MigrationBuilder migrationBuilder) { } }

    // Los renombres de cada tabla y columna al español no están en el primer commit.
    public partial class NombresEnEspanol
    {
        private static void AplicarRenombres(MigrationBuilder migrationBuilder)
            => throw new System.NotSupportedException("Los renombres al español no están en esta versión: Inicial crea el esquema ya en español.");
    }

    // La bitácora encadenada que describen sus constantes.
    public partial class ProteccionDeDatos
    {
        protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql(AuditChainUp);

        protected override void Down(MigrationBuilder migrationBuilder) => migrationBuilder.Sql(AuditChainDown);
    }
}
