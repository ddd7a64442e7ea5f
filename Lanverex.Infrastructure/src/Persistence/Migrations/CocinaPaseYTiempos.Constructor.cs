/*
 * Gives this Entity Framework Core migration class a public parameterless constructor that does no
 * work.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations;

public partial class CocinaPaseYTiempos : Migration
{
    #region INDEX — Miembros

    #region CTORC — Constructor

    public CocinaPaseYTiempos() { }

    #endregion

    #endregion
}
