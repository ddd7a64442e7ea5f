/*
 * Registers the rental HTTP API on an endpoint route builder. Routes under /api/rental convert a
 * sale into a rental, list active and overdue rentals, read one rental, drive return, postpone,
 * cancel and repair, and return plain-text receipts. Routes under /api/rental-items/rent-service
 * create, read, update and delete rental items. Each handler resolves the caller with
 * ActorResolver.Actor(user), hands the call to a service resolved per request (CommercialService,
 * RentalService, ItemMasterService or RentalReceiptBuilder), and returns that service's result as
 * the response. The list, lookup and convert routes pass the fixed string "." where the
 * state-changing routes pass ITenantContext.CurrentTenantKey.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Metrics;
using System.IO.Pipelines;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.RateLimiting;
using System.Xml.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Server;
using Lanverex.Server.Features.Renting;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.OpenApi;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Tokens;
using Microsoft.JSInterop;
using Lanverex.Client;
using Lanverex.Application.Admin;
using Lanverex.Application.Auth;
using Lanverex.Application.Currency;
using Lanverex.Application.Settings;
using Lanverex.Application.Update;
using Lanverex.Tunnel.Client;
using Lanverex.Infrastructure.Update;
using Lanverex.Server.Auth;
using Lanverex.Server.Hubs;
using Lanverex.Server.Security;
using Lanverex.Countries;
using Lanverex.Hardware;
using Lanverex.Licensing;
using Lanverex.Tunnel;
using Lanverex.UI;
using Serilog;
using Microsoft.OpenApi;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Lanverex.Contracts;
using Lanverex.Application.Retail;
using static Lanverex.Contracts.Permissions;
using Lanverex.Server;

#nullable enable

/// <summary>
/// Holds one extension method; all rental routes are added in the order written, and none of them
/// depends on another being mapped first.
/// </summary>
internal static class Endpoints_Renting
{
    /// <summary>
    /// Returns the same builder it was given, so the call can be chained with the other
    /// Map*Endpoints extensions.
    /// </summary>
    public static IEndpointRouteBuilder MapRentingEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below inherits the /api/rental prefix, e.g. "/active" answers at
        // /api/rental/active.
        var rental = app.MapGroup("/api/rental");

        // registerId is not in the route template, so minimal APIs bind it from the query string
        // and answer 400 when it is missing or not a GUID. req binds from the JSON body, and the
        // conversion goes through CommercialService rather than RentalService.
        rental.MapPost("/sales/{id:guid}/convert-to-rental", async (Guid id, Guid registerId, ConvertSaleToRentalRequest req, ClaimsPrincipal user, ActorResolver a, CommercialService s, CancellationToken ct) =>
            await s.ConvertSaleToRentalAsync(id, registerId, req, a.Actor(user), ".", ct))
            .RequirePermission(Rent)
            .Produces<RentalDto>();

        // The active and overdue lists have the same inputs, permission and response shape and
        // differ only in the RentalService method called.
        rental.MapGet("/active", async (Guid registerId, ClaimsPrincipal user, ActorResolver a, RentalService s, CancellationToken ct) =>
            await s.GetActiveRentalsAsync(registerId, a.Actor(user), ".", ct))
            .RequirePermission(Rent)
            .Produces<IReadOnlyList<RentalDto>>();

        rental.MapGet("/overdue", async (Guid registerId, ClaimsPrincipal user, ActorResolver a, RentalService s, CancellationToken ct) =>
            await s.GetOverdueRentalsAsync(registerId, a.Actor(user), ".", ct))
            .RequirePermission(Rent)
            .Produces<IReadOnlyList<RentalDto>>();

        rental.MapGet("/{id:guid}", async (Guid id, ClaimsPrincipal user, ActorResolver a, RentalService s, CancellationToken ct) =>
            await s.GetByIdAsync(id, a.Actor(user), ".", ct))
            .RequirePermission(Rent)
            .Produces<RentalDto>();

        // Returning a rental goes through CommercialService and yields a ReturnRentalResultDto;
        // the tenant key for this write comes from ITenantContext.
        rental.MapPost("/{id:guid}/return", async (Guid id, ReturnRentalRequest req, ClaimsPrincipal user, ActorResolver a, ITenantContext tenant, CommercialService s, CancellationToken ct) =>
            await s.ReturnRentalAsync(id, req, a.Actor(user), tenant.CurrentTenantKey, ct))
            .RequirePermission(Rent)
            .Produces<ReturnRentalResultDto>();

        // Postpone stays in RentalService and returns the updated RentalDto.
        rental.MapPost("/{id:guid}/postpone", async (Guid id, PostponeRentalRequest req, ClaimsPrincipal user, ActorResolver a, ITenantContext tenant, RentalService s, CancellationToken ct) =>
            await s.PostponeAsync(id, req, a.Actor(user), tenant.CurrentTenantKey, ct))
            .RequirePermission(Rent)
            .Produces<RentalDto>();

        // Cancel goes through CommercialService, like return, and yields its own result type.
        rental.MapPost("/{id:guid}/cancel", async (Guid id, CancelRentalRequest req, ClaimsPrincipal user, ActorResolver a, ITenantContext tenant, CommercialService s, CancellationToken ct) =>
            await s.CancelRentalAsync(id, req, a.Actor(user), tenant.CurrentTenantKey, ct))
            .RequirePermission(Rent)
            .Produces<CancelRentalResultDto>();

        // The repair request binds from the JSON body; the updated rental comes back as a
        // RentalDto.
        rental.MapPost("/{id:guid}/repair", async (Guid id, RepairItemToRentalRequest req, ClaimsPrincipal user, ActorResolver a, ITenantContext tenant, RentalService s, CancellationToken ct) =>
            await s.RepairItemAsync(id, req, a.Actor(user), tenant.CurrentTenantKey, ct))
            .RequirePermission(Rent)
            .Produces<RentalDto>();

        rental.MapGet("/{id:guid}/receipt", async (Guid id, ClaimsPrincipal user, ActorResolver a, RentalReceiptBuilder b, CancellationToken ct) =>
        {
            // The builder gets default for its third argument. Only the PlainText string of its
            // result is written to the response.
            var r = await b.BuildForRentalAsync(id, a.Actor(user), default, ct);
            // The body is that string, sent with a content type that names the cp850 charset;
            // Produces<byte[]> only shapes the OpenAPI description.
            return Results.Text(r.PlainText, "text/plain; charset=cp850");
        })
        .RequirePermission(Rent)
        .Produces<byte[]>(contentType: "text/plain; charset=cp850");

        // Same shape as the rental receipt, but it calls BuildForReturnAsync. The id follows the
        // literal "return-receipt" segment, so this route cannot overlap /{id:guid}/receipt.
        rental.MapGet("/return-receipt/{id:guid}", async (Guid id, ClaimsPrincipal user, ActorResolver a, RentalReceiptBuilder b, CancellationToken ct) =>
        {
            var r = await b.BuildForReturnAsync(id, a.Actor(user), default, ct);
            return Results.Text(r.PlainText, "text/plain; charset=cp850");
        })
        .RequirePermission(Rent)
        .Produces<byte[]>(contentType: "text/plain; charset=cp850");

        // The rental-item catalog has its own prefix and is gated by the Sale permission rather
        // than Rent.
        var rentItems = app.MapGroup("/api/rental-items/rent-service");

        rentItems.MapGet("", async (Guid registerId, ClaimsPrincipal user, ActorResolver a, ItemMasterService s, CancellationToken ct) =>
            await s.GetRentalItemsAsync(registerId, a.Actor(user), ".", ct))
            .RequirePermission(Sale)
            .Produces<IReadOnlyList<RentalItemDto>>();

        rentItems.MapPost("", async (Guid registerId, CreateRentalItemRequest req, ClaimsPrincipal user, ActorResolver a, ITenantContext tenant, ItemMasterService s, CancellationToken ct) =>
        {
            // registerId comes from the query string; the item is created with the tenant key from
            // ITenantContext.
            var result = await s.CreateRentalItemAsync(registerId, req, a.Actor(user), tenant.CurrentTenantKey, ct);
            // Responds 201 with a Location header /api/rental-items/rent-service/{Id}, which is
            // the GET-by-id route mapped just below.
            return Results.Created($"/api/rental-items/rent-service/{result.Id}", result);
        })
        .RequirePermission(Sale)
        .Produces<RentalItemDto>(StatusCodes.Status201Created);

        rentItems.MapGet("/{id:guid}", async (Guid id, ClaimsPrincipal user, ActorResolver a, ItemMasterService s, CancellationToken ct) =>
            await s.GetRentalItemByIdAsync(id, a.Actor(user), ".", ct))
            .RequirePermission(Sale)
            .Produces<RentalItemDto>();

        // Update binds the id from the route and the changes from the JSON body, and returns the
        // updated item.
        rentItems.MapPut("/{id:guid}", async (Guid id, UpdateRentalItemRequest req, ClaimsPrincipal user, ActorResolver a, ITenantContext tenant, ItemMasterService s, CancellationToken ct) =>
            await s.UpdateRentalItemAsync(id, req, a.Actor(user), tenant.CurrentTenantKey, ct))
            .RequirePermission(Sale)
            .Produces<RentalItemDto>();

        rentItems.MapDelete("/{id:guid}", async (Guid id, ClaimsPrincipal user, ActorResolver a, ITenantContext tenant, ItemMasterService s, CancellationToken ct) =>
        {
            // Any exception from the service propagates out of the handler; no result is built for
            // it here.
            await s.DeleteRentalItemAsync(id, a.Actor(user), tenant.CurrentTenantKey, ct);
            // Once the delete completes, the response is 204 with no body.
            return Results.NoContent();
        })
        .RequirePermission(Sale)
        .Produces(StatusCodes.Status204NoContent);

        // Handing back app lets startup chain further mappings.
        return app;
    }
}
