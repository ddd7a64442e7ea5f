/*
 * Maps the layaway, gift-card, customer-account and sale-receipt routes. Most handlers resolve the
 * caller through ActorResolver and forward to CommercialService, LayawayService,
 * CustomerHistoryService, SaleReceiptBuilder or the repository. They return the result as JSON or
 * as a plain-text receipt labelled with the cp850 charset. Layaway payments can run through
 * OperationKeys: when it is enabled, the operation key read from the request headers, the endpoint
 * and the serialized request are passed with a callback that performs the payment, and the
 * response is read back from the stored JSON. Sale guards the layaway, gift-card and receipt
 * routes, and RetailOperations guards the customer-account routes.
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
using Lanverex.Server.Features.Layaway;
using Lanverex.Server.Features.Reports;
using Lanverex.Server.Features.Sales;
using Lanverex.Server.Features.Retail;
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
/// Holds one extension method; the layaway group is also reused further down for gift-card
/// validation.
/// </summary>
internal static class Endpoints_Retail
{
    public static IEndpointRouteBuilder MapRetailEndpoints(this IEndpointRouteBuilder app)
    {
        // Gift-card routes are mapped on this group too, so they also live under /api/layaway.
        var layawayGroup = app.MapGroup("/api/layaway");

        // Lists active layaways for the register given in the query string.
        layawayGroup.MapGet("", async (Guid registerId, ClaimsPrincipal user, ActorResolver a, LayawayService s, CancellationToken ct) =>
            await s.GetActiveAsync(registerId, a.Actor(user), ".", ct))
            .RequirePermission(Sale)
            .Produces<IReadOnlyList<LayawayDto>>();

        // The sale id comes from the route and registerId from the query; the conversion runs in
        // CommercialService.
        layawayGroup.MapPost("/from-sale/{id:guid}", async (Guid id, Guid registerId, ConvertSaleToLayawayRequest req, ClaimsPrincipal user, ActorResolver a, CommercialService s, CancellationToken ct) =>
        {
            var result = await s.ConvertSaleToLayawayAsync(id, registerId, req, a.Actor(user), ".", ct);
            // Responds 201 with Location /api/layaway/{Id}, the GET-by-id route below.
            return Results.Created($"/api/layaway/{result.Id}", result);
        })
        .RequirePermission(Sale)
        .Produces<LayawayDto>(StatusCodes.Status201Created);

        layawayGroup.MapGet("/{id:guid}", async (Guid id, ClaimsPrincipal user, ActorResolver a, LayawayService s, CancellationToken ct) =>
            await s.GetByIdAsync(id, a.Actor(user), ".", ct))
            .RequirePermission(Sale)
            .Produces<LayawayDto>();

        layawayGroup.MapGet("/{id:guid}/receipt", async (Guid id, ClaimsPrincipal user, ActorResolver a, SaleReceiptBuilder b, CancellationToken ct) =>
        {
            // The layaway receipt comes from SaleReceiptBuilder, with default for its third
            // argument; only PlainText is returned.
            var r = await b.BuildForLayawayAsync(id, a.Actor(user), default, ct);
            return Results.Text(r.PlainText, "text/plain; charset=cp850");
        })
        .RequirePermission(Sale)
        .Produces<byte[]>(contentType: "text/plain; charset=cp850");

        // The handler is declared to return Task<ReceiptDto>, so both branches yield the DTO
        // itself and the framework serializes it. HttpRequest is injected only to read the
        // operation-key header.
        layawayGroup.MapPost("/{id:guid}/receive-payment", async Task<ReceiptDto> (Guid id, ReceivePaymentRequest req, HttpRequest http, ClaimsPrincipal user, ActorResolver a, CommercialService s, OperationKeys k, CancellationToken ct) =>
        {
            // With operation keys disabled, the payment runs directly and nothing goes through
            // ExecuteAsync.
            if (!k.Enabled)
            {
                return await s.ReceiveLayawayPaymentAsync(id, req, a.Actor(user), ".", ct);
            }

            // Guid.Empty is the fallback value handed to ReadOrDefault for the key.
            var key = OperationKeyHeaders.ReadOrDefault(http.Headers, System.Guid.Empty);
            // Passes the tenant id and caller email from the service's TenantContext, the key, an
            // endpoint key built from POST and the concrete path, the request serialized to JSON,
            // and the callback. Because the path embeds the layaway id, in its dashed form via
            // interpolation, one key reused on two layaways yields two different endpoint keys.
            var stored = await k.ExecuteAsync<ReceiptDto>(
                s.TenantContext.TenantId,
                s.TenantContext.EmailOrAnonymous,
                key,
                OperationKeys.EndpointKey(HttpMethods.Post, $"/api/layaway/{id}/receive-payment"),
                JsonSerializer.Serialize(req),
                async token =>
                {
                    // The callback uses the token that ExecuteAsync supplies, not ct. It wraps the
                    // receipt as JSON, with the HTTP status that OperationKeys maps for Answered.
                    var r = await s.ReceiveLayawayPaymentAsync(id, req, a.Actor(user), ".", token);
                    return new OperationKeyResult(OperationKeys.ToHttpStatus(OperationKeys.RequestStatus.Answered), JsonSerializer.Serialize(r));
                },
                ct);
            // The response always comes from stored.ResponseJson, so the client gets whatever JSON
            // ExecuteAsync returns, not the receipt built inside the callback.
            return JsonSerializer.Deserialize<ReceiptDto>(stored.ResponseJson)!;
        })
        .RequirePermission(Sale)
        .Produces<ReceiptDto>();

        // registerId is read from the query string; completing a layaway yields a SaleDto.
        layawayGroup.MapPost("/{id:guid}/complete", async (Guid id, Guid registerId, ClaimsPrincipal user, ActorResolver a, CommercialService s, CancellationToken ct) =>
            await s.CompleteLayawayAsync(id, registerId, a.Actor(user), ".", ct))
            .RequirePermission(Sale)
            .Produces<SaleDto>();

        layawayGroup.MapPost("/{id:guid}/cancel", async (Guid id, CancelLayawayRequest req, ClaimsPrincipal user, ActorResolver a, CommercialService s, CancellationToken ct) =>
            await s.CancelLayawayAsync(id, req, a.Actor(user), ".", ct))
            .RequirePermission(Sale)
            .Produces<LayawayDto>();

        // code is a query-string value, e.g. /api/layaway/gift-cards/by-code?code=...
        layawayGroup.MapGet("/gift-cards/by-code", async (string code, ClaimsPrincipal user, ActorResolver a, CommercialService s, CancellationToken ct) =>
            await s.GetGiftCardByCodeAsync(code, a.Actor(user), ".", ct))
            .RequirePermission(Sale)
            .Produces<GiftCardDto>();

        // Redeem and cancel take no body; they use the tenant key from ITenantContext instead of
        // ".".
        layawayGroup.MapPost("/gift-cards/{id:guid}/redeem", async (Guid id, ClaimsPrincipal user, ActorResolver a, ITenantContext tenant, CommercialService s, CancellationToken ct) =>
            await s.RedeemGiftCardAsync(id, id, a.Actor(user), tenant.CurrentTenantKey, ct))
            .RequirePermission(Sale)
            .Produces<GiftCardDto>();

        layawayGroup.MapPost("/gift-cards/{id:guid}/cancel", async (Guid id, ClaimsPrincipal user, ActorResolver a, ITenantContext tenant, CommercialService s, CancellationToken ct) =>
            await s.CancelGiftCardAsync(id, id, a.Actor(user), tenant.CurrentTenantKey, ct))
            .RequirePermission(Sale)
            .Produces<GiftCardDto>();

        // Customer-account routes require RetailOperations rather than Sale.
        var customerAccounts = app.MapGroup("/api/customer-accounts");

        customerAccounts.MapGet("/inactive", async (ClaimsPrincipal user, ActorResolver a, CommercialService s, CancellationToken ct) =>
            await s.GetInactiveCustomersAsync(a.Actor(user), ".", ct))
            .RequirePermission(RetailOperations)
            .Produces<IReadOnlyList<CustomerAccountDto>>();

        customerAccounts.MapGet("", async (ClaimsPrincipal user, ActorResolver a, CommercialService s, CancellationToken ct) =>
            await s.GetAllAsync(a.Actor(user), ".", ct))
            .RequirePermission(RetailOperations)
            .Produces<IReadOnlyList<CustomerAccountDto>>();

        // History comes from CustomerHistoryService with the id, actor and token only.
        customerAccounts.MapGet("/by-sales/{id:guid}", async (Guid id, ClaimsPrincipal user, ActorResolver a, CustomerHistoryService s, CancellationToken ct) =>
            await s.GetCustomerHistoryAsync(id, a.Actor(user), ct))
            .RequirePermission(RetailOperations)
            .Produces<CustomerHistoryDto>()
            .WithName("GetCustomerStatementBySales");

        // No actor is resolved here; only the id and the cancellation token reach
        // GetFinancialAccountAsync.
        customerAccounts.MapGet("/by-sales/{id:guid}/account", async (Guid id, CommercialService s, CancellationToken ct) =>
            await s.GetFinancialAccountAsync(id, ct))
            .RequirePermission(RetailOperations)
            .Produces<CustomerAccountDto>()
            .WithName("GetCustomerFinancialAccountBySales");

        // Mapped on the layaway group, so the path is /api/layaway/validate-gift-card. Code and
        // RegisterId come from the JSON body, not the query string.
        layawayGroup.MapPost("/validate-gift-card", async (ValidateGiftCardRequest req, ClaimsPrincipal user, ActorResolver a, CommercialService s, CancellationToken ct) =>
            await s.ValidateGiftCardAsync(req.Code, req.RegisterId, a.Actor(user), ".", ct))
            .RequirePermission(Sale)
            .Produces<GiftCardDto>();

        // Mapped directly on app, outside any group, so the full path is written out.
        app.MapGet("/api/receipts/{id:guid}", async (Guid id, ClaimsPrincipal user, ActorResolver a, SaleReceiptBuilder b, CancellationToken ct) =>
        {
            var r = await b.BuildAsync(id, a.Actor(user), default, ct);
            return Results.Text(r.PlainText, "text/plain; charset=cp850");
        })
        .RequirePermission(Sale)
        .Produces<byte[]>(contentType: "text/plain; charset=cp850");

        // Reads the receipt and its policy straight from the repository instead of through a
        // service.
        app.MapGet("/api/sales/{id:guid}/receipts", async (Guid id, ClaimsPrincipal user, ActorResolver a, IRepository repo, ITenantContext tenant, CancellationToken ct) =>
        {
            // An invalid tenant is rejected with 400 before anything is read.
            if (!tenant.IsValid) return Results.BadRequest("Tenant missing");

            var actor = a.Actor(user);
            var receipt = await repo.GetReceiptBySaleIdAsync(id, actor, tenant.CurrentTenantKey, ct);
            // A sale without a receipt answers 404.
            if (receipt is null) return Results.NotFound();

            // All receipt policies are listed, and the first one whose Scope equals the receipt's
            // SourceType is used.
            var policy = (await repo.ListReceiptPoliciesAsync(actor, tenant.CurrentTenantKey, ct))
                .FirstOrDefault(x => x.Scope == receipt.SourceType);

            // When no policy matches, ReturnPolicyText is null and SignatureRequired is false.
            // Example: a receipt whose SourceType matches no policy's Scope yields null and false.
            return Results.Ok(new ReceiptPolicyShowcase(receipt.Number, receipt.SourceType, receipt.CreatedAt, policy?.ReturnPolicyText, policy?.SignatureRequired ?? false));
        })
        .RequirePermission(Sale)
        .Produces<ReceiptPolicyShowcase>();

        app.MapPost("/api/sales/confirm-legacy", async (ClaimsPrincipal user, ActorResolver a, CommercialService s, CancellationToken ct) =>
        {
            // Takes no body; the route answers an empty 200 after the service call completes.
            await s.ConfirmAllLegacyOfflineSalesAsync(a.Actor(user), ".", ct);
            return Results.Ok();
        })
        .RequirePermission(Sale);

        // Returning app lets startup chain further mappings.
        return app;
    }
}
