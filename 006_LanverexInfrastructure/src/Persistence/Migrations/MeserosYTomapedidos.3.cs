using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class MeserosYTomapedidos : Migration
    {
    }
}
