#pragma warning disable CA1861
#pragma warning disable CS1591

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
public partial class NotaEnReciboDeCaja : Migration
{
}
