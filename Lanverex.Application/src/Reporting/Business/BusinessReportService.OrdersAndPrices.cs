/*
 * Four business report builders that share one pattern. Each loads its rows, resolves names
 * through lookup dictionaries, declares the columns on a ReportTable and adds one row per record
 * in the same column order. Pending customer orders value the undelivered quantity without tax.
 * The price list spreads each active product over up to 16 price levels. Supplier prices list
 * every supplier price with its product and supplier, and the catalog report lists active products
 * that have no code. Only the pending-orders report uses the period in Ctx, and only in its title.
 */
using System.Text.Json;

using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Customers;

namespace Lanverex.Application.Reporting.Business;

/// <summary>Construye los reportes de negocio.</summary>
public sealed partial class BusinessReportService
{
    // ─── Pedidos por entregar ───

    private async Task<ReportTable> CustomerOrdersPendingAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        decimal tax = await TaxPermilleAsync(ct);
        // Only open orders with quantity still to deliver are loaded. The From and To dates appear
        // only in the title.
        var orders = await data.ListAsync(data.Query<CustomerOrder>()
            .Where(o => o.Status == "open" && o.Delivered < o.Quantity)
            .OrderBy(o => o.CreatedAt), ct);
        // Products and customers are fetched only for the ids these orders reference.
        var products = await ProductsAsync(orders.Select(o => o.ProductId), ct);
        var customers = await NamesAsync<Customer>(orders.Select(o => o.CustomerId), ct);
        var warehouses = await WarehouseNamesAsync(ct);

        decimal Remaining(CustomerOrder o) => o.Quantity - o.Delivered;

        var table = new ReportTable(def.Key, $"Pedidos por entregar · {c.From} a {c.To}")
            .Text("Fecha").Text("Pedido").Text("Cliente").Text("Producto").Text("Bodega")
            .Number("Pidió").Number("Entregó").Number("Pendiente").Money("Sin impuesto");

        // Orders with no known product sort first under an empty name. Enumerable.OrderBy is
        // stable, so orders of the same product keep their creation order.
        foreach (var o in orders.OrderBy(o => products.GetValueOrDefault(o.ProductId)?.Name ?? ""))
        {
            var p = products.GetValueOrDefault(o.ProductId);
            // Orders without tax use a rate of 0. When the product is not found, the store-wide
            // rate is used.
            int rate = o.ApplyTax ? p?.TaxPermil ?? (int)tax : 0;
            // The undelivered amount is the remaining quantity times the unit price, less the
            // order's discount. It is passed to NetWithoutTax with the store rate and this order's
            // rate. Example: 3 pending at 10,000 with no discount passes 30,000.
            table.Row([o.CreatedAt, o.Number, Name(customers, o.CustomerId), p?.Name ?? "", Name(warehouses, o.WarehouseId),
                o.Quantity, o.Delivered, Remaining(o),
                RetailRules.NetWithoutTax(Remaining(o) * o.UnitPrice * (1 - o.Discount / 100), tax, rate)]);
        }
        // The KPI sums quantities, not money, over the same orders as the rows.
        table.Kpi("Pendiente total", orders.Sum(Remaining));
        if (orders.Count == 0) table.Note("No hay pedidos por entregar.");
        return table;
    }

    // ─── Precios por producto (tabla larga) ───

    private async Task<ReportTable> PriceListByProductAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        decimal tax = await TaxPermilleAsync(ct);
        var levels = (await data.ListAsync(data.Query<PriceLevel>().OrderBy(l => l.Number), ct))
            .Where(l => l.Number <= 16).ToList();
        var products = await data.ListAsync(data.Query<Product>()
            .Where(p => p.IsActive)
            .OrderByDescending(p => p.UpdatedAt)
            .ThenByDescending(p => p.CreatedAt), ct);
        // All product prices are loaded once and matched by product and level in memory.
        var prices = await data.ListAsync(data.Query<ProductPrice>(), ct);

        var table = new ReportTable(def.Key, "Precios por producto")
            .Text("Código").Text("Producto").Text("IVA").Money("Costo");
        foreach (var l in levels) table.Money($"Precio {l.Number}");
        foreach (var p in products)
        {
            // Per-mille to percent: 190 shows as 19.0.
            var row = new List<object?> { p.Code, p.Name, p.TaxPermil > 0 ? p.TaxPermil / 10m : 0, p.Cost };
            foreach (var l in levels)
                row.Add(PriceFrom(prices, p.Id, l.Id)?.Price ?? p.DefaultPrice);
            table.Row([.. row]);
        }
        return table;
    }

    // ─── Precios del proveedor ───

    private async Task<ReportTable> SupplierPricesAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var products = await ProductsAsync(
            data.Query<SupplierPrice>().Select(x => x.ProductId).Distinct().ToArray(), ct);
        var suppliers = await NamesAsync<Supplier>(
            data.Query<SupplierPrice>().Select(x => x.SupplierId).Distinct().ToArray(), ct);
        var prices = await data.ListAsync(data.Query<SupplierPrice>()
            .OrderBy(x => x.ProductId).ThenBy(x => x.SupplierId), ct);

        var table = new ReportTable(def.Key, "Precios del proveedor")
            .Text("Código").Text("Producto").Text("Proveedor").Text("El proveedor").Text("Marca")
            .Money("Listado").Money("Nosotros")
            .Percent("Descuento fijo").Percent("% que falta", 1);

        foreach (var x in prices)
        {
            // A price whose product is gone still prints, with an empty code and name.
            var p = products.GetValueOrDefault(x.ProductId);
            table.Row(new object?[] { p?.Code, p?.Name, Name(suppliers, x.SupplierId), x.SupplierName, x.Brand,
                x.Listed, x.Cost, x.DiscountPercent, RetailRules.ValuePercent(x.Cost, x.Listed) });
        }
        return table;
    }

    // ─── Catálogo sin código ───

    private async Task<ReportTable> ProductsWithoutCodeAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var products = await data.ListAsync(data.Query<Product>()
            .Where(p => p.IsActive && (p.Code == null || p.Code == ""))
            .OrderBy(p => p.Name), ct);

        var table = new ReportTable(def.Key, "Catálogo sin código")
            .Text("Producto").Text("Nombre comercial").Text("Codificación").Text("Alterno").Text("Referencia").Text("Marca")
            .Text("Tipo").Money("Costo");
        foreach (var p in products)
            table.Row([p.Name, p.CommercialName, p.Barcode, p.AlternateCode, p.ReferenceCode, p.Brand,
                SalesKind.Label(p.Kind), p.Cost]);
        table.Kpi("Productos sin código", products.Count);
        if (products.Count == 0) table.Note("Todos los productos activos tienen código.");
        return table;
    }

}
