/*
 * Builds the privacy screen for one installation: a list of third parties derived from stored
 * settings, and a ledger of data-subject requests. OverviewAsync combines that computed list with
 * counts of unanswered requests, while ListAsync, SaveAsync and AnswerAsync read and change
 * DataRequest rows. The four instance operations check "settings.manage" first and take "today"
 * from TodayAsync, which is used to reject future dates and flag overdue requests. Writes queue an
 * audit entry before a single SaveChangesAsync, and requests that are no longer open are refused
 * by both SaveAsync and AnswerAsync with a conflict.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Payroll;

namespace Lanverex.Application.Admin;

/// <summary>
/// Tercero Colombia y solicitudes de titulares. Dos superficies separadas: quiénes acceden
/// al dato, que se lee de lo que está configurado, y el libro de solicitudes de titulares.
/// </summary>
public sealed class PrivacyService
{
    private readonly IDataStore _data;
    private readonly IUnitOfWork _uow;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    /// <summary>
    /// Supplies the business record whose TimeZoneId TodayAsync uses to compute the local date.
    /// </summary>
    private readonly ReferenceData _reference;

    public PrivacyService(IDataStore data, IUnitOfWork uow, IAuditLog audit, IClock clock,
                          ReferenceData reference)
    {
        _data = data;
        _uow = uow;
        _audit = audit;
        _clock = clock;
        _reference = reference;
    }

    /// <summary>
    /// El tercero Colombia, computado: quiénes acceden al dato hoy, conforme está
    /// configurado el puesto — la fabricante siempre, la nube solo si el puesto tiene los
    /// respaldos activos, los proveedores facturadores y los canales salientes solo si
    /// están configurados. Nunca se invita al negocio a declarar un tercero que el
    /// programa no usa.
    /// </summary>
    public async Task<PrivacyOverviewDto> OverviewAsync(Actor actor, bool cloudBackups, CancellationToken ct = default)
    {
        // The permission check runs before any read, as in the other three instance operations.
        actor.Require("settings.manage");
        var today = await TodayAsync(ct);

        // Only DueOn of unanswered requests is fetched. Its count is the open total, and entries
        // strictly before today are overdue: with today 10 March, a request due 9 March counts and
        // one due 10 March does not.
        var open = await this._data.ListAsync(this._data.Query<DataRequest>()
            .Where(r => r.AnsweredOn == null)
            .Select(r => r.DueOn), ct);

        return new PrivacyOverviewDto(await ProcessorsAsync(cloudBackups, ct), open.Count, open.Count(d => d < today));
    }

    private async Task<IReadOnlyList<DataProcessorDto>> ProcessorsAsync(bool cloudBackups, CancellationToken ct)
    {
        // The manufacturer entry is added first, whatever the settings.
        var list = new List<DataProcessorDto>
        {
            new("VALTEVIK S.A.S. (fabricante del programa)", "Datos del negocio y de la instalación; en soporte, lo que el negocio muestre", "Licencia, actualizaciones y soporte técnico"),
        };
        // This flag comes from the caller, not from any stored settings row.
        if (cloudBackups)
        {
            list.Add(new DataProcessorDto("VALTEVIK S.A.S. — respaldo en la nube", "Copia cifrada de toda la base y copia custodiada de la clave de los respaldos", "Guardar el respaldo fuera del local y recuperarlo si el equipo se daña"));
        }
        // Only the first EInvoiceSettings row is consulted; with no row, no invoicing processor is
        // listed. The demo provider counts the same as the live one.
        var e = await this._data.FirstOrDefaultAsync(this._data.Query<EInvoiceSettings>(), ct);
        if (e is not null && (e.Provider == FiscalProvider.Taxxa || e.Provider == FiscalProvider.TaxxaDemo))
        {
            list.Add(new DataProcessorDto("Taxxa (proveedor tecnológico autorizado por la DIAN)", "Clientes de las facturas: documento, nombre, correo y dirección", "Facturación electrónica"));
        }
        // Payroll adds a second Taxxa entry with different data and purpose, so the same company
        // can appear twice.
        var p = await this._data.FirstOrDefaultAsync(this._data.Query<PayrollSettings>(), ct);
        if (p is not null && p.ElectronicEnabled)
        {
            list.Add(new DataProcessorDto("Taxxa (proveedor tecnológico autorizado por la DIAN)", "Empleados: documento, nombre, salario, pagos y deducciones", "Nómina electrónica"));
        }
        var m = await this._data.FirstOrDefaultAsync(this._data.Query<MessagingSettings>(), ct);
        // The null-conditional covers a missing MessagingSettings row, and blank values count as
        // not configured. Inside the branch m is non-null because SmtpHost had a value.
        if (!string.IsNullOrWhiteSpace(m?.SmtpHost))
        {
            list.Add(new DataProcessorDto($"Servidor de correo ({m.SmtpHost})", "Correo y nombre de clientes y empleados", "Enviar facturas, desprendibles y campañas"));
        }
        if (!string.IsNullOrWhiteSpace(m?.WhatsAppPhoneNumberId))
        {
            list.Add(new DataProcessorDto("Meta (WhatsApp Business)", "Celular y nombre de clientes", "Enviar mensajes y campañas por WhatsApp"));
        }
        return list;
    }

    /// <summary>Solicitudes abiertas primero (la que vence antes arriba), luego las respondidas.</summary>
    public async Task<IReadOnlyList<DataRequestDto>> ListAsync(Actor actor, bool openOnly, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var today = await TodayAsync(ct);
        IQueryable<DataRequest> query = this._data.Query<DataRequest>();
        if (openOnly)
        {
            query = query.Where(r => r.AnsweredOn == null);
        }
        // Ordering by the boolean puts open rows (false) before answered ones (true), each group
        // by due date ascending. Take(500) cuts from the end of that order, so answered requests
        // with the latest due dates drop first.
        var rows = await this._data.ListAsync(query.OrderBy(r => r.AnsweredOn != null).ThenBy(r => r.DueOn).Take(500), ct);
        return rows.Select(r => ToDto(r, today)).ToList();
    }

    public async Task<DataRequestDto> SaveAsync(Actor actor, Guid? id, SaveDataRequestRequest r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var today = await TodayAsync(ct);
        // The check uses the business-local date, so a request received today is accepted.
        if (r.ReceivedOn > today)
        {
            throw new AppException(AppErrorKind.Validation, "data_request.received_on", "La fecha de recibo no puede ser futura.");
        }
        DataRequest entity;
        try
        {
            if (id is null)
            {
                // Creation is stamped with the current UTC instant and the acting user.
                entity = new DataRequest((DataRequestKind)r.Kind, r.HolderName, r.HolderDocument, r.Contact, r.Details, r.ReceivedOn, this._clock.UtcNow, actor.UserId);
                this._data.Add(entity);
            }
            else
            {
                // An existing request must still be open to be edited.
                entity = await RequireAsync(id.Value, ct);
                if (!entity.IsOpen)
                {
                    throw AppException.Conflict("data_request.answered", "La solicitud ya se respondió: no se modifica.");
                }
                entity.Update((DataRequestKind)r.Kind, r.HolderName, r.HolderDocument, r.Contact, r.Details, r.ReceivedOn);
            }
        }
        catch (DomainException e)
        {
            // Domain validation failures from the constructor, Update or Respond keep their code
            // and message but surface as validation errors.
            throw new AppException(AppErrorKind.Validation, e.Code, e.Message);
        }
        // The action name depends on whether an id was given. DueOn is read from the entity after
        // it is built or updated, so the audit text shows the resulting due date.
        this._audit.Add(new AuditEntry(this._clock.UtcNow, id is null ? "privacy.request_created" : "privacy.request_updated", actor.UserId, null, actor.Terminal,
            $"{KindLabel(entity.Kind)} de {entity.HolderName} ({entity.HolderDocument}), vence {entity.DueOn:dd/MM/yyyy}"));
        // Runs after the audit entry is queued, so both go in the same save.
        await this._uow.SaveChangesAsync(ct);
        return ToDto(entity, today);
    }

    public async Task<DataRequestDto> AnswerAsync(Actor actor, Guid id, AnswerDataRequestRequest r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var today = await TodayAsync(ct);
        if (r.AnsweredOn > today)
        {
            throw new AppException(AppErrorKind.Validation, "data_request.answered_on", "La fecha de respuesta no puede ser futura.");
        }
        // The future-date check happens before the lookup, so an invalid date fails even for an
        // unknown id.
        var e = await RequireAsync(id, ct);
        if (!e.IsOpen)
        {
            throw AppException.Conflict("data_request.answered", "La solicitud ya se respondió.");
        }
        try
        {
            e.Respond(r.Answer, r.AnsweredOn);
        }
        catch (DomainException d)
        {
            throw new AppException(AppErrorKind.Validation, d.Code, d.Message);
        }
        this._audit.Add(new AuditEntry(this._clock.UtcNow, "privacy.request_answered", actor.UserId, null, actor.Terminal,
            $"{KindLabel(e.Kind)} de {e.HolderName} respondida el {r.AnsweredOn:dd/MM/yyyy}{(r.AnsweredOn > e.DueOn ? " (fuera de plazo)" : "")}"));
        await this._uow.SaveChangesAsync(ct);
        return ToDto(e, today);
    }

    /// <summary>
    /// Values outside the five named kinds fall back to the generic "Solicitud".
    /// </summary>
    public static string KindLabel(DataRequestKind kind) => kind switch
    {
        DataRequestKind.Query => "Consulta",
        DataRequestKind.Complaint => "Reclamo",
        DataRequestKind.Update => "Corrección",
        DataRequestKind.Deletion => "Supresión",
        DataRequestKind.Revocation => "Revocatoria",
        _ => "Solicitud",
    };

    /// <summary>
    /// An unknown id raises a not-found error instead of returning null.
    /// </summary>
    private async Task<DataRequest> RequireAsync(Guid id, CancellationToken ct) =>
        await this._data.FirstOrDefaultAsync(this._data.Query<DataRequest>().Where(r => r.Id == id), ct)
            ?? throw AppException.NotFound("data_request.not_found", "Solicitud no encontrada.");

    /// <summary>
    /// Overdue means still open and due strictly before today, so answered requests are never
    /// flagged. The kind is cast from the domain enum to the contract enum by numeric value.
    /// </summary>
    private static DataRequestDto ToDto(DataRequest r, DateOnly today) => new(
        r.Id, (DataRequestType)r.Kind, r.HolderName, r.HolderDocument, r.Contact, r.Details, r.ReceivedOn, r.DueOn,
        r.Answer, r.AnsweredOn, r.IsOpen && r.DueOn < today);

    private async Task<DateOnly> TodayAsync(CancellationToken ct)
    {
        var business = await this._reference.BusinessAsync(ct);
        // The date comes from the business time zone, so near midnight it can differ from the UTC
        // date.
        return DateOnly.FromDateTime(this._clock.ToLocal(this._clock.UtcNow, business.TimeZoneId));
    }
}
