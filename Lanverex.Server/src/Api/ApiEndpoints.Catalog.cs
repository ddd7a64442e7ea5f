/*
 * Registers the HTTP routes for social security entities, the chart of accounts, journal entries
 * and employees on the route builder it is given. Most handlers pass the caller's tenant id, an
 * actor from ActorResolver.ForUpsert and ActorResolver.Context() to PayrollService or
 * ChartOfAccountsService. Most also run inside ErrorHandlingService.ExecuteAsync, tagged with an
 * operation name, the user id and a resource label such as "ChartOfAccounts:" plus the code. Reads
 * are gated at CaptureRole.Operator and writes at CaptureRole.AccountingAssistant. Create and
 * update call the same service method, and update first copies the route key into the request
 * body.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application;
using Lanverex.Application.Accounting;
using Lanverex.Application.Payroll;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Lanverex.Server.Observability;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;

namespace Lanverex.Server.Api;

public static partial class ApiEndpoints
{
    /// <summary>
    /// Attaches every catalog route to the given builder, so any prefix or group policy on that
    /// builder also applies to these routes.
    /// </summary>
    public static void MapCatalogEndpoints(IEndpointRouteBuilder api)
    {
        // ----------------------------------------------------------------- SocialSecurityEntity
        api.MapGet("/social-security-entities", (ErrorHandlingService ehs, ClaimsPrincipal user, ActorResolver actorResolver, PayrollService service) =>
        {
            // Listing passes false to ForUpsert, as every read here does. Only the two create
            // POSTs for social security entities and accounts, plus employee creation, pass true.
            return ehs.ExecuteAsync("ListSocialSecurityEntities", user.UserId(), "SocialSecurityEntity", () => service.ListSocialSecurityEntitiesAsync(user.GetTenantId(), actorResolver.ForUpsert(user, false), actorResolver.Context()));
        }).RequireMinimumRole(CaptureRole.Operator);

        api.MapGet("/social-security-entities/{id:guid}", (ErrorHandlingService ehs, Guid id, ClaimsPrincipal user, ActorResolver actorResolver, PayrollService service) =>
        {
            return ehs.ExecuteAsync("ReadSocialSecurityEntity", user.UserId(), "SocialSecurityEntity", async () =>
            {
                // There is no single-entity lookup here, so the handler loads the tenant's full
                // list and filters it in memory.
                var all = await service.ListSocialSecurityEntitiesAsync(user.GetTenantId(), actorResolver.ForUpsert(user, false), actorResolver.Context());
                // With an empty list or an unknown id, row is null and the handler returns 404. If
                // ids were duplicated, the first match would win.
                var row = all.FirstOrDefault(e => e.Id == id);
                return row is null ? Results.NotFound() : Results.Ok(row);
            });
        }).RequireMinimumRole(CaptureRole.Operator);

        api.MapPost("/social-security-entities", (ErrorHandlingService ehs, SaveSocialSecurityEntityRequest request, ClaimsPrincipal user, ActorResolver actorResolver, PayrollService service) =>
        {
            // The resource label is built from request.Id in the body, because this route has no
            // id segment.
            return ehs.ExecuteAsync("CreateSocialSecurityEntity", user.UserId(), "SocialSecurityEntity:" + request.Id, () => service.CreateSocialSecurityEntityAsync(user.GetTenantId(), actorResolver.ForUpsert(user, true), request, actorResolver.Context()));
        }).RequireMinimumRole(CaptureRole.AccountingAssistant).Accepts<SaveSocialSecurityEntityRequest>(Consumes.Json).Produces<SocialSecurityEntityDto>();

        // Unlike the POST, this handler returns the service task directly, without the
        // ExecuteAsync wrapper or its operation label.
        api.MapPut("/social-security-entities/{id:guid}", (Guid id, SaveSocialSecurityEntityRequest r, ClaimsPrincipal user, ActorResolver actorResolver, PayrollService service, CancellationToken ct) =>
        {
            // The route id overwrites any Id in the body. A PUT to /social-security-entities/{A}
            // with body Id B therefore acts on A.
            r.Id = id;
            // Update reuses the create method. It differs from the POST only in passing false
            // instead of true to ForUpsert.
            return service.CreateSocialSecurityEntityAsync(user.GetTenantId(), actorResolver.ForUpsert(user, false), r, actorResolver.Context());
        }).RequireMinimumRole(CaptureRole.AccountingAssistant).Accepts<SaveSocialSecurityEntityRequest>(Consumes.Json).Produces<SocialSecurityEntityDto>();

        api.MapPost("/social-security-entities/{id:guid}/toggle-active", (ErrorHandlingService ehs, Guid id, [FromQuery] bool active, ClaimsPrincipal user, PayrollService service) =>
        {
            // The toggle takes the target state from the required query flag active, not from the
            // current state. It passes no actor or context to the service.
            return ehs.ExecuteAsync("ToggleSocialSecurityEntity", user.UserId(), "SocialSecurityEntity:" + id, () => service.ToggleSocialSecurityEntityActiveAsync(user.GetTenantId(), id, active));
        }).RequireMinimumRole(CaptureRole.AccountingAssistant);

        // ----------------------------------------------------------------- ChartOfAccounts
        api.MapGet("/fiscal/accounts", (ErrorHandlingService ehs, [FromQuery] bool? onlyLeaf, [FromQuery] string? search, ClaimsPrincipal user, ActorResolver actorResolver, ChartOfAccountsService service) =>
        {
            // Both onlyLeaf and search are optional query values, and they are forwarded as null
            // when they are absent.
            return ehs.ExecuteAsync("ListChartOfAccounts", user.UserId(), "ChartOfAccounts", () => service.ListAccountsAsync(user.GetTenantId(), actorResolver.ForUpsert(user, false), actorResolver.Context(), onlyLeaf, search));
        }).RequireMinimumRole(CaptureRole.Operator);

        // The code segment has no route constraint, so any string reaches GetAccountByCodeAsync.
        api.MapGet("/fiscal/accounts/{code}", (ErrorHandlingService ehs, string code, ClaimsPrincipal user, ActorResolver actorResolver, ChartOfAccountsService service) =>
        {
            return ehs.ExecuteAsync("ReadChartOfAccounts", user.UserId(), "ChartOfAccounts:" + code, async () =>
            {
                var account = await service.GetAccountByCodeAsync(user.GetTenantId(), actorResolver.ForUpsert(user, false), actorResolver.Context(), code);
                // A null result from the service becomes 404, and anything else is wrapped in 200
                // OK.
                return account is null ? Results.NotFound() : Results.Ok(account);
            });
        }).RequireMinimumRole(CaptureRole.Operator);

        api.MapPost("/fiscal/accounts", (ErrorHandlingService ehs, SaveChartOfAccountsRequest request, ClaimsPrincipal user, ActorResolver actorResolver, ChartOfAccountsService service) =>
        {
            // The resource label uses request.Code from the body, because the create route carries
            // no code.
            return ehs.ExecuteAsync("CreateChartOfAccounts", user.UserId(), "ChartOfAccounts:" + request.Code, () => service.CreateAccountAsync(user.GetTenantId(), actorResolver.ForUpsert(user, true), actorResolver.Context(), request));
        }).RequireMinimumRole(CaptureRole.AccountingAssistant).Accepts<SaveChartOfAccountsRequest>(Consumes.Json).Produces<ChartOfAccountsDto>();

        api.MapPut("/fiscal/accounts/{code}", (ErrorHandlingService ehs, string code, SaveChartOfAccountsRequest r, ClaimsPrincipal user, ActorResolver actorResolver, ChartOfAccountsService service) =>
        {
            return ehs.ExecuteAsync("UpdateChartOfAccounts", user.UserId(), "ChartOfAccounts:" + code, () =>
            {
                // The assignment happens inside the wrapped delegate, so the route code wins over
                // the body. PUT /fiscal/accounts/1105 with body Code "9999" saves under "1105".
                r.Code = code;
                // Update goes through CreateAccountAsync with ForUpsert false, the same path that
                // create uses with true.
                return service.CreateAccountAsync(user.GetTenantId(), actorResolver.ForUpsert(user, false), actorResolver.Context(), r);
            });
        }).RequireMinimumRole(CaptureRole.AccountingAssistant).Accepts<SaveChartOfAccountsRequest>(Consumes.Json).Produces<ChartOfAccountsDto>();

        api.MapPost("/fiscal/accounts/{code}/toggle", (ErrorHandlingService ehs, string code, ClaimsPrincipal user, ActorResolver actorResolver, ChartOfAccountsService service) =>
        {
            // The toggle has no target-state parameter, so which state results is decided inside
            // ToggleAccountActiveAsync. The route declares a 200 response.
            return ehs.ExecuteAsync("ToggleChartOfAccounts", user.UserId(), "ChartOfAccounts:" + code, () => service.ToggleAccountActiveAsync(user.GetTenantId(), actorResolver.ForUpsert(user, false), actorResolver.Context(), code));
        }).RequireMinimumRole(CaptureRole.AccountingAssistant).Produces(200);

        // ----------------------------------------------------------------- JournalEntry
        api.MapGet("/fiscal/journal-entries", ([FromQuery] DateOnly? from, [FromQuery] DateOnly? to, [FromQuery] string? voucher, [FromQuery] string? account, [FromQuery] string? thirdParty, [FromQuery] Guid? branchId, ClaimsPrincipal user, ActorResolver actorResolver, ChartOfAccountsService service, CancellationToken ct) =>
        {
            // Every filter is an optional query value, and absent ones go through as null. This
            // route returns the service task directly, without the ExecuteAsync wrapper.
            return service.ListJournalEntriesAsync(user.GetTenantId(), actorResolver.ForUpsert(user, false), actorResolver.Context(), from, to, voucher, account, thirdParty, branchId);
        }).RequireMinimumRole(CaptureRole.Operator);

        api.MapGet("/fiscal/journal-entries/{voucher}", (ErrorHandlingService ehs, string voucher, ClaimsPrincipal user, ActorResolver actorResolver, ChartOfAccountsService service) =>
        {
            // Reading one voucher reuses the list call with only the named voucher argument set,
            // so the response is the list result and not a single item or 404.
            return ehs.ExecuteAsync("ReadJournalEntry", user.UserId(), "JournalEntry:" + voucher, () => service.ListJournalEntriesAsync(user.GetTenantId(), actorResolver.ForUpsert(user, false), actorResolver.Context(), voucher: voucher));
        }).RequireMinimumRole(CaptureRole.Operator);

        // ----------------------------------------------------------------- EmployeeProfile
        api.MapGet("/employees", ([FromQuery] bool? retired, [FromQuery] string? search, ClaimsPrincipal user, ActorResolver actorResolver, PayrollService service, CancellationToken ct) =>
        {
            // The retired and search filters are optional and go to the service as null when
            // omitted. There is no ExecuteAsync wrapper here.
            return service.ListEmployeesAsync(user.GetTenantId(), actorResolver.ForUpsert(user, false), actorResolver.Context(), retired, search);
        }).RequireMinimumRole(CaptureRole.Operator);

        api.MapPost("/employees", (SaveEmployeeRequest r, ClaimsPrincipal user, ActorResolver actorResolver, PayrollService service, CancellationToken ct) =>
        {
            // Employee creation passes true to ForUpsert, like the other create routes, and is not
            // wrapped by ErrorHandlingService.
            return service.CreateEmployeeAsync(user.GetTenantId(), actorResolver.ForUpsert(user, true), actorResolver.Context(), r);
        }).RequireMinimumRole(CaptureRole.AccountingAssistant).Accepts<SaveEmployeeRequest>(Consumes.Json).Produces<EmployeeDto>();

        // NextEmployeeCode is a side-effecting endpoint: it increments ConsecutiveCounter.
        api.MapPost("/employees/next-code", (ErrorHandlingService ehs, ClaimsPrincipal user, ActorResolver actorResolver, PayrollService service) =>
        {
            // This call passes only the tenant and actor, with no ActorResolver.Context(), unlike
            // the other service calls in this file.
            return ehs.ExecuteAsync("NextEmployeeCode", user.UserId(), "Employee", () => service.NextEmployeeCodeAsync(user.GetTenantId(), actorResolver.ForUpsert(user, false)));
        }).RequireMinimumRole(CaptureRole.AccountingAssistant);
    }
}
