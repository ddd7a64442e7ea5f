using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261205160418_CajaFijaOpcional")]
    public partial class CajaFijaOpcional : Migration
    {
    }
}
