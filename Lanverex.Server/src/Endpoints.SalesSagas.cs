/*
 * Maps the sales-saga routes under /api/sales. These are the per-sale global view from the saga
 * audit service, the list of all saga sales, and three ring entry points: a direct sale, a sale
 * from a layaway and a sale from a rental return. Each handler resolves the actor from the
 * request's ClaimsPrincipal and calls ISalesSagaAuditService, ISalesSagaQueryService or
 * CommercialService. The ring routes turn any exception into a 400 problem response carrying its
 * message. All routes require the Sale permission.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Metrics;
using System.IO.Pipelines;
using System.Linq;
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
using System.Threading.Tasks;
using System.Xml.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Server;
using Lanverex.Server.Features.Sales;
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
/// Holds one extension method that adds the saga routes to the builder passed in.
/// </summary>
internal static class Endpoints_SalesSagas
{
    /// <summary>
    /// Returns the builder so startup can chain further mappings.
    /// </summary>
    public static IEndpointRouteBuilder MapSalesSagasEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below shares the /api/sales prefix; their ids are strings, parsed by the
        // handlers.
        var sales = app.MapGroup("/api/sales");

        // --- Sales Saga Diagnostics ---

        sales.MapGet("/{id}/global-view", async (string id, ClaimsPrincipal user, ActorResolver actorResolver, ISalesSagaAuditService auditService, CancellationToken ct) =>
        {
            if (!Guid.TryParseExact(id, "N", out var saleId)) // Support long GUID (32 chars, no dashes)
            {
                // When the N form fails, any format Guid.TryParse accepts is tried, and 400 is
                // returned only when both fail.
                if (!Guid.TryParse(id, out saleId))
                    return Results.BadRequest("Invalid GUID format.");
            }

            var actor = actorResolver.Actor(user);
            // The view is looked up by sale id and actor; no tenant key is passed.
            var view = await auditService.GetGlobalViewAsync(saleId, actor, ct);
            
            // A missing view answers 404 instead of an empty 200.
            if (view is null)
                return Results.NotFound();

            return Results.Ok(view);
        })
        .RequirePermission(Sale)
        .Produces<SaleGlobalViewDto>()
        .WithName("GetSaleGlobalView");

        sales.MapGet("", async (ISalesSagaQueryService query, ClaimsPrincipal user, ActorResolver actorResolver, CancellationToken ct) =>
        {
            var actor = actorResolver.Actor(user);
            // The saga list is scoped only by the actor.
            var result = await query.GetAllAsync(actor, ct);
            return Results.Ok(result);
        })
        .RequirePermission(Sale)
        .Produces<IReadOnlyList<SalesSagaState>>()
        .WithName("GetAllSagaSales");

        // --- Sales Saga - New Entry Points ---

        sales.MapPost("/ring", async Task<IResult> (RingSaleRequest request, ClaimsPrincipal user, ActorResolver actorResolver, CommercialService service, CancellationToken ct) =>
        {
            try
            {
                var actor = actorResolver.Actor(user);
                // ct is passed by name, so any optional parameters before it on RingSaleAsync keep
                // their defaults.
                var result = await service.RingSaleAsync(request, actor, ct: ct);
                return Results.Ok(result);
            }
            catch (Exception ex)
            {
                // Any exception, cancellation included, becomes a 400 problem response with the
                // exception message as its detail.
                return Results.Problem(ex.Message, statusCode: 400);
            }
        })
        .RequirePermission(Sale)
        .Produces<SaleDto>()
        .WithName("RingSaleSaga");

        sales.MapPost("/from-layaway/{id}/ring", async Task<IResult> (string id, RingSaleFromLayawayRequest request, ClaimsPrincipal user, ActorResolver actorResolver, CommercialService service, CancellationToken ct) =>
        {
            // Any format Guid.TryParse accepts is allowed, the dashed form included, as on
            // /global-view.
            if (!Guid.TryParse(id, out var layawayId))
                return Results.BadRequest("Invalid ID format.");

            try
            {
                var actor = actorResolver.Actor(user);
                // The parsed layaway id and the request body go to CommercialService; the actor is
                // resolved inside the try as well.
                var result = await service.RingSaleFromLayawayAsync(layawayId, request, actor, ct: ct);
                return Results.Ok(result);
            }
            catch (Exception ex)
            {
                // Failures map to 400 with the exception message, as on the direct ring route.
                return Results.Problem(ex.Message, statusCode: 400);
            }
        })
        .RequirePermission(Sale)
        .Produces<SaleSideEffectsDto>()
        .WithName("RingSaleFromLayawaySaga");

        sales.MapPost("/from-rental/{id}/ring", async Task<IResult> (string id, RingSaleFromRentalReturnRequest request, ClaimsPrincipal user, ActorResolver actorResolver, CommercialService service, CancellationToken ct) =>
        {
            // Applies the same format rule as the layaway route: any format Guid.TryParse
            // accepts.
            if (!Guid.TryParse(id, out var rentalId))
                return Results.BadRequest("Invalid ID format.");

            try
            {
                var actor = actorResolver.Actor(user);
                // The rental id parsed above is passed with the request body; ct is again given by
                // name.
                var result = await service.RingSaleFromRentalReturnAsync(rentalId, request, actor, ct: ct);
                return Results.Ok(result);
            }
            catch (Exception ex)
            {
                // Any exception gives a 400 problem response carrying its message.
                return Results.Problem(ex.Message, statusCode: 400);
            }
        })
        .RequirePermission(Sale)
        .Produces<SaleSideEffectsDto>()
        .WithName("RingSaleFromRentalSaga");

        // Returning app lets startup chain further mappings.
        return app;
    }
}
