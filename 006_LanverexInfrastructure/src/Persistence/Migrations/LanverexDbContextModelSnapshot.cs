using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Lanverex.Infrastructure.Persistence.Migrations;

internal partial class LanverexDbContextModelSnapshot : ModelSnapshot
{
}
