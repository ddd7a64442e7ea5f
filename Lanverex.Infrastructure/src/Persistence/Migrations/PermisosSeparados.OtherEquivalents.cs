using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Separa permisos antes agrupados (<c>sales.hold</c> dentro de
    /// <c>sales.create</c>, <c>sales.reduce-quantity</c> dentro de
    /// <c>sales.remove-line</c>, <c>sales.price-raise</c> dentro de
    /// <c>sales.price-change</c>, <c>sales.reprint</c> dentro de
    /// <c>sales.void</c>, etc.) en códigos propios.
    /// </summary>
    [DbContext(typeof(LanverexDbContext))]
    [Migration("20261130234549_PermisosSeparados")]
    public partial class PermisosSeparados : Migration
    {
        /// <summary>
        /// Equivalencias entre cada código nuevo y el código del que se separó.
        /// </summary>
        private static readonly (string Parent, string Child)[] Equivalents =
        {
            ("sales.hold", "sales.create"),
            ("sales.reduce-quantity", "sales.remove-line"),
            ("sales.price-raise", "sales.price-change"),
            ("sales.reprint", "sales.void"),
            ("sales.quotes", "sales.create"),
            ("sales.orders", "sales.create"),
            ("sales.layaways", "sales.create"),
            ("purchases.receive", "inventory.manage"),
            ("purchases.orders", "inventory.manage"),
            ("purchases.suppliers", "purchases.manage"),
            ("inventory.transfers", "inventory.manage"),
            ("inventory.counts", "inventory.manage"),
            ("inventory.production", "inventory.manage"),
            ("inventory.view", "inventory.manage"),
            ("products.create", "catalog.manage"),
            ("promotions.manage", "catalog.manage"),
            ("labels.print", "catalog.manage"),
        };
    }
}
