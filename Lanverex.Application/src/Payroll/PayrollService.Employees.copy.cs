// Second SaveEntityAsync, moved out of PayrollService.cs and left out of the build: the one built
// stands in PayrollService.Employees.cs (the SocialSecurityEntity constructor and Update it calls are Domain's).
using Lanverex.Contracts;
using Lanverex.Domain.Common;
using Lanverex.Domain.Payroll;

namespace Lanverex.Application.Payroll;

public sealed partial class PayrollService
{
    public async Task<SocialSecurityEntityDto> SaveEntityAsync(Actor actor, Guid? id,
        SaveSocialSecurityEntityRequest r, CancellationToken ct = default)
    {
        // Begin is called with the payroll.settings key before any lookup, and EnsureSetupAsync is
        // awaited before the entity is read.
        Begin(actor, "payroll.settings");
        await EnsureSetupAsync(ct);
        SocialSecurityEntity? entity = id.HasValue
            ? await _data.FirstOrDefaultAsync(_data.Query<SocialSecurityEntity>().Where(e => e.Id == id.Value), ct)
            : null;
        // An id that matches no row is refused here; without this check the null entity below
        // would make the call insert a new entity instead of editing one.
        if (id.HasValue && entity == null)
        {
            throw AppException.NotFound("entity.not_found", "Entidad no encontrada.");
        }

        // Constructor, Update and SetActive all run inside this try, so a domain rule broken by
        // any of them comes out as a Validation AppException that keeps the domain code and
        // message for the client.
        try
        {
            if (entity == null)
            {
                // A new entity takes IsActive in its constructor; an existing one gets it through
                // SetActive after Update, so both paths end with the requested active flag.
                entity = new SocialSecurityEntity(r.Kind, r.Name, r.Nit, r.PilaCode, r.IsActive);
                _data.Add(entity);
            }
            else
            {
                entity.Update(r.Kind, r.Name, r.Nit, r.PilaCode);
                entity.SetActive(r.IsActive);
            }
        }
        catch (DomainException ex)
        {
            throw new AppException(AppErrorKind.Validation, ex.Code, ex.Message);
        }

        // This point is reached only when no refusal was thrown above; the audit detail is the
        // entity kind followed by its name.
        Audit(actor, "payroll.entity", $"{r.Kind} {r.Name}");
        await _uow.SaveChangesAsync(ct);
        return ToDto(entity);
    }
}

// Second SaveEmployeeAsync, moved out of PayrollService.cs (built: PayrollService.Employees.cs).
public sealed partial class PayrollService
{
    /// <summary>
    /// Creates an employee when id is null, or edits the stored one, then returns it as a DTO.
    /// </summary>
    public async Task<EmployeeDto> SaveEmployeeAsync(Actor actor, Guid? id, SaveEmployeeRequest r,
        CancellationToken ct = default)
    {
        Begin(actor, "payroll.employees");
        await EnsureSetupAsync(ct);
        Employee? employee = id.HasValue
            ? await _data.FirstOrDefaultAsync(_data.Query<Employee>().Where(e => e.Id == id.Value), ct)
            : null;
        if (id.HasValue && employee == null)
        {
            throw AppException.NotFound("employee.not_found", "Empleado no encontrado.");
        }

        // A linked user id must name an existing user, and it is checked before the employee is
        // touched, so a bad id refuses without partial changes.
        if (r.UserId.HasValue && !await _data.AnyAsync(_data.Query<User>().Where(u => u.Id == r.UserId.Value), ct))
        {
            throw AppException.Validation("user_id.invalid", "El usuario no existe.");
        }

        EmployeeLogin login;
        try
        {
            if (employee == null)
            {
                // HireDate and Contract are passed only on creation; UpdateData takes neither, so
                // later saves keep the first hire date and contract kind.
                employee = new Employee(r.DocumentType, r.DocumentNumber, r.FirstName, r.LastName, r.Position,
                    r.HireDate, r.Contract, r.ContractEnd, r.Frequency, r.Salary, r.IntegralSalary);
                _data.Add(employee);
            }
            else
            {
                employee.UpdateData(r.DocumentType, r.DocumentNumber, r.FirstName, r.LastName, r.Position,
                    r.ContractEnd, r.Frequency, r.Salary, r.IntegralSalary);
            }

            // These four updates run for new and existing employees alike, so both paths end with
            // the same contact, affiliation, risk and payment values.
            employee.UpdateContact(r.Email, r.Phone, r.Address, r.TownCode);
            employee.UpdateAffiliations(r.EpsId, r.PensionFundId, r.SeveranceFundId);
            employee.UpdateRisk(r.RiskClass, r.HighRiskPension);
            employee.UpdateCondition(r.Pensioner, r.PayMethod, r.Bank, r.AccountType, r.AccountNumber, r.HasDependents,
                r.PrepaidHealth, r.HousingInterest, r.VoluntaryContribution);

            // SyncLoginAsync sits inside the try, so its DomainException is turned into a
            // Validation error like the rest.
            login = await SyncLoginAsync(actor, employee, r.Login, ct);
        }
        catch (DomainException ex)
        {
            throw new AppException(AppErrorKind.Validation, ex.Code, ex.Message);
        }

        Audit(actor, "payroll.employee", $"{employee.FullName} ({employee.DocumentNumber})");
        await _uow.SaveChangesAsync(ct);
        // The DTO is built with an empty list and the current minimum from CurrentMinimumAsync.
        return ToDto(employee, [], await CurrentMinimumAsync(ct));
    }
}
