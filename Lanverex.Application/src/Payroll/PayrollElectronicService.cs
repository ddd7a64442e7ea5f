/*
 * Keeps one electronic payroll document per employee and month, built from approved payroll runs,
 * and sends each one to a fiscal provider. GenerateAsync and AdjustAsync create or refresh
 * documents inside a transaction that locks the payroll settings row, so document numbers come
 * from TakeNumber one caller at a time. Sending happens outside that transaction. TransmitAsync
 * first reserves a document under a time lease, then builds the provider payload with BuildAsync
 * and records the outcome on the document. ProcessQueueAsync drives TransmitAsync for documents
 * that are due. Public actor operations pass through Begin, and no sending happens while training
 * mode is active.
 */
using System.Linq;

namespace Lanverex.Application.Payroll
{
public sealed partial class PayrollElectronicService
{
    private Lanverex.Application.Abstractions.IDataStore _data;
    private Lanverex.Application.Abstractions.IUnitOfWork _uow;
    private Lanverex.Application.Abstractions.ITransactionRunner _tx;
    private Lanverex.Application.Abstractions.IClock _clock;
    private Lanverex.Application.Abstractions.IAuditLog _audit;
    private Lanverex.Application.Abstractions.IModuleGate _modules;
    private Lanverex.Application.Abstractions.ISecretProtector _secrets;
    /// <summary>
    /// Provider() picks the first entry whose Kind equals the document's provider, so a duplicate
    /// Kind after the first is never used.
    /// </summary>
    private System.Collections.Generic.IEnumerable<IPayrollProvider> _providers;
    private Lanverex.Application.Retail.ReferenceData _reference;
    private Lanverex.Application.Abstractions.ITrainingMode _training;

    /// <summary>
    /// Lease length handed to TryStartSending when a document is reserved. ProcessQueueAsync only
    /// selects documents whose SendingUntilUtc is null or already past.
    /// </summary>
    private static readonly System.TimeSpan SendLease = System.TimeSpan.FromMinutes(5);

    public PayrollElectronicService(Lanverex.Application.Abstractions.IDataStore data, Lanverex.Application.Abstractions.IUnitOfWork uow, Lanverex.Application.Abstractions.ITransactionRunner tx, Lanverex.Application.Abstractions.IClock clock, Lanverex.Application.Abstractions.IAuditLog audit, Lanverex.Application.Abstractions.IModuleGate modules, Lanverex.Application.Abstractions.ISecretProtector secrets, System.Collections.Generic.IEnumerable<IPayrollProvider> providers, Lanverex.Application.Retail.ReferenceData reference, Lanverex.Application.Abstractions.ITrainingMode training)
    {
        _data = data;
        _uow = uow;
        _tx = tx;
        _clock = clock;
        _audit = audit;
        _modules = modules;
        _secrets = secrets;
        _providers = providers;
        _reference = reference;
        _training = training;
    }

    /// <summary>
    /// Guard at the top of every actor-facing operation. The license check runs before the
    /// permission check, so an installation without the payroll module gets the module error even
    /// for actors who lack the permission.
    /// </summary>
    private void Begin(Actor actor, string permission)
    {
        if (!_modules.IsEnabled(Lanverex.Domain.Modules.ModuleKind.Payroll))
        {
            throw AppException.Forbidden("module.payroll", "La licencia no incluye el módulo de nómina.");
        }

        actor.Require(permission);
    }

    /// <summary>Plazo de envío: el décimo día hábil del mes siguiente.</summary>
    public static System.DateOnly Deadline(int year, int month)
    {
        // Counting starts on the first day of the following month, and AddMonths rolls month 12
        // into January of the next year. Each day that IsBusinessDay accepts adds one, and the
        // tenth such day is returned. If none of the first ten days is excluded, the deadline is
        // the 10th; each excluded day pushes it one day later.
        System.DateOnly day = new System.DateOnly(year, month, 1).AddMonths(1);
        int business = 0;
        while (true)
        {
            if (Lanverex.Domain.Payroll.ColombianHolidays.IsBusinessDay(day, false))
            {
                business = business + 1;
                if (business == 10)
                {
                    return day;
                }
            }

            day = day.AddDays(1);
        }
    }

    /// <summary>
    /// Builds the dashboard from full loads of settings, documents and approved runs. Both settings
    /// rows may be missing, and that case is handled below.
    /// </summary>
    public async System.Threading.Tasks.Task<Lanverex.Contracts.PayrollElectronicStatusDto> GetStatusAsync(Actor actor, System.Threading.CancellationToken ct = default)
    {
        Begin(actor, "payroll.run");
        Lanverex.Domain.Payroll.PayrollSettings? settings = await _data.FirstOrDefaultAsync(_data.Query<Lanverex.Domain.Payroll.PayrollSettings>(), ct);
        Lanverex.Domain.Fiscal.EInvoiceSettings? einvoice = await _data.FirstOrDefaultAsync(_data.Query<Lanverex.Domain.Fiscal.EInvoiceSettings>(), ct);
        System.Collections.Generic.List<Lanverex.Domain.Payroll.PayrollElectronicDocument> docs = await _data.ListAsync(_data.Query<Lanverex.Domain.Payroll.PayrollElectronicDocument>(), ct);
        // Only approved runs define which months appear and how many employees each month has.
        System.Collections.Generic.List<Lanverex.Domain.Payroll.PayrollRun> runs = await _data.ListAsync(_data.Query<Lanverex.Domain.Payroll.PayrollRun>().Where(r => r.Status == Lanverex.Domain.Payroll.PayrollRunStatus.Approved), ct);
        // Today is taken in the business's own time zone, so deadline comparisons use the local
        // calendar date.
        System.DateOnly today = await TodayAsync(ct);

        // Runs are grouped by (Year, Month), newest month first, and only 12 groups are kept. A
        // month with documents but no approved runs does not appear.
        System.Collections.Generic.List<Lanverex.Contracts.PayrollMonthStatusDto> months = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(System.Linq.Enumerable.ThenByDescending(System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.GroupBy(runs, r => (r.Year, r.Month)), g => g.Key.Year), g => g.Key.Month), 12), g =>
        {
            // Employees are counted once per month even when they appear in several runs, for
            // example in both halves.
            int employees = System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(System.Linq.Enumerable.SelectMany(g, r => r.Lines), l => l.EmployeeId)));
            // Only Individual documents count toward coverage; adjustments are ignored. Documents
            // counts these in any status, while the next value counts only the accepted ones.
            System.Collections.Generic.List<Lanverex.Domain.Payroll.PayrollElectronicDocument> month = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(docs, d => d.Year == g.Key.Year && d.Month == g.Key.Month && d.Kind == Lanverex.Domain.Payroll.PayrollDocumentKind.Individual));
            return new Lanverex.Contracts.PayrollMonthStatusDto(g.Key.Year, g.Key.Month, employees, month.Count, System.Linq.Enumerable.Count(month, d => d.Status == Lanverex.Domain.Fiscal.ElectronicStatus.Accepted), Deadline(g.Key.Year, g.Key.Month));
        }));

        System.Collections.Generic.List<string> warnings = new System.Collections.Generic.List<string>();
        // Warnings are produced only when electronic payroll is enabled; otherwise the list stays
        // empty.
        if (settings?.ElectronicEnabled == true)
        {
            // Upcoming warning: fewer documents than employees, deadline not yet passed, and not
            // the current month. Example: 3 documents for 5 employees with the deadline still
            // ahead gives one warning.
            foreach (Lanverex.Contracts.PayrollMonthStatusDto month in System.Linq.Enumerable.Where(months, m => m.Documents < m.Employees && m.Deadline >= today && !(m.Year == today.Year && m.Month == today.Month)))
            {
                warnings.Add($"La nómina electrónica de {Lanverex.Domain.Payroll.PayrollPeriod.MonthName(month.Month)} {month.Year} vence el {month.Deadline:dd/MM/yyyy}: genérela y envíela.");
            }

            // Overdue warning. The current month never lands here, because its deadline falls in
            // the next month and is therefore after today.
            foreach (Lanverex.Contracts.PayrollMonthStatusDto month in System.Linq.Enumerable.Where(months, m => m.Documents < m.Employees && m.Deadline < today))
            {
                warnings.Add($"La nómina electrónica de {Lanverex.Domain.Payroll.PayrollPeriod.MonthName(month.Month)} {month.Year} está vencida (plazo {month.Deadline:dd/MM/yyyy}).");
            }

            // A single warning covers every rejected document, in any month.
            if (System.Linq.Enumerable.Any(docs, d => d.Status == Lanverex.Domain.Fiscal.ElectronicStatus.Rejected))
            {
                warnings.Add("Hay documentos rechazados por la DIAN: revise el error y reintente.");
            }
        }

        // Missing e-invoice settings are treated as the simulator.
        Lanverex.Domain.Fiscal.FiscalProvider kind = einvoice?.Provider ?? Lanverex.Domain.Fiscal.FiscalProvider.Simulator;
        // The pending count includes both Pending and Sent documents. The second flag is passed as
        // the constant true.
        return new Lanverex.Contracts.PayrollElectronicStatusDto(settings?.ElectronicEnabled == true, true, ProviderName(kind), System.Linq.Enumerable.Count(docs, d => d.Status == Lanverex.Domain.Fiscal.ElectronicStatus.Pending || d.Status == Lanverex.Domain.Fiscal.ElectronicStatus.Sent), System.Linq.Enumerable.Count(docs, d => d.Status == Lanverex.Domain.Fiscal.ElectronicStatus.Rejected), warnings, months);
    }

    /// <summary>
    /// Every value other than the two Taxxa kinds is shown as the simulator.
    /// </summary>
    private static string ProviderName(Lanverex.Domain.Fiscal.FiscalProvider p) => p switch
    {
        Lanverex.Domain.Fiscal.FiscalProvider.Taxxa => "Taxxa",
        Lanverex.Domain.Fiscal.FiscalProvider.TaxxaDemo => "Taxxa (demostración)",
        _ => "Simulador",
    };

    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Lanverex.Contracts.PayrollElectronicDocDto>> GetDocumentsAsync(Actor actor, int year, int month, System.Threading.CancellationToken ct = default)
    {
        Begin(actor, "payroll.run");
        // Sorting by employee name and then creation time keeps an employee's original and
        // adjustments together, in the order they were created.
        return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(await _data.ListAsync(_data.Query<Lanverex.Domain.Payroll.PayrollElectronicDocument>().Where(d => d.Year == year && d.Month == month).OrderBy(d => d.EmployeeName).ThenBy(d => d.CreatedUtc), ct), ToDto));
    }

    /// <summary>Genera un documento por cada empleado pagado en el mes y lo envía.</summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Lanverex.Contracts.PayrollElectronicDocDto>> GenerateAsync(Actor actor, Lanverex.Contracts.PayrollMonthRequest r, System.Threading.CancellationToken ct = default)
    {
        Begin(actor, "payroll.run");
        // Throws a conflict when no payroll settings row exists.
        Lanverex.Domain.Payroll.PayrollSettings settings = await SettingsAsync(ct);
        if (!settings.ElectronicEnabled)
        {
            throw AppException.Conflict("payroll_e.disabled", "La nómina electrónica no está activa. Actívela en Nómina › Ajustes de nómina.");
        }

        Lanverex.Domain.Fiscal.EInvoiceSettings? einvoice = await _data.FirstOrDefaultAsync(_data.Query<Lanverex.Domain.Fiscal.EInvoiceSettings>(), ct);
        // The provider is fixed on each new document here, and later sends use the document's own
        // Provider value.
        Lanverex.Domain.Fiscal.FiscalProvider provider = einvoice?.Provider ?? Lanverex.Domain.Fiscal.FiscalProvider.Simulator;
        System.Collections.Generic.List<Lanverex.Domain.Payroll.PayrollRun> runs = await MonthRunsAsync(r.Year, r.Month, ct);
        if (runs.Count == 0)
        {
            throw AppException.Conflict("payroll_e.no_runs", "No hay nóminas aprobadas en ese mes.");
        }

        // If the month has regular runs but none with Half == 2, the month is treated as still
        // open and refused. Example: only the first-half regular run is approved, so month_open is
        // raised. A month with no regular runs at all goes ahead.
        if (!System.Linq.Enumerable.Any(runs, x => x.Kind == Lanverex.Domain.Payroll.PayrollRunKind.Regular && x.Half == 2))
        {
            if (System.Linq.Enumerable.Any(runs, x => x.Kind == Lanverex.Domain.Payroll.PayrollRunKind.Regular))
            {
                throw AppException.Conflict("payroll_e.month_open", "Apruebe primero la nómina de fin de mes: la nómina electrónica reúne el mes completo.");
            }
        }

        // Conflicts are collected inside the transaction but thrown only after it commits, so
        // changes for the other employees are still saved.
        System.Collections.Generic.List<string> conflicts = new System.Collections.Generic.List<string>();
        await _tx.RunAsync(async () =>
        {
            // Settings are reread and locked inside the transaction so that concurrent Generate
            // and Adjust calls take numbers one after another. The read before the transaction
            // only served the enabled check.
            settings = await SettingsAsync(ct);
            await _data.LockAsync(settings, ct);
            // All documents of the month are loaded once and matched per employee in memory.
            System.Collections.Generic.List<Lanverex.Domain.Payroll.PayrollElectronicDocument> existing = await _data.ListAsync(_data.Query<Lanverex.Domain.Payroll.PayrollElectronicDocument>().Where(d => d.Year == r.Year && d.Month == r.Month), ct);
            // Lines from every approved run of the month are grouped by employee, so totals add up
            // both halves and any other run kinds.
            foreach (System.Linq.IGrouping<System.Guid, Lanverex.Domain.Payroll.PayrollRunLine> employee in System.Linq.Enumerable.GroupBy(System.Linq.Enumerable.SelectMany(runs, x => x.Lines), l => l.EmployeeId))
            {
                decimal earnings = System.Linq.Enumerable.Sum(employee, l => l.Earnings);
                decimal deductions = System.Linq.Enumerable.Sum(employee, l => l.Deductions);
                // The employee's current document is the newest one that is not superseded and is
                // not a Delete adjustment. Originals are only marked superseded when their
                // adjustment is accepted, in TransmitAsync. So after an accepted Delete, nothing
                // matches and a new Individual document is created.
                Lanverex.Domain.Payroll.PayrollElectronicDocument? document = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Where(existing, d => d.EmployeeId == employee.Key && d.SupersededById == null && !(d.Kind == Lanverex.Domain.Payroll.PayrollDocumentKind.Adjustment && d.Adjustment == Lanverex.Domain.Payroll.PayrollAdjustmentType.Delete)), d => d.CreatedUtc));
                // AdjustAsync passes true to TakeNumber, while new Individual documents pass
                // false.
                if (document == null)
                {
                    (string prefix, long consecutive) = settings.TakeNumber(false);
                    // The employee name comes from the first line of the group. The environment is
                    // cast from the settings value.
                    _data.Add(new Lanverex.Domain.Payroll.PayrollElectronicDocument(employee.Key, System.Linq.Enumerable.First(employee).EmployeeName, r.Year, r.Month, Lanverex.Domain.Payroll.PayrollDocumentKind.Individual, null, null, prefix, consecutive, (Lanverex.Domain.Fiscal.FiscalEnvironment)settings.ElectronicEnvironment, provider, earnings, deductions, _clock.UtcNow));
                }
                else if (document.Earnings != earnings || document.Deductions != deductions)
                {
                    // An accepted document is never changed in place. Its employee is reported so
                    // a replacement adjustment can be issued instead.
                    if (document.Status == Lanverex.Domain.Fiscal.ElectronicStatus.Accepted)
                    {
                        conflicts.Add(document.EmployeeName);
                    }
                    else
                    {
                        // A document that is not accepted and whose totals changed gets the new
                        // totals through Retry. A document with unchanged totals is left alone, so
                        // running Generate again with the same data adds nothing.
                        document.Retry(earnings, deductions, _clock.UtcNow);
                    }
                }
            }

            // One audit entry is written per generation, naming the month, whatever the number of
            // employees.
            _audit.Add(new Lanverex.Domain.Auditing.AuditEntry(_clock.UtcNow, "payroll.electronic_generated", actor.UserId, null, actor.Terminal, $"{Lanverex.Domain.Payroll.PayrollPeriod.MonthName(r.Month)} {r.Year}", null));
            await _uow.SaveChangesAsync(ct);
            return true;
        }, ct);
        // This throw skips ProcessQueueAsync below, so the documents saved in this call wait for
        // the next queue run.
        if (conflicts.Count > 0)
        {
            throw AppException.Conflict("payroll_e.changed_after_accept", "La DIAN ya aceptó la nómina de " + string.Join(", ", conflicts) + " con otros valores: corríjala con una nota de ajuste (Reemplazar). Los demás quedaron en cola.");
        }

        // Sends up to 20 due documents from the whole queue, not only from this month, and then
        // returns the month's documents in their current state.
        await ProcessQueueAsync(20, ct);
        return await GetDocumentsAsync(actor, r.Year, r.Month, ct);
    }

    private async System.Threading.Tasks.Task<System.Collections.Generic.List<Lanverex.Domain.Payroll.PayrollRun>> MonthRunsAsync(int year, int month, System.Threading.CancellationToken ct)
    {
        // Only approved runs of the given month feed document totals and payload lines.
        return await _data.ListAsync(_data.Query<Lanverex.Domain.Payroll.PayrollRun>().Where(x => x.Status == Lanverex.Domain.Payroll.PayrollRunStatus.Approved && x.Year == year && x.Month == month), ct);
    }

    public async System.Threading.Tasks.Task<Lanverex.Contracts.PayrollElectronicDocDto> RetryAsync(Actor actor, System.Guid id, System.Threading.CancellationToken ct = default)
    {
        // Totals are recomputed from the current approved runs. A Delete adjustment always keeps
        // zero totals. The status is not checked here; TransmitAsync may still decline to send.
        Begin(actor, "payroll.run");
        Lanverex.Domain.Payroll.PayrollElectronicDocument doc = await RequireAsync(id, ct);
        System.Collections.Generic.List<Lanverex.Domain.Payroll.PayrollRunLine> lines = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.SelectMany(await MonthRunsAsync(doc.Year, doc.Month, ct), x => x.Lines), l => l.EmployeeId == doc.EmployeeId));
        doc.Retry(doc.Kind == Lanverex.Domain.Payroll.PayrollDocumentKind.Adjustment && doc.Adjustment == Lanverex.Domain.Payroll.PayrollAdjustmentType.Delete ? decimal.Zero : System.Linq.Enumerable.Sum(lines, l => l.Earnings), doc.Kind == Lanverex.Domain.Payroll.PayrollDocumentKind.Adjustment && doc.Adjustment == Lanverex.Domain.Payroll.PayrollAdjustmentType.Delete ? decimal.Zero : System.Linq.Enumerable.Sum(lines, l => l.Deductions), _clock.UtcNow);
        _audit.Add(new Lanverex.Domain.Auditing.AuditEntry(_clock.UtcNow, "payroll.electronic_retry", actor.UserId, null, actor.Terminal, doc.Number, null));
        // Saved before sending, because TransmitAsync reserves and reloads the document in its own
        // transaction.
        await _uow.SaveChangesAsync(ct);
        await TransmitAsync(doc.Id, ct);
        // Reloaded so the result shows the outcome of the transmission.
        return ToDto(await RequireAsync(id, ct));
    }

    /// <summary>
    /// La corrección es un documento nuevo que reemplaza al original.
    /// </summary>
    public async System.Threading.Tasks.Task<Lanverex.Contracts.PayrollElectronicDocDto> AdjustAsync(Actor actor, System.Guid id, Lanverex.Contracts.PayrollAdjustRequest r, System.Threading.CancellationToken ct = default)
    {
        Begin(actor, "payroll.run");
        // Checks and numbering run in one transaction holding the settings lock, so two
        // adjustments of the same document cannot both pass the checks below.
        System.Guid newId = await _tx.RunAsync(async () =>
        {
            Lanverex.Domain.Payroll.PayrollSettings settings = await SettingsAsync(ct);
            await _data.LockAsync(settings, ct);
            Lanverex.Domain.Payroll.PayrollElectronicDocument original = await RequireAsync(id, ct);
            // Only documents the DIAN accepted can be corrected. Pending or rejected ones are
            // retried instead.
            if (original.Status != Lanverex.Domain.Fiscal.ElectronicStatus.Accepted)
            {
                throw AppException.Conflict("payroll_e.not_accepted", "Solo se ajusta un documento aceptado por la DIAN; si no, reintente el envío.");
            }

            if (original.SupersededById != null)
            {
                throw AppException.Conflict("payroll_e.superseded", "Este documento ya fue ajustado.");
            }

            // Blocks a second adjustment while another one for the same original is still Pending
            // or Sent.
            if (await _data.FirstOrDefaultAsync(_data.Query<Lanverex.Domain.Payroll.PayrollElectronicDocument>().Where(d => d.ReferenceId == id && d.Kind == Lanverex.Domain.Payroll.PayrollDocumentKind.Adjustment && (d.Status == Lanverex.Domain.Fiscal.ElectronicStatus.Pending || d.Status == Lanverex.Domain.Fiscal.ElectronicStatus.Sent)), ct) != null)
            {
                throw AppException.Conflict("payroll_e.adjust_pending", "Este documento ya tiene un ajuste en trámite; espere la respuesta de la DIAN.");
            }

            // The replacement totals come from the current approved runs for this employee and
            // month.
            System.Collections.Generic.List<Lanverex.Domain.Payroll.PayrollRunLine> lines = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.SelectMany(await MonthRunsAsync(original.Year, original.Month, ct), x => x.Lines), l => l.EmployeeId == original.EmployeeId));
            bool delete = r.Type == Lanverex.Contracts.PayrollAdjustment.Delete;
            (string prefix, long consecutive) = settings.TakeNumber(true);
            // The adjustment inherits environment and provider from the original and points back
            // to it through ReferenceId. The original is marked superseded only once this
            // adjustment is accepted.
            Lanverex.Domain.Payroll.PayrollElectronicDocument document = new Lanverex.Domain.Payroll.PayrollElectronicDocument(original.EmployeeId, original.EmployeeName, original.Year, original.Month, Lanverex.Domain.Payroll.PayrollDocumentKind.Adjustment, (Lanverex.Domain.Payroll.PayrollAdjustmentType)r.Type, original.Id, prefix, consecutive, original.Environment, original.Provider, delete ? decimal.Zero : System.Linq.Enumerable.Sum(lines, l => l.Earnings), delete ? decimal.Zero : System.Linq.Enumerable.Sum(lines, l => l.Deductions), _clock.UtcNow);
            _data.Add(document);
            _audit.Add(new Lanverex.Domain.Auditing.AuditEntry(_clock.UtcNow, "payroll.electronic_adjust", actor.UserId, null, actor.Terminal, $"{document.Number} {(delete ? "elimina" : "reemplaza")} {original.Number} ({original.EmployeeName})", null));
            await _uow.SaveChangesAsync(ct);
            return document.Id;
        }, ct);
        // Sending happens after the transaction commits, so a provider failure does not undo the
        // new adjustment.
        await TransmitAsync(newId, ct);
        return ToDto(await RequireAsync(newId, ct));
    }

    public async System.Threading.Tasks.Task<byte[]> DownloadXmlAsync(Actor actor, System.Guid id, System.Threading.CancellationToken ct = default)
    {
        Begin(actor, "payroll.run");
        Lanverex.Domain.Payroll.PayrollElectronicDocument doc = await RequireAsync(id, ct);
        Lanverex.Domain.Fiscal.EInvoiceSettings? einvoice = await _data.FirstOrDefaultAsync(_data.Query<Lanverex.Domain.Fiscal.EInvoiceSettings>(), ct);
        // The payload is rebuilt from current data and credentials use the document's own
        // environment. A null result from the provider becomes NotFound.
        PayrollDocumentData data = await BuildAsync(doc, ct);
        return await Provider(doc.Provider).DownloadXmlAsync(data, Credentials(einvoice, doc.Environment), ct) ?? throw AppException.NotFound("payroll_e.no_xml", "El proveedor aún no entrega el archivo de este documento.");
    }

    /// <summary>Envía los documentos pendientes.</summary>
    public async System.Threading.Tasks.Task<int> ProcessQueueAsync(int take, System.Threading.CancellationToken ct = default)
    {
        // Returns 0 without checking an actor when the payroll module is off or training mode is
        // active.
        if (!_modules.IsEnabled(Lanverex.Domain.Modules.ModuleKind.Payroll) || _training.IsActive)
        {
            return 0;
        }

        System.DateTime now = _clock.UtcNow;
        // Due means Pending or Sent, next attempt time reached, and no live sending lease. The
        // oldest due documents come first, limited to take.
        System.Collections.Generic.List<System.Guid> due = await _data.ListAsync(_data.Query<Lanverex.Domain.Payroll.PayrollElectronicDocument>().Where(d => (d.Status == Lanverex.Domain.Fiscal.ElectronicStatus.Pending || d.Status == Lanverex.Domain.Fiscal.ElectronicStatus.Sent) && d.NextAttemptUtc <= now && (d.SendingUntilUtc == null || d.SendingUntilUtc <= now)).OrderBy(d => d.NextAttemptUtc).Select(d => d.Id).Take(take), ct);
        // Documents are sent one at a time. Each TransmitAsync reserves again, so a document that
        // another worker has already claimed is skipped.
        foreach (System.Guid docId in due)
        {
            await TransmitAsync(docId, ct);
        }

        // Returns how many documents were selected, not how many were accepted or actually sent.
        return due.Count;
    }

    private async System.Threading.Tasks.Task<Lanverex.Domain.Payroll.PayrollSettings> SettingsAsync(System.Threading.CancellationToken ct)
    {
        // A missing settings row becomes a conflict that asks the user to configure payroll first.
        return await _data.FirstOrDefaultAsync(_data.Query<Lanverex.Domain.Payroll.PayrollSettings>(), ct) ?? throw AppException.Conflict("payroll_e.settings", "Configure primero la nómina en Nómina › Ajustes de nómina.");
    }

    private System.Threading.Tasks.Task<bool> TryReserveAsync(System.Guid id, System.Threading.CancellationToken ct)
    {
        // Locking the document row before checking keeps the status check and the TryStartSending
        // update inside the same transaction. It returns false without saving for Accepted or
        // Rejected documents, or when TryStartSending refuses.
        return _tx.RunAsync(async () =>
        {
            Lanverex.Domain.Payroll.PayrollElectronicDocument doc = await RequireAsync(id, ct);
            await _data.LockAsync(doc, ct);
            if (doc.Status == Lanverex.Domain.Fiscal.ElectronicStatus.Accepted || doc.Status == Lanverex.Domain.Fiscal.ElectronicStatus.Rejected || !doc.TryStartSending(_clock.UtcNow, SendLease))
            {
                return false;
            }

            await _uow.SaveChangesAsync(ct);
            return true;
        }, ct);
    }

    private async System.Threading.Tasks.Task TransmitAsync(System.Guid id, System.Threading.CancellationToken ct)
    {
        // In training mode nothing is reserved or sent. If the reservation fails, another sender
        // holds the document or it is final.
        if (_training.IsActive || !await TryReserveAsync(id, ct))
        {
            return;
        }

        // Reloaded after the reservation commits, so the code below sees the reserved state.
        Lanverex.Domain.Payroll.PayrollElectronicDocument doc = await RequireAsync(id, ct);
        Lanverex.Domain.Fiscal.EInvoiceSettings? einvoice = await _data.FirstOrDefaultAsync(_data.Query<Lanverex.Domain.Fiscal.EInvoiceSettings>(), ct);
        // The timestamp is taken before the provider call, so the recorded outcome time marks the
        // start of the attempt.
        System.DateTime now = _clock.UtcNow;
        Lanverex.Application.Abstractions.FiscalResult result;
        try
        {
            // BuildAsync and Provider() sit inside the try block. Their AppExceptions, such as a
            // missing NIT, employee or provider, become a Rejected result carrying that message
            // instead of propagating.
            PayrollDocumentData data = await BuildAsync(doc, ct);
            using System.Threading.CancellationTokenSource timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The provider call gets 60 seconds, and the caller's token still cancels it sooner.
            timeout.CancelAfter(System.TimeSpan.FromSeconds(60));
            IPayrollProvider provider = Provider(doc.Provider);
            // A document already Sent is only asked for its status rather than submitted again.
            result = await (doc.Status == Lanverex.Domain.Fiscal.ElectronicStatus.Sent ? provider.GetStatusAsync(data, Credentials(einvoice, doc.Environment), timeout.Token) : provider.SubmitAsync(data, Credentials(einvoice, doc.Environment), timeout.Token));
        }
        catch (AppException ex)
        {
            result = new Lanverex.Application.Abstractions.FiscalResult(Lanverex.Application.Abstractions.FiscalOutcome.Rejected, null, null, null, null, ex.Message);
        }
        catch (System.OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            result = new Lanverex.Application.Abstractions.FiscalResult(Lanverex.Application.Abstractions.FiscalOutcome.Unreachable, null, null, null, null, "El proveedor no respondió a tiempo.");
        }

        switch (result.Outcome)
        {
            case Lanverex.Application.Abstractions.FiscalOutcome.Accepted:
                doc.MarkAccepted(result.Cufe, result.QrData, result.ProviderReference, now);
                // When an adjustment is accepted, its original is marked superseded here, which is
                // what GenerateAsync and AdjustAsync check. RequireAsync throws when the original
                // is missing, so the pattern only guards the type.
                if (doc.Kind == Lanverex.Domain.Payroll.PayrollDocumentKind.Adjustment && doc.ReferenceId is System.Guid originalId && await RequireAsync(originalId, ct) is Lanverex.Domain.Payroll.PayrollElectronicDocument original)
                {
                    original.SupersededBy(doc.Id);
                }

                break;
            case Lanverex.Application.Abstractions.FiscalOutcome.Received:
                doc.MarkSent(result.ProviderReference, now);
                break;
            case Lanverex.Application.Abstractions.FiscalOutcome.Rejected:
                // An empty error text is replaced with a generic rejection message.
                doc.MarkRejected(result.ErrorText.Length > 0 ? result.ErrorText : "Rechazado sin detalle del proveedor.", now);
                break;
            default:
                // Unreachable and any other outcome fall here.
                doc.MarkUnreachable(result.ErrorText.Length > 0 ? result.ErrorText : "Sin conexión con el proveedor.", now);
                break;
        }

        // One save records the outcome and, for accepted adjustments, the superseded original.
        await _uow.SaveChangesAsync(ct);
    }

    private IPayrollProvider Provider(Lanverex.Domain.Fiscal.FiscalProvider kind)
    {
        // Raises a conflict when no registered provider handles this kind.
        return System.Linq.Enumerable.FirstOrDefault(_providers, p => p.Kind == kind) ?? throw AppException.Conflict("payroll_e.provider", "El proveedor " + ProviderName(kind) + " no transmite nómina en esta instalación.");
    }

    private Lanverex.Application.Abstractions.FiscalCredentials Credentials(Lanverex.Domain.Fiscal.EInvoiceSettings? s, Lanverex.Domain.Fiscal.FiscalEnvironment environment)
    {
        // Without e-invoice settings, only the environment is passed. The stored secret is
        // unprotected only when one exists. The environment always comes from the document, not
        // from the settings.
        return s == null ? new Lanverex.Application.Abstractions.FiscalCredentials(environment, null, null, null, null) : new Lanverex.Application.Abstractions.FiscalCredentials(environment, s.Username, s.SecretProtected == null ? null : _secrets.Unprotect(s.SecretProtected), s.ProviderKey, s.EndpointOverride);
    }

    private async System.Threading.Tasks.Task<Lanverex.Domain.Payroll.PayrollElectronicDocument> RequireAsync(System.Guid id, System.Threading.CancellationToken ct)
    {
        // Shared lookup that raises NotFound when the id is unknown.
        return await _data.FirstOrDefaultAsync(_data.Query<Lanverex.Domain.Payroll.PayrollElectronicDocument>().Where(d => d.Id == id), ct) ?? throw AppException.NotFound("payroll_e.not_found", "Documento no encontrado.");
    }

    private async System.Threading.Tasks.Task<System.DateOnly> TodayAsync(System.Threading.CancellationToken ct)
    {
        Lanverex.Domain.Common.BusinessProfile business = await _reference.BusinessAsync(ct);
        // Today's date is taken in the business time zone, as used for deadline warnings.
        return System.DateOnly.FromDateTime(_clock.ToLocal(_clock.UtcNow, business.TimeZoneId));
    }

    private async System.Threading.Tasks.Task<PayrollDocumentData> BuildAsync(Lanverex.Domain.Payroll.PayrollElectronicDocument doc, System.Threading.CancellationToken ct)
    {
        Lanverex.Domain.Common.BusinessProfile business = await _reference.BusinessAsync(ct);
        Lanverex.Domain.Payroll.PayrollSettings? settings = await _data.FirstOrDefaultAsync(_data.Query<Lanverex.Domain.Payroll.PayrollSettings>(), ct);
        Lanverex.Domain.Payroll.Employee employee = await _data.FirstOrDefaultAsync(_data.Query<Lanverex.Domain.Payroll.Employee>().Where(x => x.Id == doc.EmployeeId), ct) ?? throw AppException.NotFound("employee.not_found", "Empleado no encontrado.");
        // Only the digits of the business tax id are used. When no digits remain, the payload
        // cannot be built and a validation error is raised.
        string nit = Lanverex.Domain.Common.TaxIds.Digits(business.TaxId);
        if (string.IsNullOrEmpty(nit))
        {
            throw new AppException(AppErrorKind.Validation, "payroll_e.nit", "Falta el NIT del negocio (Configuración › Datos del negocio).");
        }

        // A Delete adjustment sends no concepts and zero days, totals and amounts.
        bool delete = doc.Kind == Lanverex.Domain.Payroll.PayrollDocumentKind.Adjustment && doc.Adjustment == Lanverex.Domain.Payroll.PayrollAdjustmentType.Delete;
        System.Collections.Generic.List<Lanverex.Domain.Payroll.PayrollRun> runs = await MonthRunsAsync(doc.Year, doc.Month, ct);
        System.Collections.Generic.List<Lanverex.Domain.Payroll.PayrollRunLine> lines = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.SelectMany(runs, x => x.Lines), l => l.EmployeeId == doc.EmployeeId));
        // Novelties for the employee and month supply the start and end dates of the concepts that
        // map to a novelty kind.
        System.Collections.Generic.List<Lanverex.Domain.Payroll.PayrollNovelty> novelties = await _data.ListAsync(_data.Query<Lanverex.Domain.Payroll.PayrollNovelty>().Where(n => n.EmployeeId == doc.EmployeeId && n.Year == doc.Year && n.Month == doc.Month), ct);
        // Concepts are grouped across all of the employee's lines, and their quantity and amount
        // are summed. For concepts that ToNovelty maps, the dates span from the earliest From to
        // the latest To of novelties of that kind.
        System.Collections.Generic.List<PayrollItemData> concepts = delete ? new System.Collections.Generic.List<PayrollItemData>() : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.GroupBy(System.Linq.Enumerable.SelectMany(lines, l => l.Concepts), c => c.Concept), g =>
        {
            Lanverex.Domain.Payroll.NoveltyKind? noveltyKind = ToNovelty(g.Key);
            System.Collections.Generic.List<Lanverex.Domain.Payroll.PayrollNovelty> matching = noveltyKind == null ? new System.Collections.Generic.List<Lanverex.Domain.Payroll.PayrollNovelty>() : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(novelties, n => n.Kind == noveltyKind.Value));
            return new PayrollItemData(g.Key, System.Linq.Enumerable.Sum(g, c => c.Quantity), System.Linq.Enumerable.Sum(g, c => c.Amount), null, System.Linq.Enumerable.Min(matching, n => n.From), System.Linq.Enumerable.Max(matching, n => n.To));
        }));
        System.DateOnly start = new System.DateOnly(doc.Year, doc.Month, 1);
        // End of month is one day before the first of the next month, for example the last day of
        // February in leap and common years alike.
        System.DateOnly end = start.AddMonths(1).AddDays(-1);
        // The period is clipped to hire and termination. Example: an employee hired on the 10th
        // gets a period from the 10th to month end.
        System.DateOnly from = employee.HireDate > start ? employee.HireDate : start;
        System.DateOnly to = employee.TerminationDate is System.DateOnly termination && termination < end ? termination : end;
        // Payment dates are the local dates of PaidUtc. Unpaid lines use the period end instead.
        // The dates are de-duplicated and sorted.
        System.Collections.Generic.List<System.DateOnly> paid = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Order(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(lines, l => l.PaidUtc is System.DateTime paidUtc ? System.DateOnly.FromDateTime(_clock.ToLocal(paidUtc, business.TimeZoneId)) : to))));
        PayrollReferenceData? adjusted = null;
        // An adjustment carries the number, CUNE and creation time of the document it corrects.
        if (doc.ReferenceId is System.Guid refId && await _data.FirstOrDefaultAsync(_data.Query<Lanverex.Domain.Payroll.PayrollElectronicDocument>().Where(x => x.Id == refId), ct) is Lanverex.Domain.Payroll.PayrollElectronicDocument original)
        {
            adjusted = new PayrollReferenceData(original.Number, original.Cune, original.CreatedUtc);
        }

        // Contract codes and the 1 to 5 contract numbering come from ContractType. The department
        // is the first two characters of the employee's town code, or the business department when
        // the code is shorter or missing. Any account type other than Checking is sent as savings.
        PayrollWorkerData worker = new PayrollWorkerData(employee.DocumentType, employee.DocumentNumber, employee.FirstName, employee.LastName, employee.Contract == Lanverex.Domain.Payroll.ContractType.Apprenticeship ? "12" : employee.Contract == Lanverex.Domain.Payroll.ContractType.Internship ? "23" : "01", "00", employee.HighRiskPension, employee.IntegralSalary, employee.Contract switch { Lanverex.Domain.Payroll.ContractType.FixedTerm => 1, Lanverex.Domain.Payroll.ContractType.Indefinite => 2, Lanverex.Domain.Payroll.ContractType.WorkOrLabor => 3, Lanverex.Domain.Payroll.ContractType.Apprenticeship => 4, _ => 5 }, employee.Salary, employee.Address, employee.TownCode?.Length >= 2 ? employee.TownCode[..2] : business.DepartmentCode, employee.TownCode ?? business.TownCode, employee.Email, employee.Bank, employee.AccountType == Lanverex.Domain.Payroll.BankAccountType.Checking ? "Corriente" : "Ahorros", employee.AccountNumber);
        // Days worked add up lines from Regular runs only, capped at 30. Example: 15 plus 16 gives
        // 30. The issue time is the document's creation time in local time. Concepts are split
        // into earnings and deductions with IsDeduction, and the pay method is "10" for cash and
        // "47" otherwise.
        return new PayrollDocumentData(doc.Kind, doc.Adjustment, doc.Prefix, doc.Consecutive, doc.Number, _clock.ToLocal(doc.CreatedUtc, business.TimeZoneId), doc.Environment, settings?.TestSetId, new PayrollEmployerData(business.Name, nit, Lanverex.Domain.Common.TaxIds.CheckDigit(nit).ToString(), business.Address, business.DepartmentCode, business.TownCode, business.CountryCode), worker, from, to, employee.HireDate, employee.TerminationDate, delete ? decimal.Zero : System.Math.Min(30, System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(lines, l => System.Linq.Enumerable.First(runs, r => r.Id == l.RunId).Kind == Lanverex.Domain.Payroll.PayrollRunKind.Regular), l => l.Days)), paid, employee.PayMethod == Lanverex.Domain.Payroll.EmployeePayMethod.Cash ? "10" : "47", System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(concepts, c => !Lanverex.Domain.Payroll.PayrollConcepts.IsDeduction(c.Concept))), System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(concepts, c => Lanverex.Domain.Payroll.PayrollConcepts.IsDeduction(c.Concept))), doc.Earnings, doc.Deductions, doc.Net, adjusted);
    }

    /// <summary>
    /// Enums are cast by value to their contract types, and the last flag reports whether the
    /// document has been superseded.
    /// </summary>
    private static Lanverex.Contracts.PayrollElectronicDocDto ToDto(Lanverex.Domain.Payroll.PayrollElectronicDocument d) => new(
        d.Id, d.Number, (Lanverex.Contracts.PayrollDocType)d.Kind, (Lanverex.Contracts.PayrollAdjustment?)d.Adjustment, d.EmployeeId,
        d.EmployeeName, d.Year, d.Month, d.Earnings, d.Deductions, d.Net, (Lanverex.Contracts.EDocStatus)d.Status, d.Cune,
        d.Attempts, d.LastError, d.CreatedUtc, d.AcceptedUtc, d.SupersededById != null);

    /// <summary>
    /// Only these five concepts have novelty dates. Every other concept maps to null and gets an
    /// empty novelty match in BuildAsync.
    /// </summary>
    internal static Lanverex.Domain.Payroll.NoveltyKind? ToNovelty(Lanverex.Domain.Payroll.PayrollConcept c) => c switch
    {
        Lanverex.Domain.Payroll.PayrollConcept.SickLeave => Lanverex.Domain.Payroll.NoveltyKind.SickLeave,
        Lanverex.Domain.Payroll.PayrollConcept.WorkAccident => Lanverex.Domain.Payroll.NoveltyKind.WorkAccident,
        Lanverex.Domain.Payroll.PayrollConcept.Maternity => Lanverex.Domain.Payroll.NoveltyKind.Maternity,
        Lanverex.Domain.Payroll.PayrollConcept.Paternity => Lanverex.Domain.Payroll.NoveltyKind.Paternity,
        Lanverex.Domain.Payroll.PayrollConcept.PaidLeave => Lanverex.Domain.Payroll.NoveltyKind.PaidLeave,
        _ => null,
    };
}

}
