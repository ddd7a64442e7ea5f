using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations
{
 [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(LanverexDbContext))]
 [Migration("20261130222136_Huellas")]
 public partial class Huellas : Migration
 {
 }
}
