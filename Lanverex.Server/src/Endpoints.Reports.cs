/*
 * Maps the juntura and reporting routes. The /api/juntura group starts and reads junturas, returns
 * a juntura's statement journal, records drawer events and lists junturas with deposits, all under
 * the Juntura permission. The /api/reports group builds daily, product, ticket, conduce, movement
 * and jornada reports through ReportingService, and previews and exports templates through
 * ReportsPilotService. It also exposes pilot and projection routes that read from
 * RetailOperationalProjectionService, all under Reports. Routes that take ReportQueryRequest bind
 * it with [AsParameters], default a missing register to Guid.Empty and a missing date to the
 * current UTC date, and pass the resolved actor and a tenant key to the service.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Metrics;
using System.IO.Pipelines;
using System.Linq;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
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
using Microsoft.AspNetCore.Components.Server;
using Lanverex.Server.Features.Juntura;
using Lanverex.Server.Features.Reports;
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
/// Holds one extension method that adds both route groups to the builder passed in.
/// </summary>
internal static class Endpoints_Reports
{
    public static IEndpointRouteBuilder MapReportsEndpoints(this IEndpointRouteBuilder app)
    {
        // Every juntura route shares the /api/juntura prefix and the Juntura permission.
        var juntura = app.MapGroup("/api/juntura");

        juntura.MapPost("/start", async (Guid registerId, ClaimsPrincipal user, ActorResolver a, JunturaService s, CancellationToken ct) =>
        {
            // registerId is read from the query string; a missing or non-GUID value is answered
            // with 400 before the handler runs.
            var result = await s.StartAsync(registerId, a.Actor(user), ".", ct);
            // The 201 Location header points at /api/juntura/{Id}, which the GET-by-id route below
            // serves.
            return Results.Created($"/api/juntura/{result.Id}", result);
        })
        .RequirePermission(Juntura)
        .Produces<JunturaDto>(StatusCodes.Status201Created);

        juntura.MapGet("/current", async (Guid registerId, ClaimsPrincipal user, ActorResolver a, JunturaService s, CancellationToken ct) =>
            await s.GetCurrentAsync(registerId, a.Actor(user), ".", ct))
            .RequirePermission(Juntura);

        juntura.MapGet("", async (Guid registerId, ClaimsPrincipal user, ActorResolver a, JunturaService s, CancellationToken ct) =>
            await s.GetAllAsync(registerId, a.Actor(user), ".", ct))
            .RequirePermission(Juntura)
            .Produces<IReadOnlyList<JunturaDto>>();

        juntura.MapGet("/{id:guid}", async (Guid id, ClaimsPrincipal user, ActorResolver a, JunturaService s, CancellationToken ct) =>
            await s.GetByIdAsync(id, a.Actor(user), ".", ct))
            .RequirePermission(Juntura);

        // id is bound as a plain string rather than with a :guid constraint, so a malformed value
        // reaches the handler and gets a 400 with a message instead of a 404 from routing.
        juntura.MapGet("/{id}/history", async (string id, ClaimsPrincipal user, ActorResolver actorResolver, IStatementJournalService journalService, CancellationToken ct) =>
        {
            // Dashes are removed only to measure length; parsing below still uses the original id.
            var normalized = id.Replace("-", "", StringComparison.OrdinalIgnoreCase).Trim();
            // The dash-free text must be 32 or 36 characters before parsing is tried. Example: the
            // dashed 8-4-4-4-12 form has 36 characters, strips to 32 and passes. A braced dashed
            // form strips to 34 and is rejected here.
            if (normalized.Length is not (32 or 36) || !Guid.TryParse(id, out var junturaId))
                return Results.BadRequest("Juntura identifier must be a valid GUID.");

            var actor = actorResolver.Actor(user);
            // The journal is fetched by juntura id and actor only; no tenant key is passed to this
            // service.
            var journal = await journalService.GetByJunturaAsync(junturaId, actor, ct);
            return Results.Ok(journal);
        })
        .RequirePermission(Juntura)
        .Produces<IReadOnlyList<JunturaHistoryItemDto>>()
        .WithName("GetJunturaHistory");

        // Uses the same string-id check as the history route, so both accept and reject the same
        // identifiers.
        juntura.MapPost("/{id}/drawer-events", async (string id, DrawerEventRequest req, ClaimsPrincipal user, ActorResolver actorResolver, IDrawerEventJournalService journalService, ISagaCorrelationIdFactory correlationIdFactory, CancellationToken ct) =>
        {
            var normalized = id.Replace("-", "", StringComparison.OrdinalIgnoreCase).Trim();
            if (normalized.Length is not (32 or 36) || !Guid.TryParse(id, out var junturaId))
                return Results.BadRequest("Juntura identifier must be a valid GUID.");

            var actor = actorResolver.Actor(user);
            // The correlation id is derived from the juntura id and the request body before
            // recording, and that same value is handed to RecordAsync.
            var correlationId = correlationIdFactory.CreateForJunturaDrawerEvent(junturaId, req);
            await journalService.RecordAsync(junturaId, req, actor, correlationId, ct);
            // A successful record answers with an empty 200 and no body.
            return Results.Ok();
        })
        .RequirePermission(Juntura)
        .Produces(StatusCodes.Status200OK)
        .WithName("RecordDrawerEvent");

        // Query values bind through [AsParameters]; RegisterId is optional here.
        juntura.MapGet("/with-deposits", async ([AsParameters] EnhancedJunturaQueryRequest query, ClaimsPrincipal user, ActorResolver actorResolver, EnhancedJunturaService service, CancellationToken ct) =>
        {
            // A missing RegisterId and an explicit all-zero GUID both fall through to the unscoped
            // branch.
            var registerId = query.RegisterId ?? Guid.Empty;
            if (registerId != Guid.Empty)
            {
                var actor = actorResolver.Actor(user);
                // With a register given, the listing is scoped to that register and the resolved
                // actor.
                var result = await service.GetJunturasWithDepositsAsync(registerId, actor, ".", ct);
                return Results.Ok(result);
            }

            // Without a register, the service is called with only the cancellation token; no actor
            // or tenant key reaches it.
            var allJuntasDtos = await service.GetAllJunturasWithAmountsAsync(ct);
            return Results.Ok(allJuntasDtos);
        })
        .RequirePermission(Juntura)
        .Produces<IReadOnlyList<JunturaWithDepositsDto>>()
        .WithName("GetJunturasWithDeposits");

        // Every report route uses the /api/reports prefix and the Reports permission.
        var reports = app.MapGroup("/api/reports");

        reports.MapGet("/daily-summary", async ([AsParameters] ReportQueryRequest query, ClaimsPrincipal user, ActorResolver a, ITenantContext tenant, ReportingService s, CancellationToken ct) =>
        {
            var registerId = query.RegisterId ?? Guid.Empty;
            // The default date is taken from UTC, not local time. Example: a request made at 22:00
            // local time in a UTC-5 zone is 03:00 UTC the next day, so the next calendar day is
            // reported.
            var date = query.Date ?? DateOnly.FromDateTime(DateTime.UtcNow);
            // The DTO is returned directly and serialized as a JSON 200.
            return await s.BuildDailySummaryAsync(registerId, date, a.Actor(user), tenant.CurrentTenantKey, ct);
        })
        .RequirePermission(Reports)
        .Produces<DailySummaryReportDto>();

        reports.MapGet("/daily-summary/totals", async ([AsParameters] ReportQueryRequest query, ClaimsPrincipal user, ActorResolver a, ITenantContext tenant, ReportingService s, CancellationToken ct) =>
        {
            var registerId = query.RegisterId ?? Guid.Empty;
            // Same defaults as daily-summary, but the result is wrapped in Results.Ok, and no
            // Produces type is declared for this route.
            return Results.Ok(await s.GetDailySummaryTotalsAsync(registerId, query.Date ?? DateOnly.FromDateTime(DateTime.UtcNow), a.Actor(user), tenant.CurrentTenantKey, ct));
        })
        .RequirePermission(Reports);

        reports.MapGet("/daily-summary/by-method", async ([AsParameters] ReportQueryRequest query, ClaimsPrincipal user, ActorResolver a, ITenantContext tenant, ReportingService s, CancellationToken ct) =>
        {
            var registerId = query.RegisterId ?? Guid.Empty;
            // Mirrors the totals route; only the ReportingService method differs.
            return Results.Ok(await s.GetDailySummaryByMethodAsync(registerId, query.Date ?? DateOnly.FromDateTime(DateTime.UtcNow), a.Actor(user), tenant.CurrentTenantKey, ct));
        })
        .RequirePermission(Reports);

        reports.MapGet("/product-performance", async ([AsParameters] ReportQueryRequest query, ClaimsPrincipal user, ActorResolver a, ITenantContext tenant, ReportingService s, CancellationToken ct) =>
        {
            var registerId = query.RegisterId ?? Guid.Empty;
            var date = query.Date ?? DateOnly.FromDateTime(DateTime.UtcNow);
            // The product report takes the same register and date defaults as the daily summary.
            return await s.BuildProductPerformanceReportAsync(registerId, date, a.Actor(user), tenant.CurrentTenantKey, ct);
        })
        .RequirePermission(Reports)
        .Produces<ProductPerformanceReportDto>();

        reports.MapGet("/daily", async ([AsParameters] ReportQueryRequest query, ClaimsPrincipal user, ActorResolver a, ITenantContext tenant, ReportingService s, CancellationToken ct) =>
        {
            var registerId = query.RegisterId ?? Guid.Empty;
            var date = query.Date ?? DateOnly.FromDateTime(DateTime.UtcNow);
            return await s.BuildDailyReportAsync(registerId, date, a.Actor(user), tenant.CurrentTenantKey, ct);
        })
        .RequirePermission(Reports)
        .Produces<DailyReportDto>();

        // Ticket, conduce and movement reports are keyed by sale id. The :guid constraint makes a
        // non-GUID segment miss the route, which gives a 404.
        reports.MapGet("/tickets/{saleId:guid}", async (Guid saleId, ClaimsPrincipal user, ActorResolver a, ITenantContext tenant, ReportingService s, CancellationToken ct) =>
            await s.BuildTicketReportAsync(saleId, a.Actor(user), tenant.CurrentTenantKey, ct))
            .RequirePermission(Reports)
            .Produces<TicketReportDto>();

        reports.MapGet("/conduces/{saleId:guid}", async (Guid saleId, ClaimsPrincipal user, ActorResolver a, ITenantContext tenant, ReportingService s, CancellationToken ct) =>
            await s.BuildConduceReportAsync(saleId, a.Actor(user), tenant.CurrentTenantKey, ct))
            .RequirePermission(Reports)
            .Produces<ConduceReportDto>();

        reports.MapGet("/movements/{saleId:guid}", async (Guid saleId, ClaimsPrincipal user, ActorResolver a, ITenantContext tenant, ReportingService s, CancellationToken ct) =>
            await s.BuildMovementsReportAsync(saleId, a.Actor(user), tenant.CurrentTenantKey, ct))
            .RequirePermission(Reports)
            .Produces<MovementReportDto>();

        // Without a day segment, null is passed as the day, and ReportingService picks the day
        // itself.
        reports.MapGet("/jornada/{registerId:guid}", async (Guid registerId, ClaimsPrincipal user, ActorResolver a, ITenantContext tenant, ReportingService s, CancellationToken ct) =>
            await s.BuildJornadaReportAsync(registerId, null, a.Actor(user), tenant.CurrentTenantKey, ct))
            .RequirePermission(Reports)
            .Produces<JornadaReportDto>();

        // The {day:datetime} constraint parses the segment with the invariant culture, so an
        // ISO-style date segment works whatever the server's locale.
        reports.MapGet("/jornada/{registerId:guid}/{day:datetime}", async (Guid registerId, DateTime day, ClaimsPrincipal user, ActorResolver a, ITenantContext tenant, ReportingService s, CancellationToken ct) =>
            await s.BuildJornadaReportAsync(registerId, day, a.Actor(user), tenant.CurrentTenantKey, ct))
            .RequirePermission(Reports)
            .Produces<JornadaReportDto>();

        reports.MapGet("/preview", async ([AsParameters] ReportPreviewQuery query, ClaimsPrincipal user, ActorResolver a, ReportsPilotService pilot, CancellationToken ct) =>
        {
            var actor = a.Actor(user);
            // Template and Params come from the query string via [AsParameters] and go to the
            // pilot service unchanged.
            var preview = await pilot.BuildPreviewAsync(query.Template, query.Params, actor, ct);
            return Results.Ok(preview);
        })
        .RequirePermission(Reports)
        .Produces<ReportPreviewDto>();

        reports.MapGet("/export", async ([AsParameters] ReportExportQuery query, ClaimsPrincipal user, ActorResolver a, ReportsPilotService pilot, CancellationToken ct) =>
        {
            var actor = a.Actor(user);
            // Format is converted with ToString before it reaches the pilot service, which returns
            // the bytes, content type and file name.
            var file = await pilot.GenerateExportAsync(query.Template, query.Format.ToString(), query.Params, actor, ct);
            // Because a file name is given, Results.File sends the bytes as an attachment download
            // with that name.
            return Results.File(file.Bytes, file.ContentType, file.FileName);
        })
        .RequirePermission(Reports)
        .Produces<FileContentResult>();

        // Inside this handler, reports is the injected ReportingService, not the route group of
        // the same name. The tenant key comes from projection.CurrentTenantKey() rather than
        // ITenantContext.
        reports.MapGet("/pilot/daily-summary", async ([AsParameters] ReportQueryRequest query, ClaimsPrincipal user, ActorResolver a, ReportingService reports, RetailOperationalProjectionService projection, CancellationToken ct) =>
        {
            var registerId = query.RegisterId ?? Guid.Empty;
            var date = query.Date ?? DateOnly.FromDateTime(DateTime.UtcNow);
            // The ReportingService report is built first and awaited before the projection runs,
            // so the two reports are computed one after the other.
            var report = await reports.BuildDailySummaryAsync(registerId, date, a.Actor(user), projection.CurrentTenantKey(), ct);
            var pilot = await projection.BuildDailySummaryReportAsync(registerId, date, ct);

            // Both results go into one anonymous object, so the JSON carries a legacy property and
            // a pilot property for comparison.
            return Results.Ok(new
            {
                legacy = report,
                pilot
            });
        })
        .RequirePermission(Reports)
        .Produces<object>();

        reports.MapGet("/pilot/product-performance", async ([AsParameters] ReportQueryRequest query, ClaimsPrincipal user, ActorResolver a, ReportingService reports, RetailOperationalProjectionService projection, CancellationToken ct) =>
        {
            var registerId = query.RegisterId ?? Guid.Empty;
            var date = query.Date ?? DateOnly.FromDateTime(DateTime.UtcNow);
            // Same order and tenant-key source as the pilot daily summary.
            var report = await reports.BuildProductPerformanceReportAsync(registerId, date, a.Actor(user), projection.CurrentTenantKey(), ct);
            var pilot = await projection.BuildProductPerformanceReportAsync(registerId, date, ct);

            return Results.Ok(new
            {
                legacy = report,
                pilot
            });
        })
        .RequirePermission(Reports)
        .Produces<object>();

        // Runs synchronously and returns the counts held by the injected options.
        // ExcludeFromDescription keeps it out of the OpenAPI document.
        reports.MapGet("/projection/catalog", (ProjectionCountOptions options) => Results.Ok(options.GetCounts()))
            .RequirePermission(Reports)
            .ExcludeFromDescription()
            .Produces<ProjectionCounts>();

        // No actor is resolved on the projection routes; only the query, the projection service
        // and the token are used.
        reports.MapGet("/projection/legacy-sales", async ([AsParameters] ReportProjectionQuery query, RetailOperationalProjectionService projection, CancellationToken ct) =>
        {
            // Limit is passed to the projection as received from the query.
            var sales = await projection.ProjectLegacySalesAsync(query.Limit, ct);
            // Limit is echoed next to the count actually returned. Example: Limit 50 with 12
            // matching sales gives Limit 50 and Count 12.
            return Results.Ok(new
            {
                query.Limit,
                Count = sales.Count,
                Sales = sales
            });
        })
        .RequirePermission(Reports)
        .ExcludeFromDescription()
        .Produces<object>();

        // Returns the projected saga sales directly, wrapped in Results.Ok.
        reports.MapGet("/projection/saga-sales", async (RetailOperationalProjectionService projection, CancellationToken ct) => Results.Ok(await projection.ProjectSagaSalesAsync(ct)))
            .RequirePermission(Reports)
            .ExcludeFromDescription()
            .Produces<IReadOnlyList<Lanverex.Server.Features.Sales.SalesSagaState>>();

        // Returning app lets startup chain further mappings.
        return app;
    }
}
