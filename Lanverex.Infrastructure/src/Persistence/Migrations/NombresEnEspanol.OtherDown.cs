/*
 * Makes this migration one-way, so asking Entity Framework Core to revert it throws instead of
 * undoing its changes.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261202202808_NombresEnEspanol")]
    public partial class NombresEnEspanol : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any downgrade past this migration stops here; the message directs restoring a
            // pre-migration backup instead.
            throw new NotSupportedException(
                "Para volver a los nombres anteriores restaure el respaldo pre-migracion con la versión anterior.");
        }
    }
}
