using Lanverex.Application.Abstractions;
using Lanverex.Application.Reporting.Documents;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting;

/// <summary>
/// Lo que el gerente trabaja en «Reportes y diseños»: administrar los diseños, asignar uno a cada
/// documento de impresión de su instalación, y editar un diseño con el lienzo del cliente.
///
/// Se divide en dos mitades que comparten nombres y validación pero no lógica: los diseños de
/// lista los corre <see cref="RenderAsync"/> sobre un <see cref="ReportDataSet"/>; los de
/// documento los corre <see cref="DesignedDocuments"/> sobre los datos del documento.
/// </summary>
public sealed class ReportDesignerService
{
    private readonly IDataStore _data;
    private readonly IUnitOfWork _uow;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    private readonly ReferenceData _reference;
    private readonly ReportSources _sources;
    private readonly IReportPdfWriter _pdf;
    private readonly SiteScope _sites;
    private readonly DesignedDocuments _documents;
    private readonly ReportTemplateCatalog _catalog;
    private readonly IEnumerable<IReportListSource> _listSources;

    public const int MaxRows = 50_000;
    private const int MaxImageChars = 1_400_000;
    /// <summary>
    /// Available is checked again each time ListSources is enumerated. Nothing is cached, so a
    /// source that stops being available drops out of every lookup that goes through here.
    /// </summary>
    private IEnumerable<IReportListSource> ListSources => _listSources.Where(s => s.Available);
    /// <summary>
    /// The order matters. RequireSource, ImportAsync and ListAsync take the first key match,
    /// ignoring case, so a built-in source wins over a list source with the same key, and a list
    /// source wins over a document.
    /// </summary>
    private IEnumerable<ReportSourceDto> AllSources => _sources.List().Concat(ListSources.Select(s => s.Info)).Concat(_documents.All.Select(d => d.Info));

    public ReportDesignerService(IDataStore data, IUnitOfWork uow, IAuditLog audit, IClock clock,
        ReferenceData reference, ReportSources sources, IReportPdfWriter pdf, SiteScope sites,
        DesignedDocuments documents, ReportTemplateCatalog catalog,
        IEnumerable<IReportListSource> listSources)
    {
        _data = data;
        _uow = uow;
        _audit = audit;
        _clock = clock;
        _reference = reference;
        _sources = sources;
        _pdf = pdf;
        _sites = sites;
        _documents = documents;
        _catalog = catalog;
        _listSources = listSources;
    }

    /// <summary>Qué se le deja diseñar (además de las listas, las fuentes «doc:» de documentos).</summary>
    public IReadOnlyList<ReportSourceDto> Sources(Actor actor)
    {
        actor.Require("reports.view");
        return AllSources.ToList();
    }

    public async Task<IReadOnlyList<ReportTemplateSummaryDto>> ListAsync(Actor actor,
        CancellationToken ct = default)
    {
        actor.Require("reports.view");
        // Lo de fábrica debe estar en la base antes de listarlo: si se listara primero
        // y se sembrara después, el primer abrir del diseñador volvería a mostrar la
        // lista vacía y solo el segundo recargar los del Lanverex.
        await _catalog.SyncAsync(ct);
        // Soft-deleted templates (DeletedUtc set) are hidden here and in RequireAsync and
        // NamesAsync, so a removed factory design never shows up or blocks a name.
        var list = await _data.ListAsync(_data.Query<ReportTemplate>()
            .Where(t => t.DeletedUtc == null)
            .OrderBy(t => t.Name), ct);
        // Cuántos documentos usa cada diseño.
        var assignments = await _data.ListAsync(_data.Query<DocumentDesign>().Select(d => d.TemplateId), ct);
        // Each DocumentDesign row counts once, so a template used by one kind in three sites
        // reports 3. Templates with no rows get 0 from GetValueOrDefault.
        var assigned = assignments
            .GroupBy(x => x)
            .ToDictionary(g => g.Key, g => g.Count());
        // GroupBy before ToDictionary keeps duplicate keys from throwing. The first source in
        // AllSources order supplies the display name.
        var names = AllSources.GroupBy(s => s.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        return list.Select(t =>
        {
            // If a template's source is no longer offered, it still lists, showing its raw
            // SourceKey as the name and IsDocument false.
            var source = names.GetValueOrDefault(t.SourceKey);
            var layout = ReportLayout.FromJson(t.LayoutJson);
            return new ReportTemplateSummaryDto(t.Id, t.Name, t.Description, t.SourceKey,
                source?.Name ?? t.SourceKey, t.CreatedUtc, t.UpdatedUtc, _catalog.Info(t), layout.PageSize,
                source?.IsDocument == true,
                assigned.GetValueOrDefault(t.Id));
        }).ToList();
    }

    public async Task<ReportTemplateDto> GetAsync(Actor actor, Guid id,
        CancellationToken ct = default)
    {
        actor.Require("reports.view");
        return ToDto(await RequireAsync(id, ct));
    }

    /// <summary>Crea un diseño nuevo, arrancado con una estructura que ya funciona.</summary>
    public async Task<ReportTemplateDto> CreateAsync(Actor actor, CreateReportTemplateRequest r,
        CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var source = RequireSource(r.SourceKey);
        // Document sources start from a factory document layout. List sources start from a
        // generated table built from the requested columns.
        var layout = source.IsDocument ? DocumentStarter(source, r.PageSize) : Starter(source, r);
        var template = new ReportTemplate(r.Name, r.Description, source.Key, layout.ToJson(),
            _clock.UtcNow);
        _data.Add(template);
        _audit.Add(new AuditEntry(_clock.UtcNow, "report.created", actor.UserId,
            terminal: actor.Terminal, details: template.Name));
        await _uow.SaveChangesAsync(ct);
        return ToDto(template);
    }

    /// <summary>Guarda el diseño completo (nombre, fuente y estructura).</summary>
    public async Task<ReportTemplateDto> SaveAsync(Actor actor, Guid id,
        SaveReportTemplateRequest r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var template = await RequireAsync(id, ct);
        var source = RequireSource(r.SourceKey);
        // Validate checks the layout exactly as the client sent it. Normalize only runs once those
        // values are known to be in range.
        Validate(r.Layout, source);
        r.Layout.Normalize();
        // La etiqueta y el rollo imprimen por impresoras distintas: cambiarle el tamaño a un diseño
        // que ya imprime un documento dejaría ese documento a trabajos de otra impresora.
        await RequireCompatibleAsync(template.Id, r.Layout, ct);
        template.Update(r.Name, r.Description, source.Key, r.Layout.ToJson(), _clock.UtcNow);
        _audit.Add(new AuditEntry(_clock.UtcNow, "report.saved", actor.UserId,
            terminal: actor.Terminal, details: template.Name));
        await _uow.SaveChangesAsync(ct);
        return ToDto(template);
    }

    /// <summary>Arma un diseño nuevo a partir de otro (su tamaño de página se queda).</summary>
    public async Task<ReportTemplateDto> DuplicateAsync(Actor actor, Guid id,
        CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var original = await RequireAsync(id, ct);
        // The name set is compared ignoring case, so "Ventas (copia)" is taken even if the
        // existing one is "ventas (copia)".
        var name = CopyName(original.Name, await NamesAsync(ct));
        var copy = new ReportTemplate(name,
            original.Description, original.SourceKey, original.LayoutJson, _clock.UtcNow);
        _data.Add(copy);
        _audit.Add(new AuditEntry(_clock.UtcNow, "report.duplicated", actor.UserId,
            terminal: actor.Terminal, details: $"{original.Name} → {name}"));
        await _uow.SaveChangesAsync(ct);
        return ToDto(copy);
    }

    /// <summary>
    /// Quita un diseño. Si era de fábrica no se borra de verdad: queda marcado para que la próxima
    /// actualización no lo vuelva a traer, y en la vista aparece de nuevo para sacarlo.
    /// </summary>
    public async Task DeleteAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var template = await RequireAsync(id, ct);
        // Every assignment of this template is dropped in the same save, so those documents fall
        // back to the built-in design instead of pointing at a missing template.
        foreach (var row in await _data.ListAsync(
                     _data.Query<DocumentDesign>().Where(d => d.TemplateId == id), ct))
        {
            _data.Remove(row);
        }
        if (template.IsFactory)
        {
            template.MarkDeleted(actor.UserId, _clock.UtcNow);
        }
        else
        {
            _data.Remove(template);
        }
        _audit.Add(new AuditEntry(_clock.UtcNow, "report.deleted", actor.UserId,
            terminal: actor.Terminal, details: template.Name));
        await _uow.SaveChangesAsync(ct);
    }

    /// <summary>Trae de nuevo el diseño de fábrica y devuelve el que quedó en la base.</summary>
    public async Task<ReportTemplateDto> RestoreFactoryAsync(Actor actor, Guid id,
        CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var template = await RequireAsync(id, ct);
        _catalog.Restore(template);
        _audit.Add(new AuditEntry(_clock.UtcNow, "report.factory_restored", actor.UserId,
            terminal: actor.Terminal, details: template.Name));
        await _uow.SaveChangesAsync(ct);
        return ToDto(template);
    }

    /// <summary>El diseño en el archivo que se intercambia con el encargado de datos.</summary>
    public async Task<ReportTemplateFile> ExportAsync(Actor actor, Guid id,
        CancellationToken ct = default)
    {
        actor.Require("reports.view");
        var t = await RequireAsync(id, ct);
        // Export changes no data, but the audit entry still needs SaveChangesAsync to be stored.
        _audit.Add(new AuditEntry(_clock.UtcNow, "report.exported", actor.UserId,
            terminal: actor.Terminal, details: t.Name));
        await _uow.SaveChangesAsync(ct);
        // Format name and version 1 must match what ImportAsync accepts. Raising the version here
        // makes older installs reject these files.
        return new ReportTemplateFile("lanverex-diseno", 1,
            t.Name, t.Description, t.SourceKey, ReportLayout.FromJson(t.LayoutJson),
            _clock.UtcNow, t.FactoryKey, t.FactoryVersion);
    }

    /// <summary>Recibe un diseño del archivo y lo guarda como uno más del negocio.</summary>
    public async Task<ReportTemplateDto> ImportAsync(Actor actor, ReportTemplateFile? file,
        CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        if (file is null || file.Format != "lanverex-diseno" || file.Layout is null)
        {
            throw new AppException(AppErrorKind.Validation, "report.file",
                "El archivo no es un diseño de Lanverex.");
        }
        // Un archivo de una versión futura puede traer campos que esta versión no entiende:
        // no se arriesga a guardarlo al revés.
        if (file.FormatVersion > 1)
        {
            throw new AppException(AppErrorKind.Validation, "report.file_version",
                "El diseño viene de una versión más nueva de Lanverex. " +
                "Actualice esta instalación para abrirlo.");
        }
        // The source key is matched ignoring case. The stored key is the installed source's own
        // spelling, not the file's.
        var source = AllSources.FirstOrDefault(s => Same(s.Key, file.SourceKey))
            ?? throw new AppException(AppErrorKind.Validation, "report.file_source",
                "Esta versión de Lanverex no tiene la fuente de datos de ese diseño.");
        // Validate runs with the electronic check on, so an imported "doc:venta" layout must carry
        // every field in ElectronicRequired.
        Validate(file.Layout, source);
        file.Layout.Normalize();

        var taken = await NamesAsync(ct);
        var name = string.IsNullOrWhiteSpace(file.Name) ? "Diseño importado" : file.Name.Trim();
        // The 64-character cut is applied before the suffix, so a unique name can exceed 64 by the
        // length of " (importado N)".
        if (name.Length > 64)
        {
            name = name[..64];
        }
        var unique = name;
        // Names are tried as "X", "X (importado)", "X (importado 2)", "X (importado 3)"… until one
        // is not in the case-insensitive taken set.
        for (var copy = 1; taken.Contains(unique); copy++)
        {
            unique = copy == 1 ? $"{name} (importado)" : $"{name} (importado {copy})";
        }
        // Sin FactoryKey a propósito: llega de otro negocio y no es versión de este. Si trájera la clave
        // de fábrica se colaría otro diseño de fábrica con el mismo nombre.
        var template = new ReportTemplate(unique, file.Description, source.Key,
            file.Layout.ToJson(), _clock.UtcNow);
        _data.Add(template);
        _audit.Add(new AuditEntry(_clock.UtcNow, "report.imported", actor.UserId,
            terminal: actor.Terminal, details: unique));
        await _uow.SaveChangesAsync(ct);
        return ToDto(template);
    }

    // --- diseños de documento (facturas, tiquetes, etiquetas) --------------------------------
    // Un documento tiene un diseño por instalación: el de la factura de la sede principal vale
    // también para las demás mientras una no asigne el suyo. Una fila con SiteId vacío es el de
    // todas las sedes. Si la fila falta o su diseño no existe hoy, sale el que trae el Lanverex.

    /// <summary>
    /// Cada documento de impresión con el diseño que lo imprime en esta instalación. La lista la
    /// manda <see cref="PrintDocumentKinds"/>, no la base: un documento nuevo aparece solo y queda
    /// «clásico» hasta que le asignen uno.
    /// </summary>
    public async Task<IReadOnlyList<DocumentDesignDto>> DocumentDesignsAsync(Actor actor,
        CancellationToken ct = default)
    {
        actor.Require("reports.view");
        await _catalog.SyncAsync(ct);
        var rows = await _data.ListAsync(_data.Query<DocumentDesign>(), ct);
        var templateIds = rows.Select(r => r.TemplateId).Distinct().ToList();
        var names = await _data.ListAsync(_data.Query<ReportTemplate>()
            .Where(t => templateIds.Contains(t.Id))
            .Select(t => new { t.Id, t.Name }), ct);
        var templates = names.ToDictionary(t => t.Id, t => t.Name);
        var siteIds = rows.Where(r => r.SiteId is not null).Select(r => r.SiteId!.Value).Distinct().ToList();
        var sites = await _data.ListAsync(_data.Query<Branch>()
            .Where(b => siteIds.Contains(b.Id))
            .Select(b => new { b.Id, b.Name }), ct);
        var sitesById = sites.ToDictionary(b => b.Id, b => b.Name);

        // También las listas que se imprimen como documento. Sin esto una que nadie ha guardado no
        // aparece nunca: esta vista manda sobre la fuente, no al revés.
        var custom = PrintDocumentKinds.All
            .Select(k => (Kind: (PrintDocumentKind?)k, k.Name))
            .Concat(ListSources.Select(s => (Kind: PrintDocumentKinds.Find(s.Info.Key), s.Info.Name)))
            .Where(k => k.Kind is not null)
            .ToList();
        var result = new List<DocumentDesignDto>();
        foreach (var (kind, name) in custom)
        {
            // The all-sites entry is added for every kind even with no row. TemplateId and name
            // stay null, which the view shows as the classic design.
            var row = rows.FirstOrDefault(r => Same(r.Kind, kind!.Key) && r.SiteId is null);
            result.Add(new DocumentDesignDto(kind!.Key, name, kind.Group, kind.DefaultPage, null, null,
                row?.TemplateId, row is null ? null : templates.GetValueOrDefault(row.TemplateId)));
            // Per-site overrides follow their kind's all-sites entry, one entry per stored row.
            foreach (var site in rows.Where(r => Same(r.Kind, kind.Key) && r.SiteId is not null))
            {
                result.Add(new DocumentDesignDto(kind.Key, name, kind.Group, kind.DefaultPage, site.SiteId,
                    sitesById.GetValueOrDefault(site.SiteId!.Value), site.TemplateId,
                    templates.GetValueOrDefault(site.TemplateId)));
            }
        }
        return result;
    }

    /// <summary>
    /// Asigna un diseño a un documento, en una sede o en todas; sin diseño el documento vuelve al
    /// clásico.
    /// </summary>
    public async Task AssignAsync(Actor actor, AssignDocumentDesignRequest r,
        CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var kind = PrintDocumentKinds.Find(r.Kind)
            ?? throw new AppException(AppErrorKind.Validation, "design.kind",
                "Ese documento no se puede diseñar.");
        // A null SiteId means the assignment applies to all sites, so only a given id is checked
        // against Branch.
        if (r.SiteId is { } siteId
            && !await _data.AnyAsync(_data.Query<Branch>().Where(b => b.Id == siteId), ct))
        {
            throw new AppException(AppErrorKind.Validation, "design.site", "La sede no existe.");
        }
        // At most one row per kind and site is kept: an existing row is reused through Use, not
        // added again.
        var row = await _data.FirstOrDefaultAsync(_data.Query<DocumentDesign>()
            .Where(d => d.Kind == kind.Key && d.SiteId == r.SiteId), ct);
        string detail;
        if (r.TemplateId is not { } tid)
        {
            // Se vuelve al diseño clásico: basta con quitar la fila.
            if (row is not null)
            {
                _data.Remove(row);
            }
            detail = $"{kind.Name}: diseño clásico";
        }
        else
        {
            var template = await RequireAsync(tid, ct);
            // The template must be built on the kind's own source, compared ignoring case.
            // Otherwise its fields would not exist in the document's data.
            if (!Same(template.SourceKey, kind.SourceKey))
            {
                throw new AppException(AppErrorKind.Validation, "design.source",
                    $"Ese diseño no es de «{kind.Name}». Elija uno hecho con la fuente de ese documento.");
            }
            var layout = ReportLayout.FromJson(template.LayoutJson);
            // The page check compares the stored layout's PageSize, so a roll kind only takes roll
            // layouts and a sheet kind only takes sheet sizes.
            if (!kind.Accepts(layout.PageSize))
            {
                var need = kind.Output switch
                {
                    DocumentOutput.Roll => "de rollo de 80 o 58 mm",
                    DocumentOutput.Label => "de etiqueta (medida libre)",
                    _ => "de carta, media carta, oficio o A4",
                };
                throw new AppException(AppErrorKind.Validation, "design.page",
                    $"Ese documento sale {(kind.Output == DocumentOutput.Roll ? "por la impresora de tiquetes" : kind.Output == DocumentOutput.Label ? "por la impresora de etiquetas" : "en hoja")}: elija un diseño {need}.");
            }
            if (row is null)
            {
                _data.Add(new DocumentDesign(kind.Key, r.SiteId, template.Id));
            }
            else
            {
                row.Use(template.Id);
            }
            detail = $"{kind.Name}: {template.Name}";
        }
        _audit.Add(new AuditEntry(_clock.UtcNow, "report.assigned", actor.UserId,
            terminal: actor.Terminal, details: detail));
        await _uow.SaveChangesAsync(ct);
    }

    // --- vista previa del diseñador ------------------------------------------------------------
    // Se abre sin haber guardado nada, así que manda el diseño en construcción (lo traen layout y
    // source) y no el que está en la base. Los datos salen del documento con el número pedido.

    /// <summary>La vista previa de un documento, lista para abrirse sola en el navegador.</summary>
    public async Task<(byte[] Pdf, string Name)> PreviewDocumentAsync(Actor actor,
        PreviewDocumentRequest r, CancellationToken ct = default)
    {
        var (built, name) = await BuildPreviewAsync(actor, r, ct);
        // Lowercased, with every character that is not a letter or digit turned into '-' and the
        // ends trimmed. For example, "Factura POS" becomes "factura-pos.pdf". Inner runs of dashes
        // are kept, and an all-symbol name falls back to "documento".
        var file = string.Concat((name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-'))).Trim('-');
        return (_pdf.Write(built), (file.Length == 0 ? "documento" : file) + ".pdf");
    }

    /// <summary>Como <see cref="PreviewDocumentAsync"/>, pero ya como el documento que se imprime: partido en páginas/rollos y pasado por las reglas de papel (color, recortes).</summary>
    public async Task<PrintDocumentDto> PreviewDocumentPrintAsync(Actor actor,
        PreviewDocumentRequest r, CancellationToken ct = default)
    {
        var (built, name) = await BuildPreviewAsync(actor, r, ct);
        return DesignedDocuments.ToPrint(built, name, openDrawer: false);
    }

    /// <summary>Arma el documento de la vista previa a partir del diseño que viene en la petición (sin
    /// guardarlo) o del guardado, corre la fuente con el número de prueba y devuelve el documento armado.</summary>
    private async Task<(ReportDocument Built, string Name)> BuildPreviewAsync(
        Actor actor, PreviewDocumentRequest r, CancellationToken ct)
    {
        actor.Require("reports.view");
        ReportLayout layout;
        string source;
        string name;
        // An unsaved layout needs "settings.manage" on top of "reports.view". A saved one is
        // previewed with "reports.view" alone.
        if (r.Layout is not null)
        {
            // Ver un diseño sin guardar es cosa de quien diseña.
            actor.Require("settings.manage");
            layout = r.Layout;
            source = r.SourceKey ?? "";
            // The stored name is only used for the file and run header. An unknown TemplateId just
            // yields "Vista previa".
            name = r.TemplateId is { } tid
                ? await _data.FirstOrDefaultAsync(_data.Query<ReportTemplate>()
                      .Where(t => t.Id == tid).Select(t => t.Name), ct) ?? "Vista previa"
                : "Vista previa";
        }
        else
        {
            var template = await RequireAsync(r.TemplateId ?? Guid.Empty, ct);
            layout = ReportLayout.FromJson(template.LayoutJson);
            source = template.SourceKey;
            name = template.Name;
        }
        var document = _documents.Source(source)
            ?? throw new AppException(AppErrorKind.Validation, "report.not_document",
                "Esa fuente de datos no es un documento.");
        // The electronic-field check is off so an incomplete sales layout can still be previewed
        // while it is being built. Save and import still enforce it.
        Validate(layout, document.Info, electronicCheck: false);
        // r.Number chooses which document supplies the sample data. RenderAsync always passes null
        // here.
        var (data, _) = await _documents.PreviewDataAsync(document, r.Number, ct);
        var info = await _documents.RunInfoAsync(name, ct);
        var builtIt = ReportEngine.Build(layout, data, info);
        return (builtIt, name);
    }

    // --- correr el reporte ---------------------------------------------------
    public async Task<(byte[] Pdf, string Name)> RenderAsync(Actor actor,
        RenderReportRequest r, CancellationToken ct = default)
    {
        actor.Require("reports.view");
        ReportLayout layout;
        string sourceKey;
        string name;
        if (r.Layout is not null)
        {
            // Correr un diseño sin guardar es cosa de quien diseña; uno guardado basta con poder
            // ver reportes.
            actor.Require("settings.manage");
            sourceKey = RequireSource(r.SourceKey).Key;
            layout = r.Layout;
            name = r.TemplateId is { } tid
                ? await _data.FirstOrDefaultAsync(_data.Query<ReportTemplate>()
                      .Where(t => t.Id == tid).Select(t => t.Name), ct) ?? "Vista previa"
                : "Vista previa";
        }
        else
        {
            var template = await RequireAsync(r.TemplateId ?? Guid.Empty, ct);
            layout = ReportLayout.FromJson(template.LayoutJson);
            sourceKey = template.SourceKey;
            name = template.Name;
        }
        // RequireSource runs again on the saved path, so a template whose source disappeared fails
        // with "report.source" before rendering.
        var source = RequireSource(sourceKey);
        // Los documentos salen por su propia pierna.
        if (source.IsDocument)
        {
            return await PreviewDocumentAsync(actor,
                new PreviewDocumentRequest(r.TemplateId, sourceKey, r.Layout, null), ct);
        }
        Validate(layout, source, electronicCheck: false);
        var business = await _reference.BusinessAsync(ct);
        // "Today" is the business's local date, not the server's UTC date.
        var now = _clock.ToLocal(_clock.UtcNow, business.TimeZoneId);
        var today = DateOnly.FromDateTime(now);
        // A missing From means today, and a missing To means the same day as From. Reversed dates
        // are swapped, not rejected.
        var from = r.From ?? today;
        var to = r.To ?? from;
        if (to < from)
        {
            (from, to) = (to, from);
        }
        // DayNumber difference is 0 for a single day, so up to 3,661 calendar days pass. Ten years
        // is about 3,652 days, which leaves a little room for leap days. Sources without a date
        // range skip this check.
        if (source.UsesDateRange && to.DayNumber - from.DayNumber > 3660)
        {
            throw new AppException(AppErrorKind.Validation, "report.range",
                "El periodo no puede pasar de diez años.");
        }
        var data = await LoadListAsync(actor, source, new ReportPeriod(from, to), r.Filters, ct);
        // The limit is checked after the whole data set is loaded, so it caps the PDF size, not
        // the query cost.
        if (data.Rows.Count > MaxRows)
        {
            throw new AppException(AppErrorKind.Validation, "report.rows",
                $"El reporte tiene {data.Rows.Count:N0} filas. Acorte el periodo (máximo {MaxRows:N0}).");
        }
        // From and To only appear on the header for date-range sources. For the rest they are
        // null.
        var info = new ReportRunInfo(business.TradeName ?? business.Name, business.TaxId, name,
            source.UsesDateRange ? from : (DateOnly?)null, source.UsesDateRange ? to : (DateOnly?)null,
            now, _reference.BusinessLogo(business));
        var built = ReportEngine.Build(layout, data, info);
        // The same file-name rule as the preview, plus the local run time. "Ventas por día"
        // becomes "ventas-por-día-yyyyMMdd-HHmm.pdf", since accented letters count as letters.
        var stem = string.Concat(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-')).Trim('-');
        return (_pdf.Write(built), $"{(stem.Length == 0 ? "reporte" : stem)}-{now:yyyyMMdd-HHmm}.pdf");
    }

    /// <summary>
    /// El reporte de la página «Reportes» con el diseño que el gerente le asignó. Devuelve null si no
    /// tiene uno, o si el asignado no calza con la fuente o con los filtros que están en pantalla;
    /// entonces sale el de siempre.
    /// </summary>
    public async Task<(byte[] Pdf, string Name)?> RenderAssignedReportAsync(Actor actor, string reportKey,
        DateOnly? from, DateOnly? to, IReadOnlyDictionary<string, string>? filters,
        CancellationToken ct = default)
    {
        actor.Require("reports.view");
        // Only list sources registered under "reporte:" plus the page key can be overridden. Any
        // other key returns null.
        var key = $"reporte:{reportKey}";
        var source = ListSources.FirstOrDefault(s => Same(s.Info.Key, key));
        if (source is null)
        {
            return null;
        }
        var row = await _documents.AssignedAsync(key, null, ct);
        // Null instead of an error in every mismatch case lets the caller print the standard
        // report. Fits judges the stored layout against the filters currently shown.
        if (row is null || !Same(row.SourceKey, key) || !source.Fits(ReportLayout.FromJson(row.LayoutJson), filters))
        {
            return null;
        }
        // Passing the template id with no layout sends RenderAsync down the saved path, which only
        // needs "reports.view".
        var report = await RenderAsync(actor, new RenderReportRequest(row.Id, null, null, from, to, filters), ct);
        return report;
    }

    /// <summary>La pierna de <see cref="RenderAsync"/> para las listas.</summary>
    private async Task<ReportDataSet> LoadListAsync(Actor actor, ReportSourceDto source,
        ReportPeriod period, IReadOnlyDictionary<string, string>? filters, CancellationToken ct)
    {
        // List sources get the actor and the screen filters. Built-in sources ignore the filters
        // and are limited to the sites the actor may see.
        var list = ListSources.FirstOrDefault(s => Same(s.Info.Key, source.Key));
        if (list is not null)
        {
            return await list.LoadAsync(actor, period, filters, ct);
        }
        var sites = await _sites.ForAsync(actor, ct);
        return await _sources.LoadAsync(source.Key, period, ct, sites);
    }

    private static bool Same(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private async Task<HashSet<string>> NamesAsync(CancellationToken ct) =>
        (await _data.ListAsync(_data.Query<ReportTemplate>()
            .Where(t => t.DeletedUtc == null).Select(t => t.Name), ct))
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private async Task RequireCompatibleAsync(Guid templateId, ReportLayout layout, CancellationToken ct)
    {
        // Distinct avoids checking the same kind once per site row.
        foreach (var kind in (await _data.ListAsync(_data.Query<DocumentDesign>()
                     .Where(d => d.TemplateId == templateId).Select(d => d.Kind), ct)).Distinct())
        {
            // Kinds that Find no longer knows are skipped and do not block the save.
            if (PrintDocumentKinds.Find(kind) is { } document && !document.Accepts(layout.PageSize))
            {
                throw new AppException(AppErrorKind.Validation, "design.page_in_use",
                    $"Este diseño imprime «{document.Name}» y ese documento no acepta {ReportNames.PageSize(layout.PageSize).ToLowerInvariant()}. Quítele el diseño a ese documento o duplíquelo.");
            }
        }
    }

    private async Task<ReportTemplate> RequireAsync(Guid id, CancellationToken ct) =>
        await _data.FirstOrDefaultAsync(_data.Query<ReportTemplate>()
            .Where(t => t.Id == id && t.DeletedUtc == null), ct)
        ?? throw new AppException(AppErrorKind.NotFound, "report.not_found", "El reporte no existe.");

    private ReportSourceDto RequireSource(string key) =>
        AllSources.FirstOrDefault(s => Same(s.Key, key))
        ?? throw new AppException(AppErrorKind.Validation, "report.source",
            "Elija una fuente de datos válida.");

    private ReportTemplateDto ToDto(ReportTemplate t) =>
        new(t.Id, t.Name, t.Description, t.SourceKey, ReportLayout.FromJson(t.LayoutJson),
            t.CreatedUtc, t.UpdatedUtc, _catalog.Info(t));

    private static string CopyName(string name, HashSet<string> taken)
    {
        // The name is cut to 66 characters before " (copia N)" is added. The loop always ends,
        // because the taken set is finite.
        var baseName = name.Length > 66 ? name[..66] : name;
        for (var n = 1; ; n++)
        {
            var candidate = n == 1 ? $"{baseName} (copia)" : $"{baseName} (copia {n})";
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    private static readonly (string Field, string Need)[] ElectronicRequired =
    [
        ("Cufe", "el CUFE"),
        ("QR", "el código QR"),
        ("Resolucion", "la resolución DIAN"),
        ("Nit", "el NIT del negocio"),
        ("Cliente", "el cliente"),
        ("ClienteDocumento", "el documento del cliente"),
        ("Numero", "el número"),
        ("Fecha", "la fecha"),
        ("Total", "el total"),
    ];

    /// <summary>
    /// Los acotamientos que el lenguaje de formato no conoce: márgenes y columnas válidas, tamaño
    /// de los elementos y anchos de las bandas. Se aplican en el diseñador y también al cargar un
    /// archivo, para que un diseño nunca llegue a la impresora con medidas imposibles.
    /// </summary>
    private static void Validate(ReportLayout layout, ReportSourceDto source,
        bool electronicCheck = true)
    {
        AppException Bad(string code, string message) =>
            new(AppErrorKind.Validation, code, message);

        var page = layout.PageMm;
        // Each margin is checked on its own (0–60 mm). The combined effect is covered by the
        // ContentWidth check that follows.
        foreach (var edge in (double[])[layout.MarginTop, layout.MarginBottom, layout.MarginLeft, layout.MarginRight])
        {
            if (edge < 0 || edge > 60)
            {
                throw Bad("report.margin", "Las márgenes deben estar entre 0 y 60 mm.");
            }
        }
        if (layout.ContentWidth < 10)
        {
            throw Bad("report.width", "Las márgenes dejan la hoja sin espacio.");
        }
        if (layout.Groups.Count > 5)
        {
            throw Bad("report.groups", "Use máximo cinco niveles de grupo.");
        }
        if (layout.Columns < 1 || layout.Columns > 12)
        {
            throw Bad("report.columns", "Use entre 1 y 12 columnas.");
        }
        if (layout.PageSize == ReportPageSize.Custom
            && (layout.CustomWidth is < 10 or > 400 || layout.CustomHeight is < 5 or > 600))
        {
            throw Bad("report.custom_size",
                "La etiqueta debe medir entre 10 y 400 mm de ancho y entre 5 y 600 mm de alto.");
        }
        if (layout.Bands.Sum(b => b.Elements.Count) > 600)
        {
            throw Bad("report.elements", "El diseño admite hasta 600 elementos.");
        }
        var lists = source.Lists?.Select(l => l.Key).ToHashSet(StringComparer.OrdinalIgnoreCase)
                    ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var band in layout.Bands)
        {
            // A band has to fit both the 250 mm limit and the page's own height. On a short label
            // the page height is the tighter limit.
            if (band.Height is < 0 or > 250 || band.Height > page.Height)
            {
                throw Bad("report.band_height",
                    $"La banda «{ReportNames.Band(band.Kind)}» es demasiado alta.");
            }
            if (!string.IsNullOrWhiteSpace(band.ListKey) && !lists.Contains(band.ListKey.Trim()))
            {
                throw Bad("report.list",
                    $"La banda «{ReportNames.Band(band.Kind)}» recorre la lista «{band.ListKey}», " +
                    "que esta fuente no tiene.");
            }
            foreach (var element in band.Elements)
            {
                // Positions may go down to -5 mm, so an element can start slightly past the band
                // edge. Sizes may not be negative.
                if (element.Width is < 0 or > 400 || element.Height is < 0 or > 400
                    || element.X is < -5 or > 400 || element.Y is < -5 or > 400)
                {
                    throw Bad("report.element_size",
                        $"Un elemento de «{ReportNames.Band(band.Kind)}» tiene medidas fuera de la hoja.");
                }
                if (element.FontSize is < 4 or > 72)
                {
                    throw Bad("report.font", "El tamaño de letra debe estar entre 4 y 72.");
                }
                // This limit counts characters of ImageData, not decoded bytes.
                if (element.ImageData?.Length > MaxImageChars)
                {
                    throw Bad("report.image", "Una imagen supera 1 MB. Use una más liviana.");
                }
                if (element.Text?.Length > 2_000)
                {
                    throw Bad("report.text", "Un texto supera 2.000 caracteres.");
                }
            }
        }

        // La fuente de ventas imprime la misma hoja con y sin FacturaElectronica, así que NO PUEDE
        // servir un diseño que quite los datos que la norma sí exige: el documento imprime sólo
        // los que tiene, y una electrónica sin su CUFE o su resolución sale como papel.
        if (electronicCheck && Same(source.Key, "doc:venta"))
        {
            // Every missing item is collected so one error lists all of them.
            var missing = ElectronicRequired.Where(r => !Uses(layout, r.Field)).Select(r => r.Need).ToList();
            if (missing.Count > 0)
            {
                throw Bad("report.electronic_fields",
                    $"Este diseño también imprime facturas electrónicas y le falta {string.Join(", ", missing)}. " +
                    "Agréguelos (salen solo cuando la venta es electrónica).");
            }
        }
    }

    /// <summary>
    /// A field counts as used if an element binds it directly or any text contains "{Field}",
    /// ignoring case. For example, "CUFE: {cufe}" satisfies Cufe.
    /// </summary>
    private static bool Uses(ReportLayout layout, string field) => layout.Bands
        .SelectMany(b => b.Elements)
        .Any(e => Same(e.Field, field) || e.Text?.Contains("{" + field + "}", StringComparison.OrdinalIgnoreCase) == true);

    private ReportLayout DocumentStarter(ReportSourceDto source, ReportPageSize page)
    {
        // Only factory designs built on the same source are candidates.
        var designs = _catalog.Designs.Values.Select(d => d.Item1).Where(d => Same(d.SourceKey, source.Key)).ToList();
        var roll = page is ReportPageSize.Roll80 or ReportPageSize.Roll58;
        // An exact page match wins. Otherwise the first design of the same family (roll or sheet)
        // is used, excluding labels.
        var match = designs.FirstOrDefault(d => d.Layout.PageSize == page)
                    ?? designs.FirstOrDefault(d => (d.Layout.PageSize is ReportPageSize.Roll80 or ReportPageSize.Roll58) == roll
                                                   && d.Layout.PageSize != ReportPageSize.Custom);
        if (match is not null)
        {
            var layout = match.Layout.Clone();
            // Sheet sizes are interchangeable, so the borrowed layout takes the requested size.
            // Roll and custom keep the matched design's own size.
            if (!roll && page != ReportPageSize.Custom)
            {
                layout.PageSize = page;
            }
            return layout;
        }
        // Sin diseño de fábrica para esa página: uno con la cabecera de base a la medida pedida.
        var builder = roll ? LayoutBuilder.Roll(page == ReportPageSize.Roll58 ? 58 : 80)
            : page == ReportPageSize.Custom ? LayoutBuilder.Label(50d, 30d)
            : LayoutBuilder.Page(page, false);
        // Rolls get the roll header and sheets get the page header with title and number. Labels
        // start empty.
        if (roll)
        {
            DocumentHeaders.RollHeader(builder);
        }
        else if (page != ReportPageSize.Custom)
        {
            DocumentHeaders.PageHeader(builder, "{Titulo}", "No. {Numero}");
        }
        return builder.Build();
    }

    /// <summary>
    /// Un diseño de arranque: reporte, totales y pie, tabla con las columnas pedidas agrupada
    /// por la que se eligió. Todo respetando el tamaño de página y dentro de la hoja.
    /// </summary>
    public static ReportLayout Starter(ReportSourceDto source, CreateReportTemplateRequest r)
    {
        var layout = new ReportLayout { PageSize = r.PageSize, Landscape = r.Landscape };
        var width = layout.ContentWidth;
        // Unknown names are dropped and duplicates removed. At most 12 columns are kept, in
        // request order.
        var columns = (r.ColumnFields ?? [])
            .Select(f => source.Fields.FirstOrDefault(x =>
                string.Equals(x.Name, f, StringComparison.OrdinalIgnoreCase)))
            .Where(f => f is not null)
            .Select(f => f!)
            .Distinct()
            .Take(12)
            .ToList();
        var group = source.Fields.FirstOrDefault(x =>
            string.Equals(x.Name, r.GroupField, StringComparison.OrdinalIgnoreCase));
        // The grouping field is shown in the group header, so it is not repeated as a table
        // column.
        if (group is not null)
        {
            columns.Remove(group);
        }

        // Cabecera: negocio y título.
        var header = new ReportBand { Kind = ReportBandKind.PageHeader, Height = columns.Count > 0 ? 24 : 18 };
        // The header is 24 mm when column titles are added (titles at Y 17 with height 6, rule at
        // 23.5), and 18 mm otherwise.
        header.Elements.Add(new ReportElement
        {
            Kind = ReportElementKind.Text, Text = "[Negocio]", X = 0, Y = 0,
            Width = width * 0.6, Height = 6, FontSize = 9, Color = "#5b6b80",
        });
        header.Elements.Add(new ReportElement
        {
            Kind = ReportElementKind.Text, Text = "[Reporte]", X = 0, Y = 5,
            Width = width * 0.7, Height = 8, FontSize = 15, Bold = true, Color = "#2b4c7e",
        });
        header.Elements.Add(new ReportElement
        {
            Kind = ReportElementKind.Text, Text = source.UsesDateRange
                ? "Del [Desde] al [Hasta]" : "Corte al [Fecha]",
            X = width * 0.6, Y = 0, Width = width * 0.4, Height = 6, FontSize = 9,
            Align = ReportTextAlign.Right, Color = "#5b6b80",
        });
        header.Elements.Add(new ReportElement
        {
            Kind = ReportElementKind.Line, X = 0, Y = 14, Width = width, Height = 0,
            BorderWidth = 1, Color = "#2b4c7e",
        });
        layout.Bands.Add(header);

        // Detalle.
        var detail = new ReportBand { Kind = ReportBandKind.Detail, Height = 6, AlternateBackground = "#f2f5fa" };
        layout.Bands.Add(detail);
        if (columns.Count > 0)
        {
            // Text columns get twice the width of other columns. For example, width 180 with Text,
            // Number, Currency gives weights 2+1+1=4, unit 45, and widths 90, 45, 45.
            var weights = columns.Select(f => f.Type == ReportFieldType.Text ? 2d : 1d).ToList();
            var unit = width / weights.Sum();
            double x = 0;
            for (var i = 0; i < columns.Count; i++)
            {
                var field = columns[i];
                // Rounding to 0.1 mm can shift the last column's right edge by a few tenths. Each
                // element uses w−1 to leave a 1 mm gap.
                var w = Math.Round(unit * weights[i], 1);
                var right = field.Type is ReportFieldType.Number or ReportFieldType.Money;
                var align = right ? ReportTextAlign.Right : ReportTextAlign.Left;
                header.Elements.Add(new ReportElement
                {
                    Kind = ReportElementKind.Text, Text = field.Label, X = x, Y = 17,
                    Width = w - 1, Height = 6, Bold = true, Align = align, FontSize = 8.5,
                });
                detail.Elements.Add(new ReportElement
                {
                    Kind = ReportElementKind.Field, Field = field.Name, X = x, Y = 0.5,
                    Width = w - 1, Height = 5, Align = align, FontSize = 8.5,
                });
                x += w;
            }
            // This rule sits under the column titles at 23.5 mm, inside the 24 mm header.
            header.Elements.Add(new ReportElement
            {
                Kind = ReportElementKind.Line, X = 0, Y = 23.5, Width = width, Height = 0,
                BorderWidth = 0.5, Color = "#9aa8bb",
            });
        }

        // Una banda de totales: línea, rótulo y la suma de cada columna de moneda.
        ReportBand Totals(ReportBandKind kind, string label)
        {
            var band = new ReportBand { Kind = kind, Height = 8 };
            band.Elements.Add(new ReportElement
            {
                Kind = ReportElementKind.Line, X = 0, Y = 0.5, Width = width, Height = 0,
                BorderWidth = 0.5, Color = "#9aa8bb",
            });
            band.Elements.Add(new ReportElement
            {
                Kind = ReportElementKind.Text, Text = label,
                X = 0, Y = 1.5, Width = width * 0.35, Height = 5.5, Bold = true, FontSize = 8.5,
            });
            // Totals reads the detail band when it is called, so it must run after the columns are
            // filled. First cannot fail, because every detail field came from source.Fields.
            foreach (var numeric in detail.Elements.Where(e => source.Fields
                         .First(f => f.Name == e.Field).Type == ReportFieldType.Money))
            {
                band.Elements.Add(new ReportElement
                {
                    Kind = ReportElementKind.Total, Field = numeric.Field, Aggregate = ReportAggregate.Sum,
                    X = numeric.X, Y = 1.5, Width = numeric.Width, Height = 5.5,
                    Bold = true, Align = ReportTextAlign.Right, FontSize = 8.5,
                });
            }
            return band;
        }

        // Grupo.
        if (group is not null)
        {
            layout.Groups.Add(new ReportGroup { Field = group.Name });
            var groupHeader = new ReportBand { Kind = ReportBandKind.GroupHeader, GroupIndex = 0, Height = 8 };
            groupHeader.Elements.Add(new ReportElement
            {
                Kind = ReportElementKind.Text, Text = group.Label + ": {" + group.Name + "}",
                X = 0, Y = 1.5, Width = width, Height = 6, Bold = true, FontSize = 10,
                Color = "#2b4c7e", Background = "#e3eaf4",
            });
            layout.Bands.Add(groupHeader);

            // Without columns there is nothing to total, so no group footer or grand total is
            // added.
            if (columns.Count > 0)
            {
                layout.Bands.Add(Totals(ReportBandKind.GroupFooter, "Total {" + group.Name + "}"));
            }
        }

        if (columns.Count > 0)
        {
            layout.Bands.Add(Totals(ReportBandKind.ReportFooter, "Total general"));
        }

        var pageFooter = new ReportBand { Kind = ReportBandKind.PageFooter, Height = 8 };
        pageFooter.Elements.Add(new ReportElement
        {
            Kind = ReportElementKind.Text, Text = "Impreso el [Fecha] a las [Hora]",
            X = 0, Y = 2, Width = width / 2, Height = 5, FontSize = 7.5, Color = "#5b6b80",
        });
        pageFooter.Elements.Add(new ReportElement
        {
            Kind = ReportElementKind.Text, Text = "Página [Página] de [Páginas]",
            X = width / 2, Y = 2, Width = width / 2, Height = 5, FontSize = 7.5,
            Align = ReportTextAlign.Right, Color = "#5b6b80",
        });
        layout.Bands.Add(pageFooter);

        // Normalize runs last so the generated layout is in the same shape as one saved from the
        // designer.
        layout.Normalize();
        return layout;
    }
}
