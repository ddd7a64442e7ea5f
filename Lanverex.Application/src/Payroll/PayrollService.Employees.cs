/*
 * Covers three payroll operations: reading payments with their employee names, saving an employee
 * with their recurring items, and saving a social security entity. They share the data gateway
 * `_data`, unit of work `_uow` and clock. Each save follows the same order: `Begin` with the actor
 * and area, change or add entities, audit where needed, then `SaveChangesAsync`. Domain exceptions
 * from entity methods are turned into validation `AppException`s.
 */
using System.Linq;
using Microsoft.Extensions.Options;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Fiscal;
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Payroll;

namespace Lanverex.Application.Payroll;

/// <summary>MÓDULO DE NÓMINA — servicio de aplicación.</summary>
public sealed partial class PayrollService
{
	/// <summary>Lee los pagos indicados, les añade el nombre del empleado y los devuelve ordenados
	/// por número.</summary>
	public async Task<IReadOnlyList<PayrollPaymentDto>> GetPaymentsByIdsAsync(
		IReadOnlyList<Guid> ids, CancellationToken ct)
	{
		// Ids that match no payment are skipped, so the list may be shorter than `ids`.
		var payments = await _data.ListAsync(_data.Query<PayrollPayment>()
			.Where(p => ids.Contains(p.Id)), ct);

		var employeeIds = payments.Select(p => p.EmployeeId).ToList();
		// Employee names are loaded in a single query, keyed by employee id, instead of one query
		// per payment.
		var names = (await _data.ListAsync(_data.Query<Employee>().Where(e => employeeIds.Contains(e.Id)), ct))
			.ToDictionary(e => e.Id, e => e.FullName);

		// A payment whose employee is not found gets a null name, which `ToDto` turns into an
		// empty string.
		return payments
			.OrderBy(p => p.Number)
			.Select(p => { names.TryGetValue(p.EmployeeId, out var name); return ToDto(p, name); })
			.ToList();
	}

	/// <summary>
	/// The pay method is cast by number between the domain and contract enums. The payment counts
	/// as voided whenever `VoidedUtc` has a value.
	/// </summary>
	private static PayrollPaymentDto ToDto(PayrollPayment p, string? employee) => new(p.Id, p.Number, p.OccurredUtc,
		p.EmployeeId, employee ?? "", p.Amount, (Lanverex.Contracts.EmployeePayMethod)p.Method, p.Reference, p.VoidedUtc.HasValue);

	// ---------------------------------------------------- employees & tables

	public async Task<EmployeeDto> SaveEmployeeAsync(
		Actor actor, Guid? id, SaveEmployeeRequest r, CancellationToken ct = default)
	{
		Begin(actor, "payroll.employees");
		await EnsureSetupAsync(ct);
		// Picks the latest configured payroll year that is not later than the hire year or the
		// current year, whichever is later. Its minimum wage is passed to the employee's
		// constructor or `Update`. With no such year, the save stops before any change is made.
		var hireYear = await _data.FirstOrDefaultAsync(_data.Query<PayrollYear>()
			.Where(y => y.Year <= Math.Max(r.HireDate.Year, _clock.UtcNow.Year))
			.OrderByDescending(y => y.Year), ct)
			?? throw AppException.Conflict("payroll.no_year",
				"Configure primero los valores del año en Nómina › Ajustes de nómina.");
		var data = new EmployeeData(
			(int)r.DocType, r.DocumentNumber, r.FirstName, r.LastName, r.Position ?? "", r.HireDate, (ContractType)r.Contract,
			r.ContractEnd, (PayFrequency)r.Frequency, r.Salary, r.IntegralSalary, r.Email, r.Phone, r.Address,
			r.TownCode, r.EpsId, r.PensionFundId, r.SeveranceFundId, r.RiskClass, r.HighRiskPension,
			r.Pensioner, (Lanverex.Domain.Payroll.EmployeePayMethod)r.PayMethod, r.Bank, (BankAccountType?)r.AccountType, r.AccountNumber, r.HasDependents, r.PrepaidHealth, r.HousingInterest,
			r.VoluntaryContribution, r.UserId, null);
		// The employee, recurring items, consent and audit are all saved in one transaction.
		var employeeId = await _tx.RunAsync(async () =>
		{
			Employee employee;
			try
			{
				if (id is { } existing)
					(employee = await RequireEmployeeAsync(existing, ct)).Update(data, hireYear.MinimumWage);
				else
					_data.Add(employee = new Employee(data, hireYear.MinimumWage));
				// Recurrentes: alta y actualización. A request item with no Id, or an Id not among
				// this employee's items, is added as new; stored items missing from the request are
				// left as they are, and an update never changes Kind or LoanTotal.
				var existingItems = await _data.ListAsync(_data.Query<EmployeeRecurringItem>()
					.Where(i => i.EmployeeId == employee.Id), ct);
				foreach (var req in r.Recurring ?? [])
				{
					// An item matches only by id, and only among this employee's stored items.
					var item = req.Id is { } itemId ? existingItems.FirstOrDefault(i => i.Id == itemId) : null;
					if (item is null)
						_data.Add(new EmployeeRecurringItem(employee.Id, (RecurringKind)req.Kind, req.Description, req.AmountPerPeriod, req.LoanTotal));
					else
						item.Update(req.Description, req.AmountPerPeriod, req.IsActive);
				}
			}
			catch (Lanverex.Domain.Common.DomainException ex) { throw new AppException(AppErrorKind.Validation, ex.Code, ex.Message); }
			// Consent is only recorded, never cleared: a false flag leaves any earlier consent in
			// place.
			if (r.DataConsent) employee.RecordDataConsent(_clock.UtcNow);
			Audit(actor, "payroll.employee", $"{employee.FullName} ({employee.DocumentNumber})");
			await _uow.SaveChangesAsync(ct);
			return employee.Id;
		}, ct);
		// The result is read back after the transaction commits. `First` throws if the saved
		// employee is not in that list.
		var all = await GetEmployeesAsync(actor, true, null, ct);
		return all.First(e => e.Id == employeeId);
	}
	// ----------------------------------------------------------------- entidades

	public async Task<SocialSecurityEntityDto> SaveEntityAsync(
		Actor actor, Guid? id, SaveSocialSecurityEntityRequest r, CancellationToken ct)
	{
		Begin(actor, "payroll.settings");
		SocialSecurityEntity entity;
		try
		{
			// `Kind` is set only when an entity is created; `Update` leaves it unchanged.
			if (id is { } existing)
			{
				entity = await _data.FirstOrDefaultAsync(_data.Query<SocialSecurityEntity>().Where(e => e.Id == existing), ct)
					?? throw AppException.NotFound("payroll.entity", "Entidad no encontrada.");
				entity.Update(r.Name, r.Nit, r.PilaCode, r.IsActive);
			}
			else
				_data.Add(entity = new SocialSecurityEntity((SocialSecurityKind)r.Kind, r.Name, r.Nit, r.PilaCode));
		}
		catch (Lanverex.Domain.Common.DomainException ex) { throw new AppException(AppErrorKind.Validation, ex.Code, ex.Message); }

		var name = entity.Name;
		// The duplicate check runs before `SaveChangesAsync`, so a clash throws and nothing is
		// saved. It compares kind and name and excludes the entity itself, so saving an entity
		// under its own name is not a conflict.
		var duplicated = await _data.AnyAsync(_data.Query<SocialSecurityEntity>().Where(e =>
			e.Kind == entity.Kind && e.Name == name && e.Id != entity.Id), ct);
		if (duplicated)
			throw AppException.Conflict("payroll.entity_duplicate", $"Ya existe «{name}».");
		await _uow.SaveChangesAsync(ct);
		return ToDto(entity);
	}
}
