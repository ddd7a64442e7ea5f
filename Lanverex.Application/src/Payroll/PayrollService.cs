/*
 * Serves the payroll screens. It reads and saves employer settings and yearly wage parameters,
 * lists social security entities and employees, suppresses an employee's personal data, and lists
 * the novelties (pay events) of a pay period. Every public method first checks the payroll licence
 * and the actor's permissions through Begin or BeginRead. Most then call EnsureSetupAsync, which
 * creates the settings row and seeds defaults on first use. Writes go through domain methods whose
 * DomainException becomes an AppException, add an audit entry, and persist with one
 * SaveChangesAsync on the unit of work.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Common;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Modules;
using Lanverex.Domain.Payroll;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Payroll;

/// <summary>
/// Parametrización, personal, novedades, corridas y comprobantes de nómina.
/// </summary>
public sealed partial class PayrollService
{
    private readonly IDataStore _data;
    private readonly IUnitOfWork _uow;
    /// <summary>
    /// Used only by SuppressEmployeeDataAsync, to run the suppression, fingerprint removal and save
    /// as one unit.
    /// </summary>
    private readonly ITransactionRunner _tx;
    private readonly INumberAllocator _numbers;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    private readonly IModuleGate _modules;
    private readonly ReferenceData _reference;
    private readonly IPayslipRenderer _payslips;
    private readonly MessagingService _messaging;
    private readonly CashService _cash;

    public PayrollService(IDataStore data, IUnitOfWork uow, ITransactionRunner tx,
        INumberAllocator numbers, IAuditLog audit, IClock clock, IModuleGate modules,
        ReferenceData reference, IPayslipRenderer payslips, MessagingService messaging, CashService cash)
    {
        _data = data;
        _uow = uow;
        _tx = tx;
        _numbers = numbers;
        _audit = audit;
        _clock = clock;
        _modules = modules;
        _reference = reference;
        _payslips = payslips;
        _messaging = messaging;
        _cash = cash;
    }

    /// <summary>
    /// Throws Forbidden when the licence lacks the payroll module; both guards call it before any
    /// permission check.
    /// </summary>
    private void RequireModule()
    {
        if (!_modules.IsEnabled(ModuleKind.Payroll))
        {
            throw AppException.Forbidden("module.payroll", "La licencia no incluye el módulo de nómina.");
        }
    }

    /// <summary>
    /// Write operations demand exactly one permission, checked after the module.
    /// </summary>
    private void Begin(Actor actor, string permission)
    {
        RequireModule();
        actor.Require(permission);
    }

    /// <summary>
    /// Passes when the actor holds any listed permission. Example: ("payroll.settings",
    /// "payroll.run") with only "payroll.run" passes. If none is held, Require on the first entry
    /// produces the error, so callers must pass at least one permission.
    /// </summary>
    private void BeginRead(Actor actor, params string[] anyOf)
    {
        RequireModule();
        if (!anyOf.Any(actor.Has))
        {
            actor.Require(anyOf[0]);
        }
    }

    /// <summary>
    /// Returns an existing settings row untouched, without seeding or saving. Only when no settings
    /// exist does it create them, add the missing default years and seed entities, saving
    /// everything with a single SaveChangesAsync.
    /// </summary>
    private async Task<PayrollSettings> EnsureSetupAsync(CancellationToken ct)
    {
        PayrollSettings? existing = await _data.FirstOrDefaultAsync(_data.Query<PayrollSettings>(), ct);
        if (existing != null)
        {
            return existing;
        }

        PayrollSettings settings = new PayrollSettings();
        _data.Add(settings);

        List<PayrollYear> present = await _data.ListAsync(_data.Query<PayrollYear>(), ct);
        // Defaults are matched by year number, so a year already stored, for example 2024 with
        // custom values, is not duplicated or overwritten.
        HashSet<int> years = present.Select(y => y.Year).ToHashSet();
        foreach (PayrollYear defaults in PayrollYear.Defaults().Where(y => !years.Contains(y.Year)))
        {
            _data.Add(defaults);
        }

        // Entities are seeded all or nothing: a single existing entity skips every default.
        if (!await _data.AnyAsync(_data.Query<SocialSecurityEntity>(), ct))
        {
            foreach (SocialSecurityEntity seed in SocialSecurityEntity.Defaults())
            {
                _data.Add(seed);
            }
        }

        await _uow.SaveChangesAsync(ct);
        return settings;
    }

    /// <summary>
    /// Throws Conflict when the year's minimum wage, transport allowance and UVT are missing; the
    /// message tells the user where to add them.
    /// </summary>
    private async Task<PayrollYear> YearAsync(int year, CancellationToken ct)
    {
        PayrollYear? row = await _data.FirstOrDefaultAsync(_data.Query<PayrollYear>().Where(y => y.Year == year), ct);
        if (row == null)
        {
            throw AppException.Conflict("payroll.no_year",
                $"Faltan el salario mínimo, el auxilio de transporte y la UVT de {year}. Agréguelos en Nómina › Ajustes de nómina.");
        }

        return row;
    }

    /// <summary>
    /// Converts the UTC clock to the business time zone before taking the date, so near midnight
    /// the date follows the business's zone, not the server's.
    /// </summary>
    private async Task<DateOnly> TodayAsync(CancellationToken ct)
    {
        BusinessProfile business = await _reference.BusinessAsync(ct);
        return DateOnly.FromDateTime(_clock.ToLocal(_clock.UtcNow, business.TimeZoneId));
    }

    /// <summary>
    /// Stamps the current UTC time, the acting user and terminal; callers add it before their
    /// SaveChangesAsync.
    /// </summary>
    private void Audit(Actor actor, string action, string details)
    {
        _audit.Add(new AuditEntry(_clock.UtcNow, action, actor.UserId, null, actor.Terminal, details, null));
    }

    public async Task<PayrollSettingsDto> GetSettingsAsync(Actor actor, CancellationToken ct = default)
    {
        BeginRead(actor, "payroll.settings", "payroll.run", "payroll.employees");
        PayrollSettings settings = await EnsureSetupAsync(ct);
        return await SettingsDtoAsync(settings, ct);
    }

    /// <summary>
    /// Builds the DTO from the settings plus a provider label taken from the e-invoicing settings.
    /// </summary>
    private async Task<PayrollSettingsDto> SettingsDtoAsync(PayrollSettings s, CancellationToken ct)
    {
        EInvoiceSettings? dian = await _data.FirstOrDefaultAsync(_data.Query<EInvoiceSettings>(), ct);
        // No e-invoicing settings (null) or any provider other than the two Taxxa values yields
        // "Simulador".
        string provider = dian?.Provider switch
        {
            FiscalProvider.Taxxa => "Taxxa",
            FiscalProvider.TaxxaDemo => "Taxxa (demostración)",
            _ => "Simulador",
        };
        return new PayrollSettingsDto(
            s.ExemptFromParafiscals,
            s.SaturdayIsWorkday,
            s.ArlId,
            s.FamilyFundId,
            s.DefaultRiskClass,
            s.ElectronicEnabled,
            s.ElectronicPrefix,
            s.ElectronicNextNumber,
            s.AdjustmentPrefix,
            s.AdjustmentNextNumber,
            s.ElectronicEnvironment,
            s.TestSetId,
            provider,
            true,
            s.ArlActivityCode);
    }

    public async Task<PayrollSettingsDto> SaveSettingsAsync(Actor actor, PayrollSettingsDto r,
        CancellationToken ct = default)
    {
        Begin(actor, "payroll.settings");
        PayrollSettings s = await EnsureSetupAsync(ct);
        // Both updates share one try. If UpdateElectronic throws after UpdateEmployer succeeded,
        // the exception leaves before SaveChangesAsync, so this method saves nothing.
        try
        {
            s.UpdateEmployer(r.ExemptFromParafiscals, r.SaturdayIsWorkday, r.ArlId, r.FamilyFundId,
                r.DefaultRiskClass, r.ArlActivityCode);
            s.UpdateElectronic(r.ElectronicEnabled, r.ElectronicPrefix, r.ElectronicNextNumber,
                r.AdjustmentPrefix, r.AdjustmentNextNumber, r.ElectronicEnvironment, r.TestSetId);
        }
        catch (DomainException ex)
        {
            // Domain rule failures become Validation errors, keeping the domain code and message.
            throw new AppException(AppErrorKind.Validation, ex.Code, ex.Message);
        }

        Audit(actor, "payroll.settings",
            $"Exonerado: {(r.ExemptFromParafiscals ? "sí" : "no")}; nómina electrónica: {(r.ElectronicEnabled ? "activa" : "inactiva")}");
        await _uow.SaveChangesAsync(ct);
        // The DTO is rebuilt from the entity after saving, so the caller sees the values the
        // domain methods actually stored.
        return await SettingsDtoAsync(s, ct);
    }

    public async Task<IReadOnlyList<PayrollYearDto>> GetYearsAsync(Actor actor, CancellationToken ct = default)
    {
        BeginRead(actor, "payroll.settings", "payroll.run", "payroll.employees");
        await EnsureSetupAsync(ct);
        // Newest year first.
        return (await _data.ListAsync(_data.Query<PayrollYear>().OrderByDescending(y => y.Year), ct))
            .Select(y => new PayrollYearDto(y.Year, y.MinimumWage, y.TransportAllowance, y.Uvt, y.Confirmed))
            .ToList();
    }

    public async Task<PayrollYearDto> SaveYearAsync(Actor actor, PayrollYearDto r, CancellationToken ct = default)
    {
        Begin(actor, "payroll.settings");
        await EnsureSetupAsync(ct);
        // Upsert keyed on the year number: creates the row when absent, otherwise updates its
        // amounts and the confirmed flag; the year itself never changes.
        PayrollYear? year = await _data.FirstOrDefaultAsync(_data.Query<PayrollYear>().Where(y => y.Year == r.Year), ct);
        try
        {
            if (year == null)
            {
                year = new PayrollYear(r.Year, r.MinimumWage, r.TransportAllowance, r.Uvt, r.Confirmed);
                _data.Add(year);
            }
            else
            {
                year.Update(r.MinimumWage, r.TransportAllowance, r.Uvt, r.Confirmed);
            }
        }
        catch (DomainException ex)
        {
            throw new AppException(AppErrorKind.Validation, ex.Code, ex.Message);
        }

        // Amounts are written with N0 formatting, without decimals.
        Audit(actor, "payroll.year",
            $"{r.Year}: mínimo {r.MinimumWage:N0}, auxilio {r.TransportAllowance:N0}, UVT {r.Uvt:N0}");
        await _uow.SaveChangesAsync(ct);
        return new PayrollYearDto(year.Year, year.MinimumWage, year.TransportAllowance, year.Uvt, year.Confirmed);
    }

    public async Task<IReadOnlyList<SocialSecurityEntityDto>> GetEntitiesAsync(Actor actor, CancellationToken ct = default)
    {
        BeginRead(actor, "payroll.settings", "payroll.run", "payroll.employees");
        await EnsureSetupAsync(ct);
        // Ordered by entity kind, then by name.
        List<SocialSecurityEntity> rows =
            await _data.ListAsync(_data.Query<SocialSecurityEntity>().OrderBy(e => e.Kind).ThenBy(e => e.Name), ct);
        return rows.Select(ToDto).ToList();
    }

    private static SocialSecurityEntityDto ToDto(SocialSecurityEntity e) =>
        new(e.Id, (SocialEntityKind)e.Kind, e.Name, e.Nit, e.PilaCode, e.IsActive);

    public async Task<IReadOnlyList<EmployeeDto>> GetEmployeesAsync(Actor actor, bool includeRetired,
        string? search, CancellationToken ct = default)
    {
        BeginRead(actor, "payroll.employees", "payroll.run", "payroll.pay");
        await EnsureSetupAsync(ct);
        // Soft-deleted employees are always excluded; inactive ones only when includeRetired is
        // false.
        IQueryable<Employee> query = _data.Query<Employee>().Where(e => e.DeletedUtc == null);
        if (!includeRetired)
        {
            query = query.Where(e => e.IsActive);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Only the search term is trimmed and upper-cased; the stored fields are compared as
            // they are.
            string term = search.Trim().ToUpperInvariant();
            query = query.Where(e => e.FirstName.Contains(term) || e.LastName.Contains(term) || e.DocumentNumber.Contains(term));
        }

        List<Employee> employees = await _data.ListAsync(query.OrderBy(e => e.FirstName).ThenBy(e => e.LastName), ct);
        // Recurring items for all listed employees come from one query and are grouped by
        // employee; an employee with none gets an empty sequence from the lookup.
        List<Guid> ids = employees.Select(e => e.Id).ToList();
        List<EmployeeRecurringItem> all = await _data.ListAsync(
            _data.Query<EmployeeRecurringItem>().Where(i => ids.Contains(i.EmployeeId)), ct);
        ILookup<Guid, EmployeeRecurringItem> items = all.ToLookup(i => i.EmployeeId);
        // The minimum wage is needed only to compute each employee's transport allowance flag.
        decimal minimum = await CurrentMinimumAsync(ct);
        return employees.Select(e => ToDto(e, items[e.Id], minimum)).ToList();
    }

    /// <summary>Salario mínimo del año en curso (o del anterior); cero si no hay parametrización vigente.</summary>
    private async Task<decimal> CurrentMinimumAsync(CancellationToken ct)
    {
        // Takes the latest parameter year not after the current one. Example: today in 2025 with
        // rows for 2023 and 2024 gives 2024's minimum; no rows gives zero.
        DateOnly today = await TodayAsync(ct);
        PayrollYear? year = await _data.FirstOrDefaultAsync(
            _data.Query<PayrollYear>().Where(y => y.Year <= today.Year).OrderByDescending(y => y.Year), ct);
        return year?.MinimumWage ?? decimal.Zero;
    }

    /// <summary>
    /// With a zero minimum the transport flag is false, and PayrollCalculator is not consulted.
    /// </summary>
    private static EmployeeDto ToDto(Employee e, IEnumerable<EmployeeRecurringItem> items, decimal minimum) =>
        new(e.Id, (CustomerDocType)e.DocumentType, e.DocumentNumber, e.FirstName, e.LastName, e.FullName, e.Position, e.HireDate, (EmployeeContract)e.Contract,
            e.ContractEnd, (PayPeriodicity)e.Frequency, e.Salary, e.IntegralSalary, e.Email, e.Phone, e.Address, e.TownCode, e.EpsId,
            e.PensionFundId, e.SeveranceFundId, e.RiskClass, e.HighRiskPension, e.Pensioner, (Lanverex.Contracts.EmployeePayMethod)e.PayMethod, e.Bank,
            e.AccountType.HasValue ? (BankAccountKind)e.AccountType.Value : null, e.AccountNumber, e.HasDependents,
            e.PrepaidHealth, e.HousingInterest, e.VoluntaryContribution, e.UserId, e.IsActive, e.TerminationDate,
            minimum > decimal.Zero && PayrollCalculator.GetsTransport(e, minimum),
            items.OrderBy(i => i.Kind).Select(i => new RecurringItemDto(i.Id, (RecurringType)i.Kind, i.Description, i.AmountPerPeriod, i.LoanTotal, i.Balance, i.IsActive)).ToList(),
            e.DataConsentUtc, e.PersonalDataSuppressedUtc);

    /// <summary>Supresión de datos personales sensibles a petición del empleado (arts. 15 y 17 Ley 1581 de 2012).</summary>
    public async Task<EmployeeDto> SuppressEmployeeDataAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        Begin(actor, "payroll.employees");
        // The lambda's true result is only the transaction's return value; the DTO is loaded after
        // the transaction ends.
        await _tx.RunAsync(async () =>
        {
            Employee employee = await RequireEmployeeAsync(id, ct);
            // The linked user id is read before SuppressPersonalData runs, so the fingerprint
            // lookup uses the link as it was beforehand.
            Guid? uid = employee.UserId;
            try
            {
                employee.SuppressPersonalData(_clock.UtcNow);
            }
            catch (DomainException ex)
            {
                // A domain refusal to suppress is reported as Conflict.
                throw AppException.Conflict(ex.Code, ex.Message);
            }

            // La huella del lector es un dato biométrico sensible: se retira con la supresión.
            if (uid.HasValue)
            {
                foreach (UserFingerprint fingerprint in await _data.ListAsync(
                    _data.Query<UserFingerprint>().Where(f => f.UserId == uid.Value), ct))
                {
                    _data.Remove(fingerprint);
                }
            }

            Audit(actor, "payroll.employee_data_suppressed", $"{employee.FullName} ({employee.DocumentNumber})");
            await _uow.SaveChangesAsync(ct);
            return true;
        }, ct);
        // Reloads through GetEmployeesAsync with includeRetired true so an inactive employee is
        // still found; this repeats the read permission check, which payroll.employees satisfies.
        return (await GetEmployeesAsync(actor, true, null, ct)).First(e => e.Id == id);
    }

    /// <summary>
    /// Looks up by id alone and throws NotFound when no row matches.
    /// </summary>
    private async Task<Employee> RequireEmployeeAsync(Guid id, CancellationToken ct)
    {
        return await _data.FirstOrDefaultAsync(_data.Query<Employee>().Where(e => e.Id == id), ct)
            ?? throw AppException.NotFound("employee.not_found", "Empleado no encontrado.");
    }

    /// <summary>El periodo que liquida una novedad de este empleado según su frecuencia de pago.</summary>
    private static PayrollPeriod PeriodOf(Employee e, int year, int month, int runHalf) =>
        e.Frequency == PayFrequency.Monthly ? new PayrollPeriod(year, month, 0) : new PayrollPeriod(year, month, runHalf);

    /// <summary>La corrida aplicable: la quincena de la novedad; la mensual liquida todas las novedades del mes.</summary>
    private static int RunHalfOf(int noveltyHalf) => noveltyHalf == 1 ? 1 : 2;

    public async Task<IReadOnlyList<NoveltyDto>> GetNoveltiesAsync(Actor actor, int year, int month, int half,
        CancellationToken ct = default)
    {
        BeginRead(actor, "payroll.run", "payroll.employees");
        // The period is validated before any data is read.
        PayrollPeriod.Check(year, month, half);
        // Fails with Conflict when the year has no parameters, so novelties are never listed for
        // an unconfigured year.
        decimal uvt = (await YearAsync(year, ct)).Uvt;
        // Only approved payroll runs for the matching half lock an employee's novelties.
        HashSet<Guid> locked = await LockedEmployeesAsync(year, month, RunHalfOf(half), ct);
        List<Employee> employees = await _data.ListAsync(_data.Query<Employee>().Where(e => e.DeletedUtc == null), ct);
        Dictionary<Guid, Employee> byId = employees.ToDictionary(e => e.Id);
        // The month-end run (half 2) also pays the monthly employees' novelties, kept with half 0.
        List<PayrollNovelty> rows = await _data.ListAsync(_data.Query<PayrollNovelty>().Where(results =>
            results.Year == year && results.Month == month && (results.Half == half || half == 2 && results.Half == 0)), ct);
        // Novelties of soft-deleted employees are dropped because they are missing from byId. Each
        // row is flagged as locked when its employee appears in an approved run.
        return rows.Where(n => byId.ContainsKey(n.EmployeeId))
            .OrderBy(n => byId[n.EmployeeId].FirstName).ThenBy(n => n.Kind)
            .Select(n => ToDto(n, byId[n.EmployeeId].FullName, locked.Contains(n.EmployeeId))).ToList();
    }

    /// <summary>
    /// Only regular runs with Approved status count; an employee is locked by appearing in any line
    /// of such a run.
    /// </summary>
    private async Task<HashSet<Guid>> LockedEmployeesAsync(int year, int month, int runHalf, CancellationToken ct)
    {
        List<PayrollRun> runs = await _data.ListAsync(
            _data.Query<PayrollRun>().Where(r => r.Kind == PayrollRunKind.Regular && r.Year == year
                && r.Month == month && r.Half == runHalf && r.Status == PayrollRunStatus.Approved), ct);
        // An employee appears once even if several approved runs include them.
        return runs.SelectMany(r => r.Lines).Select(l => l.EmployeeId).ToHashSet();
    }
}
