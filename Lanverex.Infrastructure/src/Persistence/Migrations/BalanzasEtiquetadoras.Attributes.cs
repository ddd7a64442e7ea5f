using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261127042104_BalanzasEtiquetadoras")]
    public partial class BalanzasEtiquetadoras : Migration
    {
    }
}
