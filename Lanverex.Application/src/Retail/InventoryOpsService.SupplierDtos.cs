using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Microsoft.Extensions.Options;

namespace Lanverex.Application.Retail;

public sealed partial class InventoryOpsService
{

    /// <summary>
    /// Calcula el saldo a pagar de cada proveedor para devolver SupplierDto enriquecido.
    /// </summary>
    private async Task<List<SupplierDto>> ToSupplierDtosAsync(IReadOnlyList<Supplier> list, CancellationToken ct)
    {
        // Invoices and payment reversals raise the balance; every other kind lowers it (as
        // SupplierAccountEntry.Signed). Example: invoice
        // 1000 and payment 400 give 600.
        var ids = list.Select(s => s.Id).ToList();
        // Saldo de cuenta corriente por proveedor: se calcula en la BD.
        var balances = (await this._store.ListAsync(
            this._store.Query<SupplierAccountEntry>().Where(e => ids.Contains(e.SupplierId))
                    .GroupBy(e => e.SupplierId)
                    .Select(g => new
                    {
                        Key = g.Key,
                        Balance = g.Sum(e => e.Kind == SupplierEntryKind.Invoice || e.Kind == SupplierEntryKind.PaymentReversal ? e.Amount : -e.Amount),
                    }), ct))
            .ToDictionary(x => x.Key, x => x.Balance);

        // A supplier with no account entries has no group and gets 0.
        return list.Select(s => ToDto(s) with
        {
            Balance = balances.TryGetValue(s.Id, out var b) ? b : 0m,
        }).ToList();
    }
}
