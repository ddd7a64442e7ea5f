using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261204001446_SedesNumeracionYUsuarios")]
    public partial class SedesNumeracionYUsuarios : Migration
    {
    }
}
