using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AnularMovimientosDeCaja : Migration
    {
    }
}
