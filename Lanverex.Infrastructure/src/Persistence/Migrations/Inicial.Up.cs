using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations;

[global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(LanverexDbContext))]
[global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261127024528_Inicial")]
public partial class Inicial : global::Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <summary>
    /// Crea en una base vacía el esquema entero del modelo: la función de la clave de búsqueda (que usan sus columnas
    /// calculadas), las tablas e índices que arman las piezas Configure* del contexto, los índices de trigramas y la
    /// bitácora sellada. Las migraciones siguientes ya están contenidas en él (ver LanverexMigrationsAssembly).
    /// </summary>
    protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("CREATE SCHEMA IF NOT EXISTS lanverex;\n" + BusquedaSinTildesYCuentaPorPrefijo.SearchKeyFunction);

        using var design = new DesignTimeFactory().CreateDbContext([]);
        migrationBuilder.Operations.AddRange(design.GetService<IMigrationsModelDiffer>()
            .GetDifferences(null, design.GetService<IDesignTimeModel>().Model.GetRelationalModel()));

        migrationBuilder.Sql(BusquedaSinTildesYCuentaPorPrefijo.TrigramIndexes);
        migrationBuilder.Sql(@"ALTER TABLE lanverex.seguridad_bitacora ADD COLUMN sello_secuencia bigint;
ALTER TABLE lanverex.seguridad_bitacora ADD COLUMN sello_hash character(64);
CREATE UNIQUE INDEX ix_seguridad_bitacora_sello_secuencia ON lanverex.seguridad_bitacora (sello_secuencia);
" + NombresEnEspanol.AuditChainFunctions);
        migrationBuilder.Sql(BitacoraAntifraude.AuditRowWithProducts);
    }
}
