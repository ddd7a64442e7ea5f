/*
 * Maps routes that save a reservation, change its status and report tips onto
 * RestaurantAdminService. Each handler reads the caller's operator id and actor from the claims
 * principal through ActorResolver, passes the operator id through Key, and forwards the request
 * with the cancellation token.
 */
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Configuration;
using Lanverex.Application.Restaurant;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Lanverex.Server.Configuration;
using Lanverex.Server.Services;

namespace Lanverex.Server.Endpoints;

public static partial class RestaurantEndpoints
{
    public static void MapRestaurantEndpoints(this WebApplication app, IConfiguration config)
    {
        // The id from the URL replaces any Id in the body, because the request is copied with Id
        // set before saving.
        app.MapPut("/api/reservations/{id:guid}", async (
            Guid id,
            SaveReservationRequest r,
            ClaimsPrincipal u,
            ActorResolver a,
            RestaurantAdminService s,
            CancellationToken ct) => await s.SaveReservationAsync(Key(a.GetOperatorId(u)), r with { Id = id }, a.GetActor(u), ct));

        // The int route constraint rejects a status segment that is not a number before the
        // handler runs.
        app.MapPut("/api/reservations/{id:guid}/status/{status:int}", async (
            Guid id,
            int status,
            ClaimsPrincipal u,
            ActorResolver a,
            RestaurantAdminService s,
            CancellationToken ct) => await s.SetReservationStatusAsync(Key(a.GetOperatorId(u)), id, (RestaurantReservationStatus)status, a.GetActor(u), ct));

        // When the query omits to, it stays default and the report covers the single day given by
        // from, so from alone gives a one-day range.
        app.MapGet("/api/reports/tips", async (
            DateOnly from,
            DateOnly to,
            ClaimsPrincipal u,
            ActorResolver a,
            RestaurantAdminService s,
            CancellationToken ct) => await s.GetTipReportAsync(Key(a.GetOperatorId(u)), to == default ? from : from, to == default ? from : to, a.GetActor(u), ct));
    }
}
