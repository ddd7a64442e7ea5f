/*
 * Registers the retail HTTP API under one route group: an inventory kardex query and customer
 * lookup, save and list operations. Each handler binds query, body and injected services, passes
 * them to one service method and returns that result as the response. All four routes require
 * authorization.
 */
using Lanverex.Server.Auth;
using Lanverex.Application.Fiscal;
using Lanverex.Application.Retail;
using Lanverex.Contracts;

namespace Lanverex.Server.Api;

public static class RetailEndpoints
{
    /// <summary>
    /// Returns the group so callers can add more conventions to all four routes.
    /// </summary>
    public static RouteGroupBuilder MapRetailEndpoints(this IEndpointRouteBuilder endpoints)
    {
        var group = endpoints.MapGroup("/api/v1/retail")
            .WithTags("Retail v1");

        // productId is required. warehouseId, from and to are optional query values. They are
        // passed unchanged to GetKardexAsync, which handles any null filter.
        group.MapGet("/kardex", async (
            System.Guid productId,
            System.Guid? warehouseId,
            DateOnly? from,
            DateOnly? to,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            InventoryService s,
            CancellationToken ct) =>
        {
            var kardex = await s.GetKardexAsync(productId, warehouseId, from, to, ct);
            return kardex;
        })
        .WithName("GetRetailKardex")
        .WithDescription("Obtiene el kardex de movimientos de inventario, con saldo inicial + entradas - salidas + ajustes por producto, opcionalmente por bodega, dentro de un rango de fechas.")
        .RequireAuthorization()
        .Produces<KardexDto>(200)
        .ProducesValidationProblem();

        group.MapGet("/customers/lookup", async (
            CustomerDocType docType,
            string? number,
            CustomerService s,
            FiscalService fiscal,
            CancellationToken ct) =>
        {
            // FiscalService is passed in as a dependency that the lookup can use. The number may
            // be null, and that case is left to LookupByDocumentAsync.
            var result = await s.LookupByDocumentAsync(docType, number, fiscal, ct);
            return result;
        })
        .WithName("LookupRetailCustomer")
        .WithDescription("Busca un cliente por tipo y número de documento. Si no existe, consulta el SRI y crea el cliente automáticamente.")
        .RequireAuthorization()
        .Produces<CustomerLookupDto>(200)
        .ProducesValidationProblem();

        group.MapPost("/customers", async (
            SaveCustomerRequest request,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actorResolver,
            CustomerService customerService,
            CancellationToken ct) =>
        {
            // Turns the authenticated principal into the actor passed with the save. No other
            // handler here resolves an actor.
            var actor = actorResolver.Resolve(user);
            var result = await customerService.SaveCustomerAsync(request, actor, ct);
            return result;
        })
        .WithName("SaveRetailCustomer")
        .WithDescription("Crea o actualiza un cliente minorista.")
        .RequireAuthorization()
        .Produces<CustomerDto>(200)
        .ProducesValidationProblem();

        group.MapGet("/customers", async (
            string? search,
            int? page,
            int? pageSize,
            CustomerService service,
            CancellationToken ct) =>
        {
            // A missing page defaults to 1 and a missing pageSize to 20. So a request with no
            // query gets the first page of 20. Supplied values are passed on without any bounds
            // check here.
            var result = await service.ListAsync(search, page ?? 1, pageSize ?? 20, ct);
            return result;
        })
        .WithName("ListRetailCustomers")
        .WithDescription("Lista clientes mayoristas con búsqueda paginada por RUC, nombre o email.")
        .RequireAuthorization()
        .Produces<PagedResult<CustomerDto>>(200);

        return group;
    }
}
