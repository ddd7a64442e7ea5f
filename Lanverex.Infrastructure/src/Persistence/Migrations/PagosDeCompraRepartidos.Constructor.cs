/*
 * Declares an empty public parameterless constructor for this migration, with nullable warnings
 * off.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace Lanverex.Infrastructure.Persistence.Migrations;

public partial class PagosDeCompraRepartidos : Migration
{
    public PagosDeCompraRepartidos()
    {
    }
}
