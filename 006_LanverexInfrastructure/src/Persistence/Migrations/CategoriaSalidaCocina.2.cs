using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261204071534_CategoriaSalidaCocina")]
    public partial class CategoriaSalidaCocina : Migration
    {
    }
}
