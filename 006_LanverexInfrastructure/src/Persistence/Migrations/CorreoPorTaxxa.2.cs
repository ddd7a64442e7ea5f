using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261209173825_CorreoPorTaxxa")]
    public partial class CorreoPorTaxxa : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
