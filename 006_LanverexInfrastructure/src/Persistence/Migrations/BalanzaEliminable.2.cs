using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261208021442_BalanzaEliminable")]
    public partial class BalanzaEliminable : Migration
    {
    }
}
