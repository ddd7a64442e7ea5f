namespace Lanverex.Infrastructure.Persistence.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(LanverexDbContext))]
[global::Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20261209222156_ClientePorDefectoEnCaja")]
public partial class ClientePorDefectoEnCaja : global::Microsoft.EntityFrameworkCore.Migrations.Migration
{
}
