/*
 * Exposes payroll HTTP routes for employees, vacation balances, novelties and social-security
 * entities. Every handler first turns the signed-in user into an actor through ActorResolver, then
 * hands that actor and the request data to PayrollService, then maps the result to a DTO. Employee
 * bodies are copied into entities by PayrollEndpointExtensions, while novelties are built inline.
 * Each route requires one named permission.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Lanverex.Application.Payroll;
using Lanverex.Contracts;
using Lanverex.Domain.Branches;
using Lanverex.Domain.Common;
using Lanverex.Domain.Payroll;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class PayrollEndpoints
{
    /// <summary>
    /// Registers all routes on the given builder and returns that same builder so further mapping
    /// calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapPayrollEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/payroll/employees", async Task<IReadOnlyList<EmployeeDto>> (
            bool? retired,
            string? search,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            PayrollService s,
            CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct);
            // A missing retired query value becomes false, so the service receives a definite flag
            // and the search text passes through unchanged, possibly null.
            var list = await s.GetEmployeesAsync(actor, retired ?? false, search, ct);
            return list.Select(x => x.ToDto()).ToList();
        }).RequireAuthorization(Lanverex.Domain.Auth.Permissions.EmployeeRecordsManage);
        app.MapPost("/api/payroll/employees", async (
            SaveEmployeeRequest r,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            PayrollService s,
            CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct);
            // The request Id is copied as sent, with no replacement when it is Guid.Empty, unlike
            // the novelty route below.
            var employee = PayrollEndpointExtensions.ToEntity(r);
            var saved = await s.SaveEmployeeAsync(actor, employee, ct);
            return saved.ToDto();
        }).RequireAuthorization(Lanverex.Domain.Auth.Permissions.EmployeeRecordsManage);

        app.MapPatch("/api/payroll/employees/{id:guid}/branch", async (
            Guid id,
            UpdateEmployeeBranchRequest request,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors,
            PayrollService payroll,
            IBranchCatalog branchCatalog,
            CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            // The employee is loaded first so the branch update works on the stored entity, and
            // the company id passed next comes from the user's claims rather than from the request
            // body.
            var employee = await payroll.GetEmployeeAsync(actor, id, ct);
            var updated = await payroll.UpdateEmployeeBranchAsync(actor, user.GetCompanyId(), employee, request.BranchId, branchCatalog, ct);
            return Results.Ok(updated.ToDto());
        }).RequireAuthorization(Lanverex.Domain.Auth.Permissions.EmployeeRecordsManage);
        app.MapGet("/api/payroll/vacation-balances", async Task<IReadOnlyList<VacationBalanceDto>> (
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            PayrollService s,
            CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct);
            // Retired employees are included here, so the balance list covers everyone the service
            // returns for this actor.
            var employees = await s.GetEmployeesAsync(actor, includeRetired: true, search: null, ct);
            // Each balance comes only from that employee's HireDate, DueDate and
            // VacationDeviceDate, and the results stay in the same order as the employee list.
            return employees.Select(x => VacationBalanceCalculator.Current.Calculate(x.HireDate, x.DueDate, x.VacationDeviceDate)).ToList();
        }).RequireAuthorization(Lanverex.Domain.Auth.Permissions.EmployeeRecordsManage);
        app.MapPost("/api/payroll/novelties", async (
            SaveNoveltyRequest r,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            PayrollService s,
            CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct);
            var entity = new Novelty
            {
                Id = r.Id == Guid.Empty ? Guid.NewGuid() : r.Id,
                EmployeeId = r.EmployeeId,
                Type = r.Type,
                StartDate = r.StartDate,
                EndDate = r.EndDate,
                Days = r.Days
            };
            var saved = await s.RecordNoveltyAsync(actor, entity, ct);
            return saved.ToDto();
        }).RequireAuthorization(Lanverex.Domain.Auth.Permissions.VacationAdjust);

        app.MapPost("/api/payroll/social-security", async (
            SaveSocialSecurityEntityRequest r,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            PayrollService s,
            CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct);
            var saved = await s.SaveSocialSecurityEntityAsync(actor, r.ToEntity(), ct);
            return saved.ToDto();
        }).RequireAuthorization(Lanverex.Domain.Auth.Permissions.PayrollEntitiesManage);
        return app;
    }
}

public static class PayrollEndpointExtensions
{
    /// <summary>
    /// Copies the request into a new Employee field by field with no checks or defaults, so
    /// CompanyId and BranchId are whatever the body carries and any new request field must be added
    /// here by hand.
    /// </summary>
    public static Employee ToEntity(SaveEmployeeRequest request) => new()
    {
        Id = request.Id,
        CompanyId = request.CompanyId,
        BranchId = request.BranchId,
        AreaId = request.AreaId,
        Cedula = request.Cedula,
        FirstName = request.FirstName,
        LastName = request.LastName,
        Code = request.Code,
        X = request.X,
        Y = request.Y,
        Digest = request.Digest,
        JobTitle = request.JobTitle,
        HireDate = request.HireDate,
        StartDate = request.StartDate,
        IsActive = request.IsActive,
        DocumentType = request.DocumentType,
        Sex = request.Sex,
        Nationality = request.Nationality,
        MaritalStatus = request.MaritalStatus,
        Blood = request.Blood,
        BirthDate = request.BirthDate,
        BirthDay = request.BirthDay,
        BirthMonth = request.BirthMonth,
        BirthYear = request.BirthYear,
        BirthCityCode = request.BirthCityCode,
        ResidenceCityCode = request.ResidenceCityCode,
        Neighborhood = request.Neighborhood,
        HomePhone = request.HomePhone,
        Email = request.Email,
        AddressStreet1 = request.AddressStreet1,
        AddressStreet2 = request.AddressStreet2,
        AddressNumber = request.AddressNumber,
        BankAccountNumber = request.BankAccountNumber,
        AccountTypeId = request.AccountTypeId,
        SocialSecurityEntityType = request.SocialSecurityEntityType,
        SocialSecurityEntityId = request.SocialSecurityEntityId,
        SalaryCurrencyId = request.SalaryCurrencyId,
        BaseSalary = request.BaseSalary,
        SalaryLastUpdated = request.SalaryLastUpdated,
        VacationDeviceDate = request.VacationDeviceDate,
        IncomeAccumulationMethod = request.IncomeAccumulationMethod,
        DueDate = request.DueDate,
        DevengadoPacto = request.DevengadoPacto
    };
}
