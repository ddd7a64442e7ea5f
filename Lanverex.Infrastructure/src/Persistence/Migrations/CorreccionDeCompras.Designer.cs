#pragma warning disable CS8669 // Annotation for nullable reference types should only be used in code within a '#nullable' annotations context

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261202041015_CorreccionDeCompras")]
    public partial class CorreccionDeCompras : Migration
    {
    }
}
