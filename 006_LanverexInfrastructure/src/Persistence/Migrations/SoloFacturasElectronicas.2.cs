using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261208012644_SoloFacturasElectronicas")]
    public partial class SoloFacturasElectronicas : Migration
    {
    }
}
