using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using LanverexDbContext = Lanverex.Infrastructure.Persistence.LanverexDbContext;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    public partial class Inicial : Migration
    {
    }
}
