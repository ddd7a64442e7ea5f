/*
 * Saves an employee from the form request and returns its id. The request is adjusted and
 * normalized first, because the EmployeeData built from it and the later checks read those
 * adjusted values. The entity is then created or updated with the minimum wage of its hire year.
 * After that, data consent is recorded and enforced, the normalized document is checked against
 * other live employees, and recurring items are added or updated. Audit and SaveChangesAsync come
 * last, so any refusal before them saves nothing through this call.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Payroll;

namespace Lanverex.Application.Payroll;

/// <summary>Casos de uso de nómina: empleados, conceptos vigentes, liquidación, pago y finiquito.</summary>
public sealed partial class PayrollService
{
    /// <summary>Registra o actualiza un empleado. Sin la autorización de tratamiento de sus datos personales no se guarda.</summary>
    public async Task<Guid> SaveEmployeeAsync(
        Guid? id, SaveEmployeeRequest r, Actor actor, CancellationToken ct)
    {
        // Both calls run on the request before any of its fields are read below.
        ApplyMigratedExtrasFromForm(r);

        PayrollService.DataQuality.SanitizeIessEmployeeFields(r);

        // Document and Ruc go through the same Ruc normalization, so EmployeeData and the
        // duplicate check below see the normalized document.
        r.Document = DomainValidation.Ruc.Normalize(r.Document);
        r.Ruc = DomainValidation.Ruc.Normalize(r.Ruc);
        // The notes are replaced by whatever RequireDataConsentNotes returns for this consent
        // flag.
        r.DataConsentNotes = DomainValidation.RequireDataConsentNotes(r.DataConsent, r.DataConsentNotes);

        // Only on creation, a marked consent needs a version that is not blank. Because of Trim, a
        // version of "  " becomes "" with length 0 and is refused; updates skip this check.
        if (r.DataConsent && id is null && r.ConsentVersion?.Trim() is not { Length: > 0 })
            throw new AppException(AppErrorKind.Validation, "consent.version_mandatory",
                "LPDP no permite un consentimiento sin versión en el alta: el texto firmado debe quedar fechado para poder acreditarlo después.");

        if (id is not null)
        {
            // An unknown id fails here, before the hire-year lookup; the entity itself is fetched
            // again inside the try.
            await RequireEmployeeAsync(id.Value, ct);
        }

        // The minimum wage handed to the constructor or Update comes from the year returned for
        // the hire date's year.
        var hireYear = await VigenteYearAsync(r.HireDate.Year, ct);

        // Missing optional values get defaults here: Sex becomes Male, FichaCompleted becomes
        // false, ValeLimitAmount becomes 0, AdicionalType becomes None, and WasInsured and
        // HadCampingBenefits become false. Document, FirstName and LastName are passed as
        // non-null.
        var d = new EmployeeData(r.Document!, r.Category, r.CostCenter,
            r.BranchCode, r.FirstName!, r.MiddleName, r.LastName!, r.SecondLastName, r.Birthdate,
            r.MaritalStatus, r.Nationality, r.Sex ?? Sex.Male, r.PayMethod,
            r.PaymentFrequency, r.HireDate, r.TerminationDate, r.EndOfTerm, r.Objective, r.Salary,
            r.WorkSeat, r.Area, r.Position, r.Boss, r.PrimarySeat, r.AdhocFunctions,
            r.WorkFormat, r.ClosingDay, r.DecryptIn, r.Scheme,
            r.Ruc, r.BirthCountry, r.BirthCity, r.BirthStateDepartment, r.ResidenceAddress, r.ResidenceCountry, r.ResidenceCity, r.ResidenceState,
            r.SecondaryAddress, r.PhonePrimary, r.PhonePrimaryNumber, r.PhoneSecondary, r.PhoneSecondaryNumber, r.FragmentPackage, r.RetirementDocument, r.RetirementDocumentNumber,
            r.IessNumber, r.SeguroProvider,
            r.BankEntity, r.BankAccountNumber, r.BankAccountTypeCode,
            r.MedicalInsuranceClass,
            r.IdentityType, r.RegimeCode,
            r.FichaCompleted == true, r.EpsName,
            r.Extras,
            r.ValeLimitAmount.GetValueOrDefault(),
            r.ClosingSeatCode,
            r.AdicionalType ?? Domain.Common.AdicionalType.None,
            r.WasInsured.GetValueOrDefault(), r.HadCampingBenefits.GetValueOrDefault());

        Employee employee;
        try
        {
            if (id is null)
            {
                employee = new Employee(d, hireYear.MinimumWage);
                _data.Add(employee);
            }
            else
            {
                // Suprimido a pedido, tampoco cambia: ya no hay datos que
                // corregir.
                employee = await RequireEmployeeAsync(id.Value, ct);
                // A suppressed employee is refused before Update, so no field of its record
                // changes.
                if (employee.PersonalDataSuppressedUtc is not null)
                    throw AppException.Conflict("employee.suppressed",
                        "Los datos personales de este empleado se suprimieron a su pedido: la ficha ya no se modifica.");

                employee.Update(d, hireYear.MinimumWage);
            }

            // La casilla sola (sin firma cargada) ya registra la autorización.
            if (r.DataConsent) employee.RecordDataConsent(_clock.UtcNow);

            // This check follows the recording step. An employee who consented earlier passes even
            // with the box unchecked, while a new one without the box is refused. This
            // AppException is not caught by the DomainException handler below, and
            // SaveChangesAsync is never reached.
            if (employee.DataConsentUtc is null)
                throw new AppException(AppErrorKind.Validation, "employee.consent",
                    "Marque que el empleado autorizó el tratamiento de sus datos personales. Guarde la autorización firmada.");

            // Pre-check amistoso contra otro empleado vigente con el mismo documento.
            var document = employee.DocumentNumber;
            // The employee itself and soft-deleted employees are excluded, so a deleted employee's
            // document can be used again.
            if (await _data.AnyAsync(_data.Query<Employee>()
                    .Where(e => e.DocumentNumber == document && e.Id != employee.Id
                                && e.DeletedUtc == null), ct))
                throw AppException.Conflict("employee.duplicate",
                    $"Ya hay un empleado con el documento {document}.");

            // Recurrentes: alta y actualización.
            var existing = await _data.ListAsync(_data.Query<EmployeeRecurringItem>()
                .Where(i => i.EmployeeId == employee.Id), ct);
            // A null Recurring list changes nothing. Stored items missing from the request are
            // left untouched, not removed.
            foreach (var req in r.Recurring ?? [])
            {
                // Ids are matched only against this employee's own items, so a missing or foreign
                // Id adds a new item. For a new employee, existing is empty and every entry is
                // added.
                var item = req.Id is { } itemId ? existing.FirstOrDefault(i => i.Id == itemId) : null;
                if (item is null)
                {
                    _data.Add(new EmployeeRecurringItem(employee.Id,
                        req.Kind, req.Description, req.AmountPerPeriod, req.LoanTotal));
                }
                else
                {
                    item.Update(req.Description, req.AmountPerPeriod, req.IsActive);
                }
            }
        }
        catch (DomainException ex)
        {
            // Domain rule failures from any step in the try become Validation errors that keep
            // their code and message.
            throw new AppException(AppErrorKind.Validation, ex.Code, ex.Message);
        }

        // The action key separates creation from update, and the detail carries the salary
        // formatted with N0, as in 1,500,000.
        Audit(actor, id is null ? "payroll.employee_created" : "payroll.employee_updated",
            $"{employee.FullName} ({employee.DocumentNumber}), salario {employee.Salary:N0}");
        await _uow.SaveChangesAsync(ct);
        return employee.Id;
    }
}
