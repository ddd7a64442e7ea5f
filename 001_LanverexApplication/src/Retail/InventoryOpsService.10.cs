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
    // Helpers de dto para serial (proyección eficiente)
    private async Task<List<SerialDto>> ToSerialDtosAsync(IReadOnlyList<SerialItem> items, CancellationToken ct)
    {
        var pids = items.Select(i => i.ProductId).Distinct().ToList();
        var products = (await this._store.ListAsync(
            this._store.Query<Product>().Where(p => pids.Contains(p.Id)).Select(p => new { p.Id, p.Code, p.Name }), ct))
            .ToDictionary(p => p.Id);

        // Every warehouse is read, not only those the items reference; an unknown WarehouseId
        // yields a null name.
        var whs = (await this._store.ListAsync(this._store.Query<Warehouse>(), ct))
            .ToDictionary(w => w.Id, w => w.Name);

        // Resolvemos los nombres de cliente de los ítems vendidos/entregados
        // (no debe mostrarse el ID de customer en crudo).
        var cids = items.Where(i => i.CustomerId is not null).Select(i => i.CustomerId!.Value).Distinct().ToList();
        // Items without a customer are left out, so their CustomerName stays null.
        var customers = (await this._store.ListAsync(
            this._store.Query<Customer>().Where(c => cids.Contains(c.Id)).Select(c => new { c.Id, c.Name }), ct))
            .ToDictionary(c => c.Id, c => c.Name);

        // "Hoy" se resuelve una vez (no por ítem) para calcular el vencimiento consistentemente.
        var today = DateOnly.FromDateTime(this._clock.UtcNow);
        // Missing product, warehouse or customer rows leave the name null instead of throwing. An
        // item expiring today is not expired: only dates strictly before today count.
        return items.Select(i => (SerialDto)i with
        {
            ProductCode = products.TryGetValue(i.ProductId, out var p) ? p.Code : null,
            ProductName = products.TryGetValue(i.ProductId, out p) ? p.Name : null,
            WarehouseName = whs.TryGetValue(i.WarehouseId, out var w) ? w : null,
            CustomerName = i.CustomerId is not null && customers.TryGetValue(i.CustomerId.Value, out var c) ? c : null,
            IsExpired = i.ExpiryDate is not null && i.ExpiryDate.Value < today,
        }).ToList();
    }

    /// <summary>
    /// Calcula el saldo a pagar de cada proveedor para devolver SupplierDto enriquecido.
    /// </summary>
    private async Task<List<SupplierDto>> ToSupplierDtosAsync(IReadOnlyList<Supplier> list, CancellationToken ct)
    {
        // Invoices and debit notes raise the balance; every other kind lowers it. Example: invoice
        // 1000 and payment 400 give 600.
        var ids = list.Select(s => s.Id).ToList();
        // Saldo de cuenta corriente por proveedor: se calcula en la BD.
        var balances = (await this._store.ListAsync(
            this._store.Query<SupplierAccountEntry>().Where(e => ids.Contains(e.SupplierId))
                    .GroupBy(e => e.SupplierId)
                    .Select(g => new
                    {
                        Key = g.Key,
                        Balance = g.Sum(e => e.Kind == SupplierTxKind.Invoice || e.Kind == SupplierTxKind.DebitNote ? e.Amount : -e.Amount),
                    }), ct))
            .ToDictionary(x => x.Key, x => x.Balance);

        // A supplier with no account entries has no group and gets 0.
        return list.Select(s => (SupplierDto)s with
        {
            PayAccount = balances.TryGetValue(s.Id, out var b) ? b : 0m,
        }).ToList();
    }
}
