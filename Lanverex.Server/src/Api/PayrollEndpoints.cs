/*
 * Maps the payroll HTTP API under one authorized route group and hands each request to the
 * application layer. Every handler turns the signed-in user into an application actor through the
 * shared Actor helper, then calls PayrollService, or PayrollElectronicService for the electronic
 * routes, with that actor, the route or query values, any JSON body and the request's cancellation
 * token. Service results are returned as JSON, as NoContent for commands with no result, or as
 * file downloads for PDF, plain-text and XML content.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Lanverex.Application.Payroll;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

/// <summary>Endpoints de nómina (motor v1): config por entidad, novedades y previsualización/aprobación.</summary>
public static class PayrollEndpoints
{
    /// <summary>
    /// Registers every payroll route on the given builder and returns that same builder, not the
    /// group, so the caller can keep chaining registrations at the level it started from.
    /// </summary>
    public static IEndpointRouteBuilder MapPayrollApi(this IEndpointRouteBuilder app)
    {
        // Every route below inherits the prefix and the default authorization policy from this
        // group, so an unauthenticated request is rejected before any handler runs or any actor is
        // resolved.
        var g = app.MapGroup("api/v1/payroll").RequireAuthorization();

        // GET and PUT share the same path and differ only by verb; the PUT body is bound from JSON
        // into the DTO before the handler runs.
        g.MapGet("settings", async (ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.GetSettingsAsync(await Actor(user, actors, ct), ct));
        g.MapPut("settings", async (PayrollSettingsDto r, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.SaveSettingsAsync(await Actor(user, actors, ct), r, ct));

        g.MapGet("years", async (ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.GetYearsAsync(await Actor(user, actors, ct), ct));
        g.MapPut("years", async (PayrollYearDto r, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.SaveYearAsync(await Actor(user, actors, ct), r, ct));

        g.MapGet("entities", async (ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.GetEntitiesAsync(await Actor(user, actors, ct), ct));
        // POST creates and PUT updates through the same service method: a null id means a new
        // entity, while the route's guid selects the one to overwrite.
        g.MapPost("entities", async (SaveSocialSecurityEntityRequest r, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.SaveEntityAsync(await Actor(user, actors, ct), null, r, ct));
        // The guid constraint means a segment that does not parse as a Guid never matches this
        // route, so the service never sees a malformed id.
        g.MapPut("entities/{id:guid}", async (Guid id, SaveSocialSecurityEntityRequest r, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.SaveEntityAsync(await Actor(user, actors, ct), id, r, ct));

        // Both query values are optional; when retired is absent it becomes false, and search is
        // passed through unchanged, possibly as null.
        g.MapGet("employees", async (bool? retired, string? search, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.GetEmployeesAsync(await Actor(user, actors, ct), retired ?? false, search, ct));
        g.MapPost("employees", async (SaveEmployeeRequest r, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.SaveEmployeeAsync(await Actor(user, actors, ct), null, r, ct));
        g.MapPut("employees/{id:guid}", async (Guid id, SaveEmployeeRequest r, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.SaveEmployeeAsync(await Actor(user, actors, ct), id, r, ct));
        // Preview and approval take the same request shape and differ only by path, so a client
        // can show the computed termination and then post the identical body to commit it.
        g.MapPost("employees/{id:guid}/termination/preview", async (Guid id, TerminationRequest r, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.PreviewTerminationAsync(await Actor(user, actors, ct), id, r, ct));
        g.MapPost("employees/{id:guid}/termination", async (Guid id, TerminationRequest r, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.ApproveTerminationAsync(await Actor(user, actors, ct), id, r, ct));
        g.MapPost("employees/{id:guid}/suppress-personal-data", async (Guid id, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.SuppressEmployeeDataAsync(await Actor(user, actors, ct), id, ct));

        g.MapGet("vacations", async (ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.GetVacationBalancesAsync(await Actor(user, actors, ct), ct));

        // Year, month and half are non-nullable, so a request that omits any of them fails binding
        // and never reaches the service.
        g.MapGet("novelties", async (int year, int month, int half, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.GetNoveltiesAsync(await Actor(user, actors, ct), year, month, half, ct));
        g.MapPost("novelties", async (SaveNoveltyRequest r, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.SaveNoveltyAsync(await Actor(user, actors, ct), null, r, ct));
        g.MapPut("novelties/{id:guid}", async (Guid id, SaveNoveltyRequest r, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.SaveNoveltyAsync(await Actor(user, actors, ct), id, r, ct));
        // The service call yields no value, so the handler declares Task<IResult> and answers with
        // 204 after the delete completes; an exception from the service skips that response.
        g.MapDelete("novelties/{id:guid}", async Task<IResult> (Guid id, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
        {
            await s.DeleteNoveltyAsync(await Actor(user, actors, ct), id, ct);
            return Results.NoContent();
        });

        // Same request type as run approval below: preview computes the period without persisting,
        // and posting the same body to runs approves it.
        g.MapPost("preview", async (PayrollPeriodRequest r, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.PreviewAsync(await Actor(user, actors, ct), r, ct));
        g.MapPost("runs", async (PayrollPeriodRequest r, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.ApproveAsync(await Actor(user, actors, ct), r, ct));
        // A missing year arrives as null and is passed to the service as is.
        g.MapGet("runs", async (int? year, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.GetRunsAsync(await Actor(user, actors, ct), year, ct));
        g.MapGet("runs/{id:guid}", async (Guid id, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.GetRunAsync(await Actor(user, actors, ct), id, ct));
        // Voiding a run and voiding a payment use separate paths, runs and payments, because each
        // takes the id of a different record.
        g.MapPost("runs/{id:guid}/void", async Task<IResult> (Guid id, VoidPayrollRequest r, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
        {
            await s.VoidRunAsync(await Actor(user, actors, ct), id, r, ct);
            return Results.NoContent();
        });
        g.MapPost("runs/{id:guid}/pay", async (Guid id, PayPayrollRequest r, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.PayAsync(await Actor(user, actors, ct), id, r, ct));
        g.MapPost("payments/{id:guid}/void", async Task<IResult> (Guid id, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
        {
            await s.VoidPaymentAsync(await Actor(user, actors, ct), id, ct);
            return Results.NoContent();
        });
        // The service returns the PDF content and the handler wraps it as a download with a fixed
        // file name, so every payslip is offered under the same name regardless of employee or
        // period.
        g.MapGet("runs/{id:guid}/lines/{lineId:guid}/payslip.pdf", async (Guid id, Guid lineId, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
        {
            var pdf = await s.PayslipPdfAsync(await Actor(user, actors, ct), id, lineId, ct);
            return Results.File(pdf, "application/pdf", "desprendible.pdf");
        });
        // Unlike the PDF route, whatever the print method returns is sent as is by the framework.
        g.MapGet("runs/{id:guid}/lines/{lineId:guid}/payslip/print", async (Guid id, Guid lineId, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.PayslipPrintAsync(await Actor(user, actors, ct), id, lineId, ct));
        g.MapPost("runs/{id:guid}/lines/{lineId:guid}/payslip/email", async Task<IResult> (Guid id, Guid lineId, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
        {
            await s.EmailPayslipAsync(await Actor(user, actors, ct), id, lineId, ct);
            return Results.NoContent();
        });

        g.MapGet("social-security", async (int year, int month, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
            await s.GetSocialSecurityAsync(await Actor(user, actors, ct), year, month, ct));
        // The download name embeds the period with the month padded to two digits, so month 3
        // becomes "03" in the file name.
        g.MapGet("social-security/pila", async (int year, int month, ClaimsPrincipal user, ActorResolver actors, PayrollService s, CancellationToken ct) =>
        {
            var file = await s.PilaFileAsync(await Actor(user, actors, ct), year, month, ct);
            return Results.File(file, "text/plain", $"planilla-{year}-{month:00}.txt");
        });

        // Electronic payroll routes bind PayrollElectronicService instead of PayrollService but
        // resolve the actor the same way.
        g.MapGet("electronic/status", async (ClaimsPrincipal user, ActorResolver actors, PayrollElectronicService s, CancellationToken ct) =>
            await s.GetStatusAsync(await Actor(user, actors, ct), ct));
        g.MapGet("electronic", async (int year, int month, ClaimsPrincipal user, ActorResolver actors, PayrollElectronicService s, CancellationToken ct) =>
            await s.GetDocumentsAsync(await Actor(user, actors, ct), year, month, ct));
        g.MapPost("electronic/generate", async (PayrollMonthRequest r, ClaimsPrincipal user, ActorResolver actors, PayrollElectronicService s, CancellationToken ct) =>
            await s.GenerateAsync(await Actor(user, actors, ct), r, ct));
        g.MapPost("electronic/{id:guid}/retry", async (Guid id, ClaimsPrincipal user, ActorResolver actors, PayrollElectronicService s, CancellationToken ct) =>
            await s.RetryAsync(await Actor(user, actors, ct), id, ct));
        g.MapPost("electronic/{id:guid}/adjust", async (Guid id, PayrollAdjustRequest r, ClaimsPrincipal user, ActorResolver actors, PayrollElectronicService s, CancellationToken ct) =>
            await s.AdjustAsync(await Actor(user, actors, ct), id, r, ct));
        // The XML content is served with a fixed download name, independent of the document id.
        g.MapGet("electronic/{id:guid}/xml", async (Guid id, ClaimsPrincipal user, ActorResolver actors, PayrollElectronicService s, CancellationToken ct) =>
        {
            var xml = await s.DownloadXmlAsync(await Actor(user, actors, ct), id, ct);
            return Results.File(xml, "application/xml", "nomina.xml");
        });

        return app;
    }

    /// <summary>
    /// Single point where the claims principal is turned into an application actor; each handler
    /// awaits it before calling the service, so resolution happens once per request.
    /// </summary>
    internal static Task<Lanverex.Application.Actor> Actor(ClaimsPrincipal user, ActorResolver actors, CancellationToken ct) => actors.ResolveAsync(user, ct);
}
