using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261205150638_PidePrecioAlFacturar")]
    public partial class PidePrecioAlFacturar : Migration
    {
    }
}
