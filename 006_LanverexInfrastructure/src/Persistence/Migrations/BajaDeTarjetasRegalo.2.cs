using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class BajaDeTarjetasRegalo : Migration
    {
    }
}
