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
            int rate = o.ApplyTax ? p?.TaxPermil ?? tax : 0;
            table.Row([o.CreatedAt, o.Number, Name(customers, o.CustomerId), p?.Name ?? "", Name(warehouses, o.WarehouseId),
                o.Quantity, o.Delivered, Remaining(o),
                RetailRules.NetWithoutTax(Remaining(o) * o.UnitPrice * (1 - o.Discount / 100), tax, rate)]);
        }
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

    // ─── Lotes por vencer o vencidos ───

    private async Task<ReportTable> LotsExpiringAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        // Defaults to 30 days and is held between 0 and 730. With 0 the limit is today, so only
        // lots already expired or expiring today are listed, which is why the title changes.
        int days = Math.Clamp(c.Q.Days ?? 30, 0, 730);
        var limit = c.Today.AddDays(days);

        var lots = await data.ListAsync(data.Query<Lot>()
            .Where(l => l.ExpiresOn != null && l.ExpiresOn <= limit), ct);
        var lotById = lots.ToDictionary(l => l.Id);
        var lotIds = lotById.Keys.ToList();

        var stockQuery = c.Site.Of(data.Query<LotStock>()
            .Where(s => lotIds.Contains(s.LotId) && s.Quantity > 0));
        if (c.Q.WarehouseId is { } w)
            stockQuery = stockQuery.Where(s => s.WarehouseId == w);
        var stocks = await data.ListAsync(stockQuery, ct);

        // The lookup cannot miss, because the stock query only keeps the ids of the lots loaded
        // above.
        var products = await ProductsAsync(stocks.Select(s => lotById[s.LotId].ProductId), ct);
        var warehouses = await WarehouseNamesAsync(ct);

        var table = new ReportTable(def.Key, days == 0 ? "Lotes vencidos" : $"Lotes que vencen en {days} días")
            .Text("Código").Text("Producto").Text("Lote").Text("Bodega").Date("Vence").Number("Días")
            .Number("Existencia").Money("Costo").Money("Valor");

        // Stock rows whose product is not found are dropped, so the totals and KPIs below cover
        // only the listed rows.
        var rows = (from s in stocks
                    where lotById.ContainsKey(s.LotId)
                    let l = lotById[s.LotId]
                    let p = products.GetValueOrDefault(l.ProductId)
                    where p != null
                    orderby l.ExpiresOn, p.Name
                    select new { p, Lot = l, Stock = s })
            .ToList();

        foreach (var r in rows)
            table.Row([r.p.Code, r.p.Name, r.Lot.Number, Name(warehouses, r.Stock.WarehouseId),
                r.Lot.ExpiresOn, r.Lot.ExpiresOn!.Value.DayNumber - c.Today.DayNumber,
                r.Stock.Quantity, r.p.Cost, r.Stock.Quantity * r.p.Cost]);
        table.Totals(["", "Total", "", "", null, null,
            rows.Sum(r => r.Stock.Quantity), null, rows.Sum(r => r.Stock.Quantity * r.p.Cost)]);

        // Strictly before today, so a lot expiring today counts in "Lotes" but not in "Ya
        // vencidos".
        var expired = rows.Where(r => r.Lot.ExpiresOn < c.Today).ToList();
        table.Kpi("Lotes", rows.Count, ExportColumnKind.Number, "");
        table.Kpi("Ya vencidos", expired.Count, ExportColumnKind.Number, "danger");
        table.Kpi("Valor en riesgo", rows.Sum(r => r.Stock.Quantity * r.p.Cost), ExportColumnKind.Money, "danger");
        table.Note("Días: los que faltan para vencer; negativos, los que lleva vencido.");
        return table;
    }
}
