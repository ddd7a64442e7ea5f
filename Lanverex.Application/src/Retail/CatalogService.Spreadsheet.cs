using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

public sealed partial class CatalogService
{
    /// <summary>
    /// Carga la planilla de productos: la revisa entera (<see cref="PlanAsync"/>) y, solo si no hay
    /// ningún error, crea o actualiza los productos y registra sus existencias. Con errores no
    /// guarda nada y los devuelve fila por fila.
    /// </summary>
    public async Task<ImportResultDto> ImportAsync(Actor actor, Stream content, string fileName, CancellationToken ct = default)
    {
        actor.Require("catalog.manage");
        var rows = await productSpreadsheet.ReadAsync(content, fileName, ct);
        var (columns, main) = await StockColumnsAsync(actor, ct);

        // A stock column that names no warehouse of this user cannot be placed anywhere.
        var unknown = rows.SelectMany(r => r.StockByWarehouse ?? []).Select(s => s.Warehouse).Distinct()
            .Where(name => FindWarehouse(columns, name) is null).ToList();
        if (unknown.Count > 0)
        {
            return new ImportResultDto(0, 0, [.. unknown.Select(name =>
                new ImportErrorDto(1, $"La columna «Existencia {name}» no corresponde a ninguna de sus bodegas."))]);
        }

        var (plan, errors) = await PlanAsync(actor, rows, columns, main, ct);
        if (errors.Count > 0)
        {
            return new ImportResultDto(0, 0, errors);
        }

        // One transaction: each stock movement saves the ones before it, so outside one the first
        // posted the import's "Inventario inicial" alone and the rest of its document never did.
        var (created, updated, stockLines) = await transactions.RunAsync(() => ApplyImportPlansAsync(plan, actor, ct), ct);
        return new ImportResultDto(created, updated, [], stockLines);
    }

    /// <summary>La planilla vacía, con una columna de existencia por cada bodega del usuario.</summary>
    public async Task<byte[]> ProductTemplateAsync(Actor actor, CancellationToken ct = default)
    {
        var (columns, _) = await StockColumnsAsync(actor, ct);
        return productSpreadsheet.Template([.. columns.Select(c => c.Column)]);
    }

    /// <summary>
    /// El catálogo en la misma planilla que se importa (Excel o CSV), con la existencia de cada
    /// bodega del usuario; así se puede editar y volver a cargar.
    /// </summary>
    public async Task<byte[]> ExportAsync(Actor actor, bool excel, CancellationToken ct = default)
    {
        actor.Require("catalog.manage");
        var (columns, main) = await StockColumnsAsync(actor, ct);
        var products = await store.ListAsync(store.Query<Product>().Where(p => p.DeletedUtc == null).OrderBy(p => p.Code), ct);
        var categories = (await store.ListAsync(store.Query<Category>(), ct)).ToDictionary(c => c.Id, c => c.Name);
        var brands = (await store.ListAsync(store.Query<Brand>(), ct)).ToDictionary(b => b.Id, b => b.Name);
        var taxes = (await store.ListAsync(store.Query<TaxRate>(), ct)).ToDictionary(t => t.Id, t => t.Code);
        var warehouseIds = columns.Select(c => c.WarehouseId).ToList();
        var levels = (await store.ListAsync(store.Query<StockLevel>().Where(l => warehouseIds.Contains(l.WarehouseId)), ct))
            .ToLookup(l => l.ProductId);

        var rows = products.Select((p, i) => new ProductSheetRow(i + 2, p.Code, p.Name,
            p.CategoryId is { } c ? categories.GetValueOrDefault(c) : null, p.Unit,
            p.SaleMode switch { SaleMode.Weight => "peso", SaleMode.Measure => "medida", _ => "unidad" },
            taxes.GetValueOrDefault(p.TaxRateId), p.Price, p.Cost, p.TrackStock,
            string.Join('|', p.Barcodes.Select(b => b.Code)),
            levels[p.Id].Where(l => l.WarehouseId == main).Sum(l => l.Quantity),
            p.BrandId is { } b ? brands.GetValueOrDefault(b) : null,
            columns.Count > 1
                ? [.. columns.Select(col => new WarehouseStock(col.Column,
                    levels[p.Id].Where(l => l.WarehouseId == col.WarehouseId).Sum(l => l.Quantity)))]
                : null));
        return productSpreadsheet.Write(rows, excel, columns.Count > 1 ? [.. columns.Select(c => c.Column)] : null);
    }

    /// <summary>
    /// Las bodegas activas que el usuario alcanza, cada una con su columna de la planilla (su
    /// nombre), y la principal: la bodega por defecto de la primera sucursal.
    /// </summary>
    private async Task<(List<StockColumn> Columns, Guid Main)> StockColumnsAsync(Actor actor, CancellationToken ct)
    {
        var site = await siteScope.ForAsync(actor, ct);
        var branches = (await store.ListAsync(store.Query<Branch>(), ct)).ToDictionary(b => b.Id, b => b.Name);
        var warehouses = await store.ListAsync(site.Of(store.Query<Warehouse>()).Where(w => w.IsActive && w.DeletedUtc == null), ct);
        var columns = warehouses.OrderBy(w => branches.GetValueOrDefault(w.BranchId)).ThenByDescending(w => w.IsDefault)
            .Select(w => new StockColumn(w.Id, w.Name, w.Name, branches.GetValueOrDefault(w.BranchId, ""))).ToList();
        var main = warehouses.OrderBy(w => branches.GetValueOrDefault(w.BranchId)).ThenByDescending(w => w.IsDefault)
            .Select(w => w.Id).FirstOrDefault();
        return (columns, main);
    }
}
