using System.Globalization;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

public sealed partial class CatalogService
{
    /// <summary>
    /// Guarda una foto del producto y borra la anterior. Validamos nosotros el formato desde el
    /// principio, no dejamos que se escriba lo que sea donde quiera.
    /// </summary>
    public async Task<ProductDto> SetImageAsync(Actor actor, Guid productId, Stream content,
        string fileName, CancellationToken ct = default)
    {
        RequireProductEdit(actor);
        var product = await RequireAsync(productId, ct);

        var extension = Path.GetExtension(fileName);
        // Path.GetExtension returns the extension with its dot, and that is the form checked
        // against ImageTypes.
        if (!ImageTypes.Contains(extension))
            throw new AppException(AppErrorKind.Validation, "image.format",
                "Use una imagen PNG, JPG, WEBP o AVIF.");

        // The new file is stored before the old one is deleted, so a failed upload leaves the
        // current photo in place.
        var saved = await fileVault.SaveAsync(ImagesFolder, extension, content, ct);
        if (product.ImageFile is { } old) fileVault.Delete(ImagesFolder, old);

        product.SetImage(saved);
        await unitOfWork.SaveChangesAsync(ct);
        return await GetProductAsync(productId, ct);
    }

    public async Task<ProductDto> DeleteImageAsync(Actor actor, Guid productId, CancellationToken ct = default)
    {
        RequireProductEdit(actor);
        var product = await RequireAsync(productId, ct);
        if (product.ImageFile is { } old) fileVault.Delete(ImagesFolder, old);
        product.SetImage(null);
        await unitOfWork.SaveChangesAsync(ct);
        return await GetProductAsync(productId, ct);
    }

    /// <summary>Para que el controlador sepa dónde está la foto sin saber nada de rutas.</summary>
    public async Task<string?> ImagePathAsync(Guid productId, CancellationToken ct)
    {
        var file = await store.FirstOrDefaultAsync(
            store.Query<Product>().Where(p => p.Id == productId).Select(p => p.ImageFile), ct);
        // Null when the product does not exist or has no photo.
        return file is null ? null : fileVault.Resolve(ImagesFolder, file);
    }

    private async Task<Product> RequireAsync(Guid id, CancellationToken ct) =>
        await store.FirstOrDefaultAsync(store.Query<Product>().Where(p => p.Id == id), ct)
        ?? throw AppException.NotFound("product.not_found", "Producto no encontrado.");

    /// <summary>
    /// Null for products without a parent. For variants, blank attribute values are skipped, so
    /// "ROJO" and "M" give "ROJO / M".
    /// </summary>
    private static string? VariantLabel(Product p) => p.ParentId is null ? null
        : string.Join(" / ", new[] { p.Attribute1Value, p.Attribute2Value }
            .Where(v => !string.IsNullOrWhiteSpace(v)));

    /// <summary>Segmento de versión para las URLs de imagen: cambia al reemplazar la
    /// foto, así un navegador que ya guardó la anterior baja la nueva.</summary>
    internal static string? ImageVersion(Product p) => p.ImageFile is { } f
        ? Path.GetFileNameWithoutExtension(f)[^8..]
        : null;

    /// <summary>
    /// Producto por código exacto para el POS: el código visible es la clave natural y el
    /// que escribe la cajera (pistola, USB OEM, Enter).
    /// </summary>
    public async Task<IReadOnlyList<PosProductDto>> FindPosProductByCodeAsync(string code, CancellationToken ct = default, Guid? registerId = null)
    {
        var c = code?.Trim() ?? "";
        // Null, blank and over-64-character input return an empty list without querying.
        if (c.Length == 0 || c.Length > 64) return [];
        var upper = c.ToUpperInvariant();

        var live = store.ReadOnly<Product>().Where(p => p.IsActive && p.DeletedUtc == null);
        // An exact code match wins. Barcodes and the PLU are only tried when no product has this
        // code. Code is compared upper-cased, while barcode and PLU use the trimmed text as typed.
        var product = await store.FirstOrDefaultAsync(live.Where(p => p.Code == upper), ct);
        if (product is null)
        {
            // ...o el código de barras (principal, secundario o de presentación)
            var owners = await BarcodeOwnersAsync(c, ct);
            // When several live products share the barcode, the first one by name is returned.
            product = owners.Count > 0
                ? await store.FirstOrDefaultAsync(live.Where(p => owners.Contains(p.Id)).OrderBy(p => p.Name), ct)
                : null;
            // ...o el PLU escrito a mano de uno de peso
            product ??= await store.FirstOrDefaultAsync(live.Where(p => p.Plu == c).OrderBy(p => p.Name), ct);
        }

        return product is null ? [] : await ToPosDtosAsync([product], ct, registerId);
    }

    public CatalogService(IDataStore data, IUnitOfWork uow, IAuditLog audit, IClock clock,
        IProductSpreadsheet spreadsheet, InventoryService inventory, ReferenceData reference,
        IFileVault files, ICustomerSpreadsheet customerSheet,
        ILabelScaleGateway scales, ITransactionRunner tx, SiteScope sites)
    {
        store = data;
        unitOfWork = uow;
        auditLog = audit;
        this.clock = clock;
        productSpreadsheet = spreadsheet;
        this.inventory = inventory;
        referenceData = reference;
        fileVault = files;
        customerSpreadsheet = customerSheet;
        labelScales = scales;
        transactions = tx;
        siteScope = sites;
    }

    /// <summary>Impuestos por tipo, de mayor a menor porcentaje.</summary>
    public async Task<IReadOnlyList<TaxRateDto>> GetTaxesAsync(CancellationToken ct = default) =>
        (await store.ListAsync(store.Query<TaxRate>().OrderBy(t => t.Kind).ThenByDescending(t => t.Percent), ct))
        .Select(ToDto).ToList();

    /// <summary>Categorías con la cantidad de productos de cada una, para el maestro —
    /// dos consultas (las categorías y los productos que las usan, agrupados en memoria:
    /// son pocos) en lugar de una por fila.</summary>
    public async Task<IReadOnlyList<CategoryDto>> GetCategoriesAsync(CancellationToken ct = default)
    {
        var categories = await store.ListAsync(store.Query<Category>().Where(c => c.DeletedUtc == null)
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name), ct);
        var used = await store.ListAsync(store.Query<Product>().Where(p => p.CategoryId != null && p.DeletedUtc == null)
            .Select(p => p.CategoryId!.Value), ct);
        // Categories no product uses are missing from counts, and GetValueOrDefault reports them
        // as 0.
        var counts = used.GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());
        return categories.Select(c => new CategoryDto(c.Id, c.Name, c.SortOrder, c.IsActive,
            counts.GetValueOrDefault(c.Id))).ToList();
    }

    public async Task<CategoryDto> SaveCategoryAsync(Actor actor, Guid? id, SaveCategoryRequest request,
        CancellationToken ct = default)
    {
        actor.Require("catalog.manage");
        var name = Names.Upper(request.Name);
        // Uniqueness is checked on the upper-cased name and ignores deleted categories. On create
        // id is null, so no row is excluded.
        if (await store.AnyAsync(store.Query<Category>().Where(c => c.Name == name && c.Id != id && c.DeletedUtc == null), ct))
            throw AppException.Conflict("category.name_taken", "Ya existe una categoría con ese nombre.");

        Category category;
        if (id is null)
        {
            category = new Category(request.Name, request.SortOrder);
            // The constructor takes no active flag, so Update applies IsActive to a new category
            // as well.
            category.Update(request.Name, request.SortOrder, request.IsActive);
            store.Add(category);
        }
        else
        {
            category = await store.FirstOrDefaultAsync(store.Query<Category>().Where(c => c.Id == id), ct)
                       ?? throw AppException.NotFound("category.not_found", "Categoría no encontrada.");
            category.Update(request.Name, request.SortOrder, request.IsActive);
        }

        await unitOfWork.SaveChangesAsync(ct);
        // The product count is returned as 0 here and is not calculated.
        return new CategoryDto(category.Id, category.Name, category.SortOrder, category.IsActive, 0);
    }

    /// <summary>Stock por bodega: el de una o el consolidado (respetando las bodegas permitidas).</summary>
    private IQueryable<StockLevel> StockLevels(Guid? warehouseId,
        IReadOnlyList<Guid>? allowed = null)
    {
        var q = warehouseId is { } wh
            ? store.Query<StockLevel>().Where(l => l.WarehouseId == wh)
            : store.Query<StockLevel>();
        // A null allowed list means no restriction. An empty list matches no stock rows.
        return allowed is null ? q : q.Where(l => allowed.Contains(l.WarehouseId));
    }

    /// <summary>Código interno para la balanza: PLU a mano y libre, o el siguiente.</summary>
    private async Task<(string Plu, string? Key)> ScaleCodesAsync(Guid productId, string code,
        string? requestedPlu, string? requestedKey, CancellationToken ct)
    {
        var plu = string.IsNullOrWhiteSpace(requestedPlu) ? null : requestedPlu.Trim();
        if (plu is null)
        {
            // This product's own PLU is left out so that saving it again can keep its number. PLUs
            // that are not numbers map to 0 and are dropped, so they never block a suggestion.
            var taken = (await store.ListAsync(store.Query<Product>()
                .Where(p => p.Plu != null && p.Id != productId).Select(p => p.Plu!), ct))
                .Select(p => long.TryParse(p, out var n) ? n : 0).Where(n => n > 0).ToHashSet();
            // sugerido: el código del producto si la balanza puede con él y está libre,
            // si no el primer PLU que no se use.
            var typed = (code ?? "").Trim();
            // The product's own code becomes the PLU only when it is 1 to 3 ASCII digits, above
            // zero and free: "007" gives 7. Otherwise the first free number from 1 to MaxAutoPlu
            // is taken, so with 1, 2 and 7 in use it gives 3. FirstOrDefault yields 0 when every
            // number is taken, which the next check turns into an error.
            var suggested = typed.Length is > 0 and <= 3 && typed.All(char.IsAsciiDigit)
                && long.Parse(typed) is > 0 and var own && !taken.Contains(own) ? own
                : Enumerable.Range(1, MaxAutoPlu).Select(n => (long)n).FirstOrDefault(n => !taken.Contains(n));
            if (suggested == 0)
                throw AppException.Conflict("product.plu_full",
                    $"Ya están usados los {MaxAutoPlu} PLU de la balanza. Escriba uno a mano o saque de la balanza productos que no use.");
            plu = suggested.ToString(CultureInfo.InvariantCulture);
        }

        // La clave, si viene a mano, va tal cual; si no, el PLU.
        var key = !string.IsNullOrWhiteSpace(requestedKey) ? requestedKey.Trim()
            : long.TryParse(plu, out var key1) && key1 is > 0 and <= MaxAutoPlu
                ? key1.ToString(CultureInfo.InvariantCulture) : null;
        // Key is null when a hand-typed PLU is not a number or lies outside 1 to MaxAutoPlu,
        // unless a key was typed by hand.
        return (plu, key);
    }

    /// <summary>
    /// Texto para casar nombre o código. Con clave de búsqueda plegada se filtra sobre
    /// NameKey/CodeKey y los dueños del código de barras; sin ella, contra nombre,
    /// código y códigos de barras.
    /// </summary>
    private async Task<IQueryable<Product>> NameOrCodeAsync(IQueryable<Product> q, string s, CancellationToken ct)
    {
        var key = await store.SearchKeyAsync(s, ct);
        // When no folded key is available, the search falls back to plain matching on name, code
        // and barcodes.
        if (key is null)
            return q.Where(p => p.Name.Contains(s)
                || p.Code.StartsWith(s)
                || p.Barcodes.Any(b => b.Code == s)
                || p.Presentations.Any(x => x.Barcode == s));

        var owners = await BarcodeOwnersAsync(s, ct);
        // Name and code match on the folded key. Barcode owners match regardless.
        return q.Where(p => p.NameKey.Contains(key)
            || p.CodeKey.StartsWith(key)
            || owners.Contains(p.Id));
    }

    /// <summary>
    /// Productos dueños de un código de barras —el principal o uno secundario (la pistola
    /// del fabricante escanea uno, la etiqueta propia otro)— y sus presentaciones con barras.
    /// </summary>
    private async Task<List<Guid>> BarcodeOwnersAsync(string code, CancellationToken ct)
    {
        var fromTable = await store.ListAsync(store.ReadOnly<ProductBarcode>()
            .Where(b => b.Code == code).Select(b => b.ProductId), ct);
        var fromPresentations = await store.ListAsync(store.ReadOnly<ProductPresentation>()
            .Where(x => x.Barcode == code).Select(x => x.ProductId), ct);
        // A product may appear twice if it owns the code in both tables. Callers only test
        // membership, so duplicates are harmless.
        var owners = new List<Guid>(fromTable.Count + fromPresentations.Count);
        owners.AddRange(fromTable);
        owners.AddRange(fromPresentations);
        return owners;
    }

    /// <summary>
    /// Productos de acceso rápido para el POS: los activos marcados con IsQuickAccess que
    /// no son insumos, por nombre y hasta 60.
    /// </summary>
    public async Task<IReadOnlyList<PosProductDto>> QuickAccessAsync(CancellationToken ct = default, Guid? registerId = null)
    {
        var q = store.ReadOnly<Product>()
            .Where(p => p.IsActive && p.IsQuickAccess && !p.IsIngredient)
            .OrderBy(p => p.Name);
        // The limit is applied after ordering, so these are the first 60 by name.
        var t = await store.ListAsync(q.Take(60), ct);
        return await ToPosDtosAsync(t, ct, registerId);
    }

    /// <summary>
    /// Busca producto por código de barras para rotación/operaciones: tabla de barcodes y,
    /// si no, el código interno.
    /// </summary>
    public async Task<Product?> FindByCodeAsync(string code, CancellationToken ct)
    {
        var c = code.Trim();
        if (c.Length == 0) return null;
        // The barcode table is tried first. The internal code is compared upper-cased and only
        // among products not deleted.
        return await store.FirstOrDefaultAsync(store.Query<Product>().Where(p => p.Barcodes.Any(b => b.Code == c)), ct)
            ?? await store.FirstOrDefaultAsync(store.Query<Product>().Where(p => p.Code == c.ToUpper() && p.DeletedUtc == null), ct);
    }
}
