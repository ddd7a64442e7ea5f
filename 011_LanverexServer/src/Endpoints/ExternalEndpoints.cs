using Microsoft.AspNetCore.Authorization;
using Lanverex.Application.Integrations;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Catálogo de API externa (never breaking): productos, categorías y bodegas
/// para que terceros integren con el comercio. Otra capa, el transaccional del
/// POS intacto. Toda solicitud pasa por auth + ámbito + rate limit + anti-replay
/// y queda auditada; solo lectura por ahora.
/// </summary>
public static class ExternalEndpoints
{
    /// <summary>
    /// Every route repeats the same chain: integration filter, the inventory.read scope and the
    /// Basic scheme. A new route that omits the scheme would be judged by the default JWT scheme
    /// instead.
    /// </summary>
    public static void MapExternalEndpoints(this WebApplication app)
    {
        // Endpoints machine-to-machine: autentican con Basic (integration key),
        // no con JWT Bearer. Sin el scheme por endpoint, un Bearer inválido
        // enviado por el cliente se evaluaría contra el scheme por defecto
        // (JWT) y devolvería 401 sin consultar Basic.
        app.MapGet("/v1/productos", Productos).RequireIntegration().RequireScope("inventory.read")
            .AllowAnonymous() // el 401 es nuestro (IntegrationAuth), no una redirección OIDC
            .RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Basic" })
            .WithTags("External").WithSummary("Catálogo de productos del comercio");
        app.MapGet("/v1/categorias", Categorias).RequireIntegration().RequireScope("inventory.read")
            .AllowAnonymous()
            .RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Basic" })
            .WithTags("External").WithSummary("Categorías de productos");
        app.MapGet("/v1/bodegas", Bodegas).RequireIntegration().RequireScope("inventory.read")
            .AllowAnonymous()
            .RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Basic" })
            .WithTags("External").WithSummary("Sucursales / bodegas");
        app.MapGet("/v1/stock", Stock).RequireIntegration().RequireScope("inventory.read")
            .AllowAnonymous()
            .RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Basic" })
            .WithTags("External").WithSummary("Inventario por bodega (cantidad unitaria, cambiadosDesde para deltas)");
    }

    /// <summary>
    /// Only limite gets a default here, 200 when absent; desde, buscar and categoria reach the
    /// service as sent, null included.
    /// </summary>
    private static async Task<ExternalPage<ExternalProductDto>> Productos(HttpContext h, string? desde, int? limite, string? buscar,
        Guid? categoria, ExternalInventoryService s, CancellationToken ct)
    {
        var page = await s.ProductsAsync(Caller(h), desde, limite ?? 200, buscar, categoria, ct);
        return page;
    }

    /// <summary>
    /// Categories and warehouses come back as whole lists, with no cursor or limit.
    /// </summary>
    private static async Task<IReadOnlyList<ExternalCategoryDto>> Categorias(HttpContext h, ExternalInventoryService s, CancellationToken ct)
    {
        var items = await s.CategoriesAsync(Caller(h), ct);
        return items;
    }

    private static async Task<IReadOnlyList<ExternalWarehouseDto>> Bodegas(HttpContext h, ExternalInventoryService s, CancellationToken ct)
    {
        var items = await s.WarehousesAsync(Caller(h), ct);
        return items;
    }

    /// <summary>The integration <see cref="IntegrationAuth.RequireIntegration"/> let in.</summary>
    private static IntegrationCaller Caller(HttpContext h) => ((AuthenticatedIntegration)h.Items["integration"]!).Caller;

    /// <summary>
    /// Every filter is optional. A missing limite becomes 200; the rest, cambiadosDesde included,
    /// go to the service unchanged, null or not.
    /// </summary>
    private static async Task<ExternalPage<ExternalStockDto>> Stock(HttpContext h, Guid? bodega, string? codigo, DateTimeOffset? cambiadosDesde,
        string? desde, int? limite, ExternalInventoryService s, CancellationToken ct)
    {
        var page = await s.StockAsync(Caller(h), bodega, codigo, cambiadosDesde?.UtcDateTime, desde, limite ?? 200, ct);
        return page;
    }
}
