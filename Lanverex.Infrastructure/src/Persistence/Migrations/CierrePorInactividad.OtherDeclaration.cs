namespace Lanverex.Infrastructure.Persistence.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Lanverex.Infrastructure.Persistence;
using Lanverex.Infrastructure.Persistence.ValueConverters;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

/// <inheritdoc />
public partial class CierrePorInactividad : Migration
{
}
