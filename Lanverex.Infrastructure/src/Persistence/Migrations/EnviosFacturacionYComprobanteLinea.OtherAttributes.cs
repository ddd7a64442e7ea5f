using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;
#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261203004506_EnviosFacturacionYComprobanteLinea")]
    public partial class EnviosFacturacionYComprobanteLinea : Migration { }
}
