using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.Options;
using Lanverex.Application.Integrations;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Catálogo de API externa (never breaking): productos, categorías y bodegas
/// para que terceros integren con el comercio. Otra capa, el transaccional del
/// POS intacto. Toda solicitud pasa por auth + ámbito + rate limit + anti-replay
/// y queda auditada; las escrituras (movimientos, ajustes, traslados) con «inventory.move» e idempotencia.
/// </summary>
public static class ExternalEndpoints
{
    /// <summary>
    /// Every route repeats the same chain: integration filter, its scope (inventory.read, or
    /// inventory.move for the writes) and the Basic scheme. A new route that omits the scheme
    /// would be judged by the default JWT scheme instead.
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
        app.MapPost("/v1/movimientos", Movimiento).RequireIntegration().RequireScope("inventory.move")
            .AllowAnonymous()
            .RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Basic" })
            .WithTags("External").WithSummary("Ingreso o egreso de inventario");
        app.MapPost("/v1/ajustes", Ajuste).RequireIntegration().RequireScope("inventory.move")
            .AllowAnonymous()
            .RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Basic" })
            .WithTags("External").WithSummary("Levantamiento de inventario (cantidad final contada)");
        app.MapPost("/v1/traslados", Traslado).RequireIntegration().RequireScope("inventory.move")
            .AllowAnonymous()
            .RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Basic" })
            .WithTags("External").WithSummary("Traslado entre bodegas (queda en tránsito)");
        app.MapPost("/v1/traslados/{id:guid}/recibir", Recibir).RequireIntegration().RequireScope("inventory.move")
            .AllowAnonymous()
            .RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Basic" })
            .WithTags("External").WithSummary("Recibe un traslado tal cual se envió");
    }

    private static Task<IResult> Movimiento(HttpContext h, ExternalMovementRequest r, ExternalInventoryService s, IdempotencyService once,
        CancellationToken ct) => Once(h, r, once, () => s.MovementAsync(Caller(h), r, ct), ct);

    private static Task<IResult> Ajuste(HttpContext h, ExternalAdjustmentRequest r, ExternalInventoryService s, IdempotencyService once,
        CancellationToken ct) => Once(h, r, once, () => s.AdjustAsync(Caller(h), r, ct), ct);

    private static Task<IResult> Traslado(HttpContext h, ExternalTransferRequest r, ExternalInventoryService s, IdempotencyService once,
        CancellationToken ct) => Once(h, r, once, () => s.SendTransferAsync(Caller(h), r, ct), ct);

    private static Task<IResult> Recibir(HttpContext h, Guid id, ExternalInventoryService s, IdempotencyService once, CancellationToken ct) =>
        Once(h, h.Request.Path.Value, once, () => s.ReceiveTransferAsync(Caller(h), id, ct), ct);

    /// <summary>
    /// A write with an X-Idempotency-Key runs once: the same key again gives the first answer back
    /// and moves nothing.
    /// </summary>
    private static async Task<IResult> Once<T>(HttpContext h, object? request, IdempotencyService once, Func<Task<T>> write, CancellationToken ct)
    {
        var integration = (AuthenticatedIntegration)h.Items["integration"]!;
        if (string.IsNullOrEmpty(integration.IdempotencyKey)) return Results.Ok(await write());
        var json = h.RequestServices.GetRequiredService<IOptions<JsonOptions>>().Value.SerializerOptions;
        var hash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request, json)));
        var (replayed, result) = await once.RunAsync(integration.Id, integration.IdempotencyKey, hash, write, r => JsonSerializer.Serialize(r, json), ct);
        return replayed is null ? Results.Ok(result) : Results.Content(replayed.Response, "application/json");
    }

    /// <summary>
    /// Only limite gets a default here, 200 when absent; desde, buscar and categoria reach the
    /// service as sent, null included.
    /// </summary>
    private static async Task<ExternalPage<ExternalProductDto>> Productos(HttpContext h, string? desde, int? limite, string? buscar,
        Guid? categoria, ExternalInventoryService s, CancellationToken ct)
    {
        return await s.ProductsAsync(Caller(h), desde, limite ?? 200, buscar, categoria, ct);
    }

    /// <summary>
    /// Categories and warehouses come back as whole lists, with no cursor or limit.
    /// </summary>
    private static async Task<IReadOnlyList<ExternalCategoryDto>> Categorias(HttpContext h, ExternalInventoryService s, CancellationToken ct)
    {
        return await s.CategoriesAsync(Caller(h), ct);
    }

    private static async Task<IReadOnlyList<ExternalWarehouseDto>> Bodegas(HttpContext h, ExternalInventoryService s, CancellationToken ct)
    {
        return await s.WarehousesAsync(Caller(h), ct);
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
        return await s.StockAsync(Caller(h), bodega, codigo, cambiadosDesde?.UtcDateTime, desde, limite ?? 200, ct);
    }
}
