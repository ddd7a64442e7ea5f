/*
 * Maps minimal API routes for the retail catalog, with list, create and update routes for
 * categories, tax rates and products. Each handler gets its services by injection and forwards to
 * CatalogService. Write routes and the product list first turn the request's ClaimsPrincipal into
 * an actor through ActorResolver.FromRequest. PUT routes reuse the POST save method. Only product
 * writes go through ErrorMapping.ToApiResult.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Products;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

public static class RetailEndpoints
{
    public static void MapRetailEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/api/retail/categories", async (CatalogService catalog, CancellationToken ct) => await catalog.GetCategoriesAsync(ct));
        endpoints.MapPost("/api/retail/categories", (
            SaveCategoryRequest r, ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct)
            => s.SaveCategoryAsync(a.FromRequest(u), r, ct));
        // The with expression copies the body with its Id replaced by the route value, so any Id
        // sent in the body is ignored.
        endpoints.MapPut("/api/retail/categories/{id}", (
            Guid id, SaveCategoryRequest r, ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct)
            => s.SaveCategoryAsync(a.FromRequest(u), r with { Id = id }, ct));

        endpoints.MapGet("/api/retail/tax-rates", async (CatalogService catalog, CancellationToken ct) => await catalog.GetTaxRatesAsync(ct));
        endpoints.MapPost("/api/retail/tax-rates", (
            SaveTaxRateRequest r, ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct)
            => s.SaveTaxRateAsync(a.FromRequest(u), r, ct));
        endpoints.MapPut("/api/retail/tax-rates/{id}", (
            Guid id, SaveTaxRateRequest r, ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct)
            => s.SaveTaxRateAsync(a.FromRequest(u), r with { Id = id }, ct));

        // [AsParameters] binds each ProductQuery member as though it were its own handler
        // parameter, so simple values come from the query string rather than a body.
        endpoints.MapGet("/api/retail/products", async (
            [AsParameters] ProductQuery q, ClaimsPrincipal user, ActorResolver actor, CatalogService catalog, CancellationToken ct)
            => await catalog.GetProductsAsync(actor.FromRequest(user), q, ct));

        // The save is passed as a lambda so ToApiResult runs it itself and turns its outcome into
        // the HTTP result.
        endpoints.MapPost("/api/retail/products", (
            [FromBody] SaveProductRequest r, ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct)
            => ErrorMapping.ToApiResult(() => s.SaveProductAsync(a.FromRequest(u), r, ct)));
        endpoints.MapPut("/api/retail/products/{id}", (
            Guid id, [FromBody] SaveProductRequest r, ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct)
            => ErrorMapping.ToApiResult(() => s.SaveProductAsync(a.FromRequest(u), r with { Id = id }, ct)));
    }
}
