/*
 * EF Core migration that adds the non-nullable boolean column tiquete_pos to lanverex.compra,
 * giving existing rows false so the NOT NULL constraint holds.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

namespace Lanverex.Infrastructure.Persistence.Migrations{[DbContext(typeof(LanverexDbContext))]
    [Migration("20261203152544_TiquetePosEnCompras")]
    public partial class TiquetePosEnCompras : Migration{        protected override void Up(MigrationBuilder migrationBuilder){migrationBuilder.AddColumn<bool>(name:"tiquete_pos",table:"compra",type:"boolean",schema:"lanverex",nullable:false,defaultValue:false);                }
        /// <summary>
        /// Reverts Up by dropping the same column, which discards any values stored in it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder){migrationBuilder.DropColumn(name:"tiquete_pos",table:"compra",schema:"lanverex");                }    }}
