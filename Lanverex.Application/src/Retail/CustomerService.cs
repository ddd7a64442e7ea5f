/*
 * Handles the customer use cases: paged search, lookup by id or document, building a save request
 * from RUT data, create and edit with restore of deleted customers, suppression of contact data,
 * and all-or-nothing spreadsheet import. Reads go through _data queries that are evaluated by
 * CountAsync, ListAsync, FirstOrDefaultAsync or AnyAsync. Changes to tracked Customer entities are
 * written only when _uow.SaveChangesAsync runs. Each mutating method checks the actor's
 * permissions before it touches any data. Document numbers are normalized the same way for lookup,
 * save and duplicate checks, so a number typed with dots or spaces still finds its customer.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;

namespace Lanverex.Application.Retail;

public sealed class CustomerService
{
    /// <summary>
    /// _data builds and runs queries, while _uow commits the changes tracked on the entities it
    /// returns. _tx is used only by ImportAsync, and _reference supplies the business profile rules
    /// that SaveAsync checks.
    /// </summary>
    private readonly IDataStore _data;
    private readonly IUnitOfWork _uow;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    private readonly ICustomerSpreadsheet _spreadsheet;
    private readonly ReferenceData _reference;
    private readonly ITransactionRunner _tx;

    public CustomerService(IDataStore data, IUnitOfWork uow, IAuditLog audit, IClock clock, ICustomerSpreadsheet spreadsheet, ReferenceData reference, ITransactionRunner tx)
    {
        _data = data;
        _uow = uow;
        _audit = audit;
        _clock = clock;
        _spreadsheet = spreadsheet;
        _reference = reference;
        _tx = tx;
    }

    public async Task<PagedResult<CustomerDto>> QueryAsync(string? search, int skip, int take, CancellationToken ct = default)
    {
        // Inactive customers never appear in search results, whether or not a search text is
        // given.
        IQueryable<Customer> q = _data.Query<Customer>().Where(c => c.IsActive);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            var key = await _data.SearchKeyAsync(s, ct);
            // With a key, each column matches on its folded key; without one, only the plain match is used.
            q = key is null
                ? q.Where(c => c.Name.Contains(s) || c.DocumentNumber.StartsWith(s) || (c.Email != null && c.Email.Contains(s)))
                : q.Where(c => c.NameKey.Contains(key)
                    || c.DocumentKey.StartsWith(key)
                    || (c.EmailKey != null && c.EmailKey.Contains(key)));
        }
        // The total is counted on the filtered query before paging, so it reports every match and
        // not just the rows on this page.
        var total = await _data.CountAsync(q, ct);
        // The final consumer sorts first, then the rest by name. Paging inputs are bounded: a skip
        // of -5 becomes 0, a take of 0 becomes 1, and a take of 1000 becomes 500.
        var items = await _data.ListAsync(q.OrderByDescending(c => c.IsFinalConsumer).ThenBy(c => c.Name).Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 500)), ct);
        return new PagedResult<CustomerDto>(items.Select(ToDto).ToList(), total);
    }

    /// <summary>
    /// RequireAsync does not filter on DeletedUtc, so this can return a deleted customer. An
    /// unknown id throws NotFound rather than returning null.
    /// </summary>
    public async Task<CustomerDto?> GetAsync(Guid id, CancellationToken ct = default)
        => ToDto(await RequireAsync(id, ct));

    public async Task<CustomerDto?> FindByDocumentAsync(CustomerDocType docType, string number, CancellationToken ct = default)
    {
        var type = (DocumentType)docType;
        // An input made only of spaces and dots normalizes to an empty string. That case returns
        // null without running a query, and deleted customers are never matched.
        var doc = NormalizeDocument(type, number);
        if (doc.Length == 0) return null;
        var c = await _data.FirstOrDefaultAsync(_data.Query<Customer>().Where(c => c.DocumentType == type && c.DocumentNumber == doc && c.DeletedUtc == null), ct);
        return c is null ? null : ToDto(c);
    }

    /// <summary>Convierte los datos del RUT en una solicitud de cliente lista para revisar y guardar.</summary>
    public static SaveCustomerRequest FromRut(CustomerDocType docType, string number, FiscalPartyInfo rut)
    {
        // An explicit company flag in the RUT data wins. When it is absent, a NIT document means
        // company and any other type means natural person.
        var company = rut.IsCompany ?? docType == CustomerDocType.Nit;
        // A city code is kept only when it is exactly five ASCII digits. If the department code is
        // not two characters, it is taken from the first two characters of the city code, so
        // "05001" yields "05".
        var city = rut.TownCode is { Length: 5 } t && t.All(char.IsAsciiDigit) ? t : null;
        var tax = TaxProfileDto.Empty with
        {
            PersonType = company ? PersonType.Company : PersonType.Natural,
            DepartmentCode = rut.DepartmentCode is { Length: 2 } d ? d : city?[..2],
            CityCode = city,
            Regime = rut.Regime is "48" or "49" ? rut.Regime : TaxProfileDto.Empty.Regime,
            Responsibilities = string.IsNullOrWhiteSpace(rut.Responsibilities) ? TaxProfileDto.Empty.Responsibilities : rut.Responsibilities.Trim(),
        };
        // This uses the type-free normalization, so the number is not validated here. Consent
        // starts as false, and the caller reviews the request before SaveAsync.
        return new SaveCustomerRequest(docType, NormalizeDocument(number), rut.Name.Trim().ToUpperInvariant(),
            rut.Email?.Trim().ToLowerInvariant(), rut.Phone?.Trim(), rut.Address?.Trim().ToUpperInvariant(), false, tax);
    }

    /// <summary>Quita espacios y puntos y pasa a mayúsculas, sin exigir que el documento sea válido.</summary>
    public static string NormalizeDocument(string? number)
        => new string((number ?? string.Empty).Where(c => !char.IsWhiteSpace(c) && c != '.').ToArray()).ToUpperInvariant();

    /// <summary>
    /// Only DomainException triggers the fallback. Any other exception from
    /// CustomerDocuments.Normalize reaches the caller.
    /// </summary>
    public static string NormalizeDocument(DocumentType type, string number)
    {
        // Si el documento no es válido para su tipo, se conserva solo limpio de espacios y puntos.
        try { return CustomerDocuments.Normalize(type, number); }
        catch (DomainException) { return NormalizeDocument(number); }
    }

    /// <summary>Guarda un cliente. En un alta, si existe un cliente borrado con el mismo documento, lo
    /// restaura con los datos recién capturados en vez de crear otro.</summary>
    public async Task<CustomerDto> SaveAsync(Actor actor, Guid? id, SaveCustomerRequest r, CancellationToken ct = default)
    {
        // Creating a customer is allowed with either sales.create or customers.manage. Editing
        // always needs customers.manage.
        if (id is null) { if (!actor.Has("sales.create")) actor.Require("customers.manage"); }   // alta rápida desde ventas
        else actor.Require("customers.manage");
        var type = (DocumentType)r.DocType;
        var doc = NormalizeDocument(type, r.DocumentNumber);
        // The conflict check looks only at non-deleted customers and excludes the one being
        // edited. A deleted customer with the same document falls through to the restore path
        // below instead of raising a conflict.
        if (await _data.AnyAsync(_data.Query<Customer>().Where(c => (int)c.DocumentType == (int)type && c.DocumentNumber == doc && c.Id != id && c.DeletedUtc == null), ct))
            throw AppException.Conflict("customer.document_taken", "Ya existe un cliente con ese documento.");
        Customer? c;
        if (id is null)
        {
            // The restored customer keeps its id and is overwritten with the new request data. The
            // restore is recorded as a separate audit entry.
            c = await _data.FirstOrDefaultAsync(_data.Query<Customer>().Where(c => (int)c.DocumentType == (int)type && c.DocumentNumber == doc && c.DeletedUtc != null), ct);
            if (c is not null)
            {
                c.Restore();
                c.Update(type, r.DocumentNumber, r.Name, r.Email, r.Phone, r.Address);
                _audit.Add(new AuditEntry(_clock.UtcNow, "masters.restored", actor.UserId, null, actor.Terminal, $"Cliente {c.Name}: vuelto a registrar con el mismo documento"));
            }
            else
            {
                c = new Customer(type, r.DocumentNumber, r.Name, r.Email, r.Phone, r.Address);
                _data.Add(c);
            }
        }
        else
        {
            c = await RequireAsync(id.Value, ct);
            c.Update(type, r.DocumentNumber, r.Name, r.Email, r.Phone, r.Address);
        }
        // The email and tax-data checks run after the entity has been changed but before
        // SaveChangesAsync. Failing either check throws before this call commits anything.
        var profile = await _reference.BusinessAsync(ct);
        if (profile.RequireCustomerEmail && string.IsNullOrWhiteSpace(r.Email))
            throw new AppException(AppErrorKind.Validation, "customer.email_required", "Indique el correo del cliente: se usa para enviarle la factura electrónica.");
        TaxProfiles.Apply(c.Tax, r.Tax, r.Address, profile.RequireCustomerTaxData);
        c.SetConsent(r.DataConsent, _clock.UtcNow);
        await _uow.SaveChangesAsync(ct);
        return ToDto(c);
    }

    /// <summary>Suprime los datos de contacto del cliente a petición del titular y lo deja registrado en la
    /// auditoría. El consumidor final no se puede suprimir.</summary>
    public async Task SuppressAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        actor.Require("customers.manage");
        var c = await RequireAsync(id, ct);
        // The final-consumer check runs after RequireAsync, so an unknown id reports NotFound
        // first.
        if (c.IsFinalConsumer) throw AppException.Conflict("customer.final_consumer", "El consumidor final no se puede suprimir.");
        c.SuppressContactData();
        // The audit entry stores the document number, which identifies the customer after the
        // contact data has been removed.
        _audit.Add(new AuditEntry(_clock.UtcNow, "customers.data_suppressed", actor.UserId, null, actor.Terminal, c.DocumentNumber ?? ""));
        await _uow.SaveChangesAsync(ct);
    }

    public async Task<ImportResultDto> ImportAsync(Actor actor, Stream content, string fileName, CancellationToken ct = default)
    {
        actor.Require("customers.manage");
        var rows = await _spreadsheet.ReadAsync(content, fileName, ct);
        var errors = new List<ImportErrorDto>();
        int created = 0, updated = 0;
        try
        {
            // Errors and counters are reset at the start of the delegate, so any rerun of the
            // delegate starts from an empty list and zero counts.
            await _tx.RunAsync(async () => {
                errors.Clear();
                created = updated = 0;
                await ImportRowsAsync(rows, errors, () => created++, () => updated++, ct);
                // Any row error discards every row of the file. The errors list lives outside the
                // delegate, so it survives the rollback and is returned with zero counts.
                if (errors.Count > 0) throw new ImportRejected();   // aborta la transacción: todo o nada
                return 0;
            }, ct);
        }
        catch (ImportRejected)
        {
            return new ImportResultDto(0, 0, errors);
        }
        return new ImportResultDto(created, updated, errors);
    }

    /// <summary>
    /// This private type is used only to abort the transaction. Being private, it cannot be
    /// confused with an exception thrown by other code.
    /// </summary>
    private sealed class ImportRejected : Exception { }

    private async Task ImportRowsAsync(IReadOnlyList<CustomerSheetRow> rows, List<ImportErrorDto> errors, Action created, Action updated, CancellationToken ct)
    {
        // count increases only for rows that were saved; skipped rows and failed rows are not
        // counted. Tracked entities are released after every 250 saved rows, so memory stays
        // bounded on large files.
        var count = 0;
        foreach (var row in rows)
        {
            // Only DomainException is recorded per row, and the loop then continues. This reports
            // every bad row in one pass, while any other exception ends the import.
            try
            {
                if (string.IsNullOrWhiteSpace(row.Document) || string.IsNullOrWhiteSpace(row.Name))
                    throw new DomainException("import.required", "Documento y nombre son obligatorios.");
                // The number is cleaned the same way as NormalizeDocument(string), so the
                // final-consumer check compares the cleaned form.
                var doc = new string(row.Document.Where(c => !char.IsWhiteSpace(c) && c != '.').ToArray()).ToUpperInvariant();
                if (doc == "222222222222") continue;                 // el consumidor final del sistema, no se importa
                var type = ParseDocType(row.DocType, doc);
                // An invalid number throws DomainException here, so the row becomes an import
                // error instead of falling back to the cleaned form as in SaveAsync.
                doc = CustomerDocuments.Normalize(type, doc);        // valida y normaliza según el tipo
                // The lookup matches on type and number, as SaveAsync does, including deleted
                // customers.
                var c = await _data.FirstOrDefaultAsync(_data.Query<Customer>().Where(c => c.DocumentType == type && c.DocumentNumber == doc), ct);
                if (c is null)
                {
                    c = new Customer(type, doc, row.Name, row.Email, row.Phone, row.Address);
                    if (row.Consent == true) c.SetConsent(true, _clock.UtcNow);
                    _data.Add(c);
                    created();
                }
                else
                {
                    if (c.DeletedUtc.HasValue) c.Restore();
                    // Blank email, phone or address cells keep the stored values instead of
                    // clearing them. Consent changes only when the cell has a value.
                    c.Update(type, doc, row.Name, row.Email ?? c.Email, row.Phone ?? c.Phone, row.Address ?? c.Address);
                    if (row.Consent.HasValue) c.SetConsent(row.Consent.Value, _clock.UtcNow);
                    updated();
                }
                await _uow.SaveChangesAsync(ct);
                if (++count % 250 == 0) _uow.ForgetTracked();
            }
            catch (DomainException ex)
            {
                errors.Add(new ImportErrorDto(row.Row, ex.Message));
            }
        }
    }

    /// <summary>Tipo de documento de una fila de importación: acepta los códigos numéricos del tipo, los
    /// nombres y abreviaturas usuales (CC/CE/TI/PA/PEP/PPT/NIT) y, cuando no reconoce la casilla, deduce NIT
    /// si el número lleva guion y cédula en otro caso.</summary>
    internal static DocumentType ParseDocType(string? text, string document)
    {
        // Dots are removed before matching, so "c.c." becomes "CC". A numeric text is accepted
        // only if it is a defined DocumentType value.
        var t = (text ?? string.Empty).Trim().ToUpperInvariant().Replace(".", "");
        if (int.TryParse(t, out var n)
            && Enum.IsDefined(typeof(DocumentType), n))
            return (DocumentType)n;
        return t switch
        {
            "CC" or "CEDULA" or "CÉDULA" or "CEDULA DE CIUDADANIA" or "CÉDULA DE CIUDADANÍA" => DocumentType.CedulaCiudadania,
            "NIT" => DocumentType.Nit,
            "CE" or "CEDULA DE EXTRANJERIA" or "CÉDULA DE EXTRANJERÍA" => DocumentType.CedulaExtranjeria,
            "TI" or "TARJETA DE IDENTIDAD" => DocumentType.TarjetaIdentidad,
            "PA" or "PP" or "PASAPORTE" => DocumentType.Pasaporte,
            "PPT" => DocumentType.Ppt,
            "PEP" => DocumentType.Pep,
            _ => document.Contains('-') ? DocumentType.Nit : DocumentType.CedulaCiudadania,
        };
    }

    private async Task<Customer> RequireAsync(Guid id, CancellationToken ct)
        => await _data.FirstOrDefaultAsync(_data.Query<Customer>().Where(c => c.Id == id), ct)
            ?? throw AppException.NotFound("customer.not_found", "Cliente no encontrado.");


    /// <summary>
    /// The document type is converted to the contract enum by its numeric value. The tax profile is
    /// mapped by TaxProfiles.
    /// </summary>
    public static CustomerDto ToDto(Customer c) => new(c.Id, (CustomerDocType)c.DocumentType, c.DocumentNumber, c.Name, c.Email, c.Phone, c.Address, c.IsFinalConsumer, c.DataConsent, c.DataConsentUtc, c.IsActive, TaxProfiles.ToDto(c.Tax));
}
