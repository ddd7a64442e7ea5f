using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261204153033_EliminarRestauranteYPromociones")]
    public partial class EliminarRestauranteYPromociones : Migration
    {
    }
}
