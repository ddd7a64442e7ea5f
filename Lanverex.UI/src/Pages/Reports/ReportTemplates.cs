/*
 * Shows the report and document designs and lets the user choose which design each printed
 * document uses, across all sites or per site. OnInitializedAsync loads the data sources, then
 * LoadAsync fills the templates and the document-design rows, then the active branches. Every
 * action that changes data on the server (create, design, duplicate, restore, import, delete,
 * assign) ends by calling LoadAsync, so the grid and the assignments table are always rebuilt from
 * fresh server lists. BuildRenderTree draws a header with actions and two tabs: a filterable grid
 * of templates and a grouped table of assignments. The _busy flag disables the import button and
 * the assignment selects while an import or an assignment is running.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Reports;

/// <summary>
/// Administración de los diseños de reportes y de qué sale con cada uno de éstos.
///
/// No se necesita un permiso aparte para asignar: el que diseña también asigna.
/// Sin <c>reports.view</c> sí se puede entrar, pero no ver los diseños.
/// </summary>
[RequirePermission("reports.view")]
[Route("/reportes/disenados")]
public class ReportTemplates : ComponentBase
{
    /// <summary>
    /// Shared by ExportAsync and ImportAsync, so a file written by one is read back with the same
    /// web defaults (camel-case names, case-insensitive reading); indentation only affects the
    /// exported file.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions FileJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    [Inject] private BrowserFiles Files { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private ClientSession Session { get; set; } = null!;
    [Inject] private IStoreClient Stores { get; set; } = null!;
    [Inject] private IReportDesignerClient Reports { get; set; } = null!;

    /// <summary>
    /// Null until the first LoadAsync finishes; the grid treats null as still loading, and a failed
    /// first load leaves an empty list instead.
    /// </summary>
    private IReadOnlyList<ReportTemplateSummaryDto>? _templates;
    /// <summary>
    /// Stays null if loading the sources fails, which keeps the "Nuevo diseño" button disabled.
    /// </summary>
    private IReadOnlyList<ReportSourceDto>? _sources;
    /// <summary>
    /// A mutable list because AddSite inserts local, unsaved site rows into it; LoadAsync replaces
    /// the whole list, so local rows that were never assigned are gone after any reload.
    /// </summary>
    private List<DocumentDesignDto>? _designs;
    /// <summary>
    /// Only active branches are kept; when loading fails it stays empty, which hides the per-site
    /// menu because that menu needs more than one branch.
    /// </summary>
    private IReadOnlyList<BranchDto> _branches = Array.Empty<BranchDto>();
    private string? _search;
    private string _filter = "todos";
    /// <summary>
    /// Bound both ways to the tabs' active index, so setting it in code (ImportAsync sets 0)
    /// switches the visible tab on the next render.
    /// </summary>
    private int _tab;
    private bool _busy;

    /// <summary>
    /// Design rights come from the settings.manage permission, not from reports.view; without it
    /// the page is read-only, with only the Ver/Generar buttons.
    /// </summary>
    private bool CanDesign => Session.Has("settings.manage");

    /// <summary>
    /// Quick filter for the grid: the kind chip is checked first, then the search text. For
    /// example, with "documentos" selected and the search "tick", a non-document is dropped at
    /// once, and a document passes only if "tick" appears, ignoring case, in its name, source name
    /// or description.
    /// </summary>
    private bool Matches(ReportTemplateSummaryDto t)
    {
        if (_filter == "documentos" && !t.IsDocument) return false;
        if (_filter == "reportes" && t.IsDocument) return false;
        // An empty or whitespace search matches every row; a null description counts as no match
        // instead of throwing.
        return string.IsNullOrWhiteSpace(_search) ||
            t.Name.Contains(_search, StringComparison.CurrentCultureIgnoreCase) ||
            t.SourceName.Contains(_search, StringComparison.CurrentCultureIgnoreCase) ||
            (t.Description?.Contains(_search, StringComparison.CurrentCultureIgnoreCase) ?? false);
    }

    /// <summary>
    /// Loads everything once. The sources are fetched first and their failure stops the rest,
    /// including LoadAsync, with one error snackbar.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Without reports.view nothing is fetched; the render method also stops after the header
        // in that case, so the null lists are never shown.
        if (!Session.Has("reports.view")) return;
        try
        {
            _sources = await Reports.GetReportSourcesAsync(CancellationToken.None);
            await LoadAsync();
            // Branches get their own try so that a branch failure neither shows an error nor
            // discards templates that already loaded.
            try
            {
                var branches = await Stores.GetBranchesAsync(CancellationToken.None);
                _branches = branches.Where(b => b.IsActive).ToList();
            }
            catch (ApiException) { _branches = Array.Empty<BranchDto>(); }
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    /// <summary>
    /// Reloads templates and document designs. Both are fetched in order, so if the second call
    /// fails the new templates are kept while the designs keep their previous value.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            _templates = await Reports.GetReportTemplatesAsync(CancellationToken.None);
            _designs = (await Reports.GetDocumentDesignsAsync(CancellationToken.None)).ToList();
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
            // Only fills in empty lists when nothing was loaded before, so a failed reload keeps
            // the last good data on screen and a failed first load ends the loading skeletons.
            _templates ??= Array.Empty<ReportTemplateSummaryDto>();
            _designs ??= [];
        }
    }

    /// <summary>Los diseños que sirven para un documento: los del mismo origen y tamaño, de fábrica adelante.</summary>
    private IEnumerable<ReportTemplateSummaryDto> Compatible(DocumentDesignDto row)
    {
        // Finds the document kind that describes this row's source and accepted paper sizes; an
        // unknown kind or templates not yet loaded give no choices beyond the null item in the
        // select.
        var kind = PrintDocumentKinds.Find(row.Kind);
        if (kind is null || _templates is null) return Array.Empty<ReportTemplateSummaryDto>();
        // Filters by source key, ignoring case, and by page size. Ordering by "Factory is null"
        // puts factory templates (false) before custom ones (true), and then sorts each block by
        // name: for example factory "Factura" and "Tiquete" come before custom "Aaa".
        return _templates.Where(t => string.Equals(t.SourceKey, kind.SourceKey, StringComparison.OrdinalIgnoreCase) && kind.Accepts(t.PageSize))
            .OrderBy(t => t.Factory is null).ThenBy(t => t.Name);
    }

    /// <summary>
    /// Text for a select value. Null means the classic design on a site-wide row, or "same as all
    /// sites" on a site row. Otherwise the name comes from the loaded templates, then from the name
    /// stored on the row, then from the generic "Diseño".
    /// </summary>
    private string TemplateName(Guid? id, DocumentDesignDto row) =>
        id is null ? (row.SiteId is null ? "Clásico (el de siempre)" : "Igual que en todas las sedes")
        : _templates?.FirstOrDefault(t => t.Id == id)?.Name ?? row.TemplateName ?? "Diseño";

    /// <summary>
    /// «null» en la sede es dejar esa sede como está (la de todas); «null» en el
    /// documento entero es poner el diseño clásico. Son dos cosas distintas.
    /// </summary>
    private async Task AssignAsync(DocumentDesignDto row, Guid? templateId)
    {
        // Set before the call so the re-render disables every assignment select until the request
        // and the reload finish; finally clears it even on failure.
        _busy = true;
        try
        {
            // The row's own SiteId is sent, so the same method writes either the site-wide choice
            // (SiteId null) or one site's choice.
            await Reports.AssignDocumentDesignAsync(new AssignDocumentDesignRequest(row.Kind, row.SiteId, templateId), CancellationToken.None);
            // The template name is looked up before the reload, from the templates already in
            // memory.
            Snackbar.Add(templateId is null
                ? $"{row.Name}: vuelve al diseño clásico."
                : $"{row.Name}: sale con «{TemplateName(templateId, row)}».", Severity.Success);
            // The reload replaces _designs; row objects held by the table are rebuilt on the next
            // render, so the select shows the saved value.
            await LoadAsync();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Agregar un diseño propio de una sede a la tabla sin llamar al servidor: el
    /// cupo de la sede aparece como una fila más, sin diseño todavía. Elegir el
    /// diseño la escribe de una vez.
    /// </summary>
    private void AddSite(DocumentDesignDto row, BranchDto branch)
    {
        // Does nothing before the first load, since there is no list to insert into.
        if (_designs is null) return;
        // Inserts right after the last row of the same kind, keeping site rows under their
        // document. With kinds [Factura, Factura·SiteA, Tiquete], adding a site to Factura finds
        // index 1 and inserts at 2. If no row of that kind exists, -1 + 1 gives 0, the front of
        // the list.
        var firstOfKind = _designs.FindLastIndex(d => d.Kind == row.Kind) + 1;
        // A copy of the site-wide row made with "with", keeping kind, name and group but pointing
        // at the branch and with no template, so its select shows "Igual que en todas las sedes"
        // until the user picks one.
        _designs.Insert(firstOfKind, row with
        {
            SiteId = branch.Id,
            SiteName = branch.Name,
            TemplateId = null,
            TemplateName = null,
        });
    }

    /// <summary>
    /// Ver cómo quedaría el último documento que usó ese diseño, con <b>ese</b>
    /// diseño.
    /// </summary>
    private async Task PreviewAssignedAsync(DocumentDesignDto row, Guid templateId)
    {
        // The template may not be in the loaded list; every parameter below then falls back to
        // what the row carries or to a default.
        var template = _templates?.FirstOrDefault(t => t.Id == templateId);
        // The title falls back to the name stored on the row when the template is not found.
        await Dialogs.ShowAsync<RunReportDialog>($"{row.Name}: {template?.Name ?? row.TemplateName}", new DialogParameters<RunReportDialog>
        {
            { x => x.TemplateId, templateId }, { x => x.Name, template?.Name ?? row.Name }, { x => x.IsDocument, template?.IsDocument ?? true },
            { x => x.IsRoll, template?.PageSize is ReportPageSize.Roll80 or ReportPageSize.Roll58 },
            { x => x.UsesDateRange, _sources?.FirstOrDefault(s => s.Key == template?.SourceKey)?.UsesDateRange ?? true },
        }, new DialogOptions { MaxWidth = MaxWidth.ExtraExtraLarge, FullWidth = true });
    }

    /// <summary>
    /// Opens the new-template dialog and, when it returns a created template, reloads and goes
    /// straight into the designer for it.
    /// </summary>
    private async Task CreateAsync()
    {
        // The inner await opens the dialog; the outer one waits on Result until the user closes
        // it.
        var result = await (await Dialogs.ShowAsync<NewReportDialog>("Nuevo diseño", new DialogParameters<NewReportDialog>
        {
            { x => x.Sources, _sources },
        }, new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true })).Result;
        // A cancel, a missing result or data of any other type ends here without a reload.
        if (result is null || result.Canceled || result.Data is not ReportTemplateDto created) return;
        // Reloading before the designer opens means the new template is already in the grid behind
        // the full-screen designer.
        await LoadAsync();
        await DesignAsync(created.Id);
    }

    /// <summary>
    /// Opens the full-screen designer for one template and reloads after it closes, whatever the
    /// result, since changes may have been saved inside.
    /// </summary>
    private async Task DesignAsync(Guid id)
    {
        await (await Dialogs.ShowAsync<ReportDesignerDialog>("Diseñador", new DialogParameters<ReportDesignerDialog>
        {
            { x => x.TemplateId, id }, { x => x.Sources, _sources },
        }, new DialogOptions { FullScreen = true, CloseOnEscapeKey = false, BackdropClick = false, NoHeader = true })).Result;
        await LoadAsync();
    }

    /// <summary>
    /// Opens the run dialog for a grid row. Roll sizes are flagged for the dialog, and a missing
    /// source defaults to asking for a date range.
    /// </summary>
    private async Task RunAsync(ReportTemplateSummaryDto t)
    {
        var source = _sources?.FirstOrDefault(s => s.Key == t.SourceKey);
        await Dialogs.ShowAsync<RunReportDialog>(t.Name, new DialogParameters<RunReportDialog>
        {
            { x => x.TemplateId, t.Id }, { x => x.Name, t.Name },
            { x => x.UsesDateRange, source?.UsesDateRange ?? true },
            { x => x.IsDocument, t.IsDocument },
            { x => x.IsRoll, t.PageSize is ReportPageSize.Roll80 or ReportPageSize.Roll58 },
        }, new DialogOptions { MaxWidth = MaxWidth.ExtraExtraLarge, FullWidth = true });
    }

    /// <summary>
    /// Asks the server for a copy and reloads so the copy appears in the grid; the snackbar uses
    /// the name the server returned.
    /// </summary>
    private async Task DuplicateAsync(ReportTemplateSummaryDto t)
    {
        try
        {
            var copy = await Reports.DuplicateReportTemplateAsync(t.Id, CancellationToken.None);
            Snackbar.Add($"Se creó «{copy.Name}».", Severity.Success);
            await LoadAsync();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    /// <summary>
    /// Asks for confirmation, then resets a factory template to its shipped version and reloads.
    /// </summary>
    private async Task RestoreFactoryAsync(ReportTemplateSummaryDto t)
    {
        var ok = await ConfirmDialogs.ConfirmAsync(Dialogs, "Volver al de fábrica",
            $"«{t.Name}» queda como viene en esta versión de Lanverex y se pierden los cambios hechos a mano. Si los quiere guardar, duplíquelo antes.",
            "Volver al de fábrica");
        // The dialog result is nullable; only an explicit true goes on, and a closed or cancelled
        // dialog stops here.
        if (ok != true) return;
        try
        {
            await Reports.RestoreFactoryReportTemplateAsync(t.Id, CancellationToken.None);
            Snackbar.Add($"«{t.Name}» quedó como el de fábrica.", Severity.Success);
            await LoadAsync();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    /// <summary>
    /// Downloads one template as an indented JSON file named after the template.
    /// </summary>
    private async Task ExportAsync(ReportTemplateSummaryDto t)
    {
        try
        {
            var file = await Reports.ExportReportTemplateAsync(t.Id, CancellationToken.None);
            var json = JsonSerializer.SerializeToUtf8Bytes(file, FileJson);
            // Builds the file name: lower case, any char that is not a letter or digit becomes
            // '-', then dashes are trimmed from both ends. "Ventas / Mes" becomes "ventas---mes"
            // (runs are not merged); "Ñandú" keeps its letters as "ñandú".
            var slug = new string(t.Name.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
            // A name made only of symbols trims to an empty slug, so the fixed name "diseno" is
            // used instead.
            await Files.DownloadAsync(json, (slug.Length == 0 ? "diseno" : slug) + ".nxdiseno", "application/json");
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    /// <summary>
    /// Handles a file picked in the header. The file is read as JSON, checked for the expected
    /// format marker, and only then sent to the server.
    /// </summary>
    private async Task ImportAsync(IBrowserFile? picked)
    {
        // The picker can report no file; nothing happens then, and _busy is not touched.
        if (picked is null) return;
        _busy = true;
        try
        {
            // The read limit is the same number passed as MaxFileSize to the upload component.
            await using var stream = picked.OpenReadStream(10485760L);
            ReportTemplateFile? file;
            // Invalid JSON is turned into null so it gets the same "not a design file" message as
            // a file with the wrong format marker.
            try { file = await JsonSerializer.DeserializeAsync<ReportTemplateFile>(stream, FileJson); }
            catch (JsonException) { file = null; }
            // The Format field must equal this exact string, compared by case; a valid JSON file
            // of any other kind is rejected here, before any server call.
            if (file is null || file.Format != "lanverex-diseno")
            {
                await ConfirmDialogs.ConfirmAsync(Dialogs, "No se pudo importar", $"«{picked.Name}» no es un diseño de Lanverex (.nxdiseno).", "Entendido", tone: ConfirmTone.Error);
                return;
            }
            var imported = await Reports.ImportReportTemplateAsync(file, CancellationToken.None);
            Snackbar.Add($"Se importó «{imported.Name}».", Severity.Success);
            // Switches to the first tab so the imported template is visible in the grid after the
            // reload.
            _tab = 0;
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            // Server errors on import use a dialog that must be dismissed, unlike the other
            // actions, which show a snackbar.
            await ConfirmDialogs.ConfirmAsync(Dialogs, "No se pudo importar", ex.Message, "Entendido", tone: ConfirmTone.Error);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Opens the deleted-templates dialog and reloads only when it reports a change.
    /// </summary>
    private async Task ShowDeletedAsync()
    {
        if (await MasterDeletion.ShowDeletedAsync(Dialogs, MasterKind.ReportTemplate, "Diseños eliminados")) await LoadAsync();
    }

    /// <summary>
    /// Builds the page by hand with fixed sequence numbers; each call site keeps its own number on
    /// every render so the Blazor diff can match frames. Header and styles are always drawn; the
    /// tabs only with reports.view.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", "Diseños de reportes y documentos");
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n<link rel=\"stylesheet\" href=\"_content/Lanverex.UI/lanverex-report-designer.css\">\n");
        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Diseños de reportes y documentos");
        builder.AddComponentParameter(5, "Subtitle", "Cambie cómo salen la factura, los tiquetes, los recibos, las compras, la comanda, las etiquetas y los reportes.");
        // The header receives the permission itself; the check below only stops the tabs from
        // being drawn.
        builder.AddComponentParameter(6, "Permission", "reports.view");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)BuildHeaderActions);
        builder.CloseComponent();

        if (!Session.Has("reports.view")) return;

        builder.OpenComponent<MudTabs>(38);
        builder.AddComponentParameter(39, "Elevation", 0);
        builder.AddComponentParameter(40, "Rounded", true);
        builder.AddComponentParameter(41, "ApplyEffectsToContainer", true);
        builder.AddComponentParameter(42, "TabPanelsClass", "pt-3");
        builder.AddComponentParameter(43, "ActivePanelIndex", _tab);
        // Writes the tab the user picked back into _tab so a re-render does not jump back to an
        // older index.
        builder.AddComponentParameter(44, "ActivePanelIndexChanged", EventCallback.Factory.Create<int>(this, value => _tab = value));
        builder.AddComponentParameter(45, "ChildContent", (RenderFragment)(tabs =>
        {
            tabs.OpenComponent<MudTabPanel>(46);
            tabs.AddComponentParameter(47, "Text", "Diseños");
            tabs.AddComponentParameter(48, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g/><g><path d=\"M16.24,11.51l1.57-1.57l-3.75-3.75l-1.57,1.57L8.35,3.63c-0.78-0.78-2.05-0.78-2.83,0l-1.9,1.9 c-0.78,0.78-0.78,2.05,0,2.83l4.13,4.13L3.15,17.1C3.05,17.2,3,17.32,3,17.46v3.04C3,20.78,3.22,21,3.5,21h3.04 c0.13,0,0.26-0.05,0.35-0.15l4.62-4.62l4.13,4.13c1.32,1.32,2.76,0.07,2.83,0l1.9-1.9c0.78-0.78,0.78-2.05,0-2.83L16.24,11.51z M9.18,11.07L5.04,6.94l1.89-1.9c0,0,0,0,0,0l1.27,1.27L7.73,6.8c-0.39,0.39-0.39,1.02,0,1.41c0.39,0.39,1.02,0.39,1.41,0 l0.48-0.48l1.45,1.45L9.18,11.07z M17.06,18.96l-4.13-4.13l1.9-1.9l1.45,1.45l-0.48,0.48c-0.39,0.39-0.39,1.02,0,1.41 c0.39,0.39,1.02,0.39,1.41,0l0.48-0.48l1.27,1.27L17.06,18.96z\"/><path d=\"M20.71,7.04c0.39-0.39,0.39-1.02,0-1.41l-2.34-2.34c-0.47-0.47-1.12-0.29-1.41,0l-1.83,1.83l3.75,3.75L20.71,7.04z\"/></g></g>");
            tabs.AddComponentParameter(49, "ChildContent", (RenderFragment)(panel =>
            {
                panel.OpenComponent<MudPaper>(50);
                panel.AddComponentParameter(51, "Elevation", 0);
                panel.AddComponentParameter(52, "Class", "nx-card pa-2");
                panel.AddComponentParameter(53, "ChildContent", (RenderFragment)BuildTemplatesGrid);
                panel.CloseComponent();
            }));
            tabs.CloseComponent();

            tabs.OpenComponent<MudTabPanel>(230);
            tabs.AddComponentParameter(231, "Text", "Con qué diseño sale cada documento");
            tabs.AddComponentParameter(232, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 8H5c-1.66 0-3 1.34-3 3v4c0 1.1.9 2 2 2h2v2c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2v-2h2c1.1 0 2-.9 2-2v-4c0-1.66-1.34-3-3-3zm-4 11H9c-.55 0-1-.45-1-1v-4h8v4c0 .55-.45 1-1 1zm4-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-2-9H7c-.55 0-1 .45-1 1v2c0 .55.45 1 1 1h10c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1z\"/>");
            tabs.AddComponentParameter(233, "ChildContent", (RenderFragment)(panel =>
            {
                panel.OpenComponent<MudPaper>(234);
                panel.AddComponentParameter(235, "Elevation", 0);
                panel.AddComponentParameter(236, "Class", "nx-card pa-2");
                panel.AddComponentParameter(237, "ChildContent", (RenderFragment)BuildAssignments);
                panel.CloseComponent();
            }));
            tabs.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Header actions: import, deleted items and new design, all hidden without design rights.
    /// </summary>
    private void BuildHeaderActions(RenderTreeBuilder builder)
    {
        if (!CanDesign) return;

        builder.OpenComponent<MudFileUpload<IBrowserFile>>(8);
        builder.AddComponentParameter(9, "Accept", ".nxdiseno");
        // A file chosen in the picker goes to ImportAsync.
        builder.AddComponentParameter(10, "FilesChanged", EventCallback.Factory.Create<IBrowserFile>(this, ImportAsync));
        builder.AddComponentParameter(11, "MaxFileSize", (long?)10485760L);
        builder.AddComponentParameter(12, "CustomContent", (RenderFragment<MudFileUpload<IBrowserFile>>)(upload => content =>
        {
            content.OpenComponent<MudButton>(13);
            content.AddComponentParameter(14, "Variant", Variant.Outlined);
            content.AddComponentParameter(15, "Color", Color.Primary);
            content.AddComponentParameter(16, "StartIcon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M7.4,10h1.59v5c0,0.55,0.45,1,1,1h4c0.55,0,1-0.45,1-1v-5h1.59c0.89,0,1.34-1.08,0.71-1.71L12.7,3.7 c-0.39-0.39-1.02-0.39-1.41,0L6.7,8.29C6.07,8.92,6.51,10,7.4,10z M5,19c0,0.55,0.45,1,1,1h12c0.55,0,1-0.45,1-1s-0.45-1-1-1H6 C5.45,18,5,18.45,5,19z\"/></g>");
            // The visible button only opens the browser file picker; the upload component delivers
            // the chosen file.
            content.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, upload.OpenFilePickerAsync));
            // Disabled while an import or assignment runs, so a second import cannot start at the
            // same time.
            content.AddComponentParameter(18, "Disabled", _busy);
            content.AddComponentParameter(19, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(20, "Importar diseño")));
            content.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(22);
        builder.AddComponentParameter(23, "Variant", Variant.Text);
        builder.AddComponentParameter(24, "Color", Color.Primary);
        builder.AddComponentParameter(25, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V9c0-1.1-.9-2-2-2H8c-1.1 0-2 .9-2 2v10zm5.65-8.65c.2-.2.51-.2.71 0L16 14h-2v4h-4v-4H8l3.65-3.65zM15.5 4l-.71-.71c-.18-.18-.44-.29-.7-.29H9.91c-.26 0-.52.11-.7.29L8.5 4H6c-.55 0-1 .45-1 1s.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1h-2.5z\"/>");
        builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowDeletedAsync));
        builder.AddComponentParameter(27, "ChildContent", (RenderFragment)(text => text.AddContent(28, "Eliminados")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(30);
        builder.AddComponentParameter(31, "Variant", Variant.Filled);
        builder.AddComponentParameter(32, "Color", Color.Primary);
        builder.AddComponentParameter(33, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>");
        builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
        // Creating needs the source list for the new-template dialog, so the button waits until
        // sources are loaded.
        builder.AddComponentParameter(35, "Disabled", _sources is null);
        builder.AddComponentParameter(36, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(37, "Nuevo diseño")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Template grid: the items are the full list, Matches hides rows on the client, and the
    /// fragments below supply the toolbar, columns, loading and empty states.
    /// </summary>
    private void BuildTemplatesGrid(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDataGrid<ReportTemplateSummaryDto>>(54);
        builder.AddComponentParameter(55, "Items", _templates);
        // Only a null list counts as loading; LoadAsync turns a failed first load into an empty
        // list so this ends.
        builder.AddComponentParameter(56, "Loading", _templates is null);
        builder.AddComponentParameter(57, "Dense", true);
        builder.AddComponentParameter(58, "Hover", true);
        builder.AddComponentParameter(59, "Elevation", 0);
        builder.AddComponentParameter(60, "Class", "nx-grid");
        // MudDataGrid calls this for each row on every render, so changing _search or _filter
        // re-filters without fetching again.
        builder.AddComponentParameter(61, "QuickFilter", (Func<ReportTemplateSummaryDto, bool>)Matches);
        builder.AddComponentParameter(62, "Groupable", false);
        builder.AddComponentParameter(63, "ToolBarContent", (RenderFragment)BuildToolbar);
        builder.AddComponentParameter(97, "Columns", (RenderFragment)BuildColumns);
        builder.AddComponentParameter(213, "LoadingContent", (RenderFragment)(loading =>
        {
            // Four skeleton bars reuse the same sequence numbers; the renderer accepts repeats
            // inside a loop.
            for (var i = 0; i < 4; i++)
            {
                loading.OpenComponent<MudSkeleton>(214);
                loading.AddComponentParameter(215, "Height", "44px");
                loading.AddComponentParameter(216, "Class", "mx-4");
                loading.CloseComponent();
            }
        }));
        // Shown when the list is empty or when the filter hides every row.
        builder.AddComponentParameter(217, "NoRecordsContent", (RenderFragment)BuildNoRecords);
        builder.CloseComponent();
    }

    /// <summary>
    /// Search box and kind chips; both write straight into the fields Matches reads.
    /// </summary>
    private void BuildToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTextField<string>>(64);
        builder.AddComponentParameter(65, "Placeholder", "Buscar por nombre o datos");
        builder.AddComponentParameter(66, "Adornment", Adornment.Start);
        builder.AddComponentParameter(67, "AdornmentIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27c1.2-1.4 1.82-3.31 1.48-5.34-.47-2.78-2.79-5-5.59-5.34-4.23-.52-7.79 3.04-7.27 7.27.34 2.8 2.56 5.12 5.34 5.59 2.03.34 3.94-.28 5.34-1.48l.27.28v.79l4.25 4.25c.41.41 1.08.41 1.49 0 .41-.41.41-1.08 0-1.49L15.5 14zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>");
        // Immediate pushes the value on each keystroke rather than on blur, so the grid filters
        // while typing.
        builder.AddComponentParameter(68, "Immediate", true);
        builder.AddComponentParameter(69, "Variant", Variant.Outlined);
        builder.AddComponentParameter(70, "Margin", Margin.Dense);
        builder.AddComponentParameter(71, "Style", "max-width:340px");
        builder.AddComponentParameter(72, "Clearable", true);
        builder.AddComponentParameter(73, "Value", _search);
        builder.AddComponentParameter(74, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _search = value));
        builder.CloseComponent();

        // Single selection; the chip values must match the strings compared in Matches.
        builder.OpenComponent<MudChipSet<string>>(76);
        builder.AddComponentParameter(77, "SelectionMode", SelectionMode.SingleSelection);
        builder.AddComponentParameter(78, "Class", "ml-3");
        builder.AddComponentParameter(79, "SelectedValue", _filter);
        builder.AddComponentParameter(80, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, value => _filter = value));
        builder.AddComponentParameter(81, "ChildContent", (RenderFragment)(chips =>
        {
            chips.OpenComponent<MudChip<string>>(82);
            chips.AddComponentParameter(83, "Value", "todos");
            chips.AddComponentParameter(84, "Default", (bool?)true);
            chips.AddComponentParameter(85, "ChildContent", (RenderFragment)(text => text.AddContent(86, "Todos")));
            chips.CloseComponent();
            chips.OpenComponent<MudChip<string>>(88);
            chips.AddComponentParameter(89, "Value", "documentos");
            chips.AddComponentParameter(90, "ChildContent", (RenderFragment)(text => text.AddContent(91, "Documentos")));
            chips.CloseComponent();
            chips.OpenComponent<MudChip<string>>(93);
            chips.AddComponentParameter(94, "Value", "reportes");
            chips.AddComponentParameter(95, "ChildContent", (RenderFragment)(text => text.AddContent(96, "Reportes")));
            chips.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Columns: name with flags, source name, page size, last change and actions.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TemplateColumn<ReportTemplateSummaryDto>>(98);
        builder.AddComponentParameter(99, "Title", "Diseño");
        builder.AddComponentParameter(100, "CellTemplate", (RenderFragment<CellContext<ReportTemplateSummaryDto>>)(context => cell => BuildTemplateCell(cell, context.Item)));
        builder.CloseComponent();

        builder.OpenComponent<PropertyColumn<ReportTemplateSummaryDto, string>>(148);
        // The only property column, bound by expression so the grid can read and sort by the
        // source name.
        builder.AddComponentParameter(149, "Property", (Expression<Func<ReportTemplateSummaryDto, string>>)(t => t.SourceName));
        builder.AddComponentParameter(150, "Title", "Datos");
        builder.CloseComponent();

        builder.OpenComponent<TemplateColumn<ReportTemplateSummaryDto>>(152);
        builder.AddComponentParameter(153, "Title", "Papel");
        builder.AddComponentParameter(154, "CellTemplate", (RenderFragment<CellContext<ReportTemplateSummaryDto>>)(context => cell =>
            cell.AddContent(155, ReportNames.PageSize(context.Item.PageSize))));
        builder.CloseComponent();

        builder.OpenComponent<TemplateColumn<ReportTemplateSummaryDto>>(157);
        builder.AddComponentParameter(158, "Title", "Última modificación");
        // The UTC timestamp is converted to business time before formatting as day/month/year and
        // 24-hour time.
        builder.AddComponentParameter(159, "CellTemplate", (RenderFragment<CellContext<ReportTemplateSummaryDto>>)(context => cell =>
            cell.AddContent(160, BusinessTime.ToBusinessTime(context.Item.UpdatedUtc).ToString("dd/MM/yyyy HH:mm"))));
        builder.CloseComponent();

        builder.OpenComponent<TemplateColumn<ReportTemplateSummaryDto>>(162);
        builder.AddComponentParameter(163, "Title", "");
        builder.AddComponentParameter(164, "CellStyle", "text-align:right; white-space:nowrap");
        builder.AddComponentParameter(165, "CellTemplate", (RenderFragment<CellContext<ReportTemplateSummaryDto>>)(context => cell => BuildActionsCell(cell, context.Item)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Name cell: bold name, then factory flags, an "En uso" chip and a muted description line when
    /// one exists.
    /// </summary>
    private void BuildTemplateCell(RenderTreeBuilder builder, ReportTemplateSummaryDto item)
    {
        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "d-flex align-center flex-wrap gap-1");
        builder.OpenComponent<MudText>(103);
        builder.AddComponentParameter(104, "Typo", Typo.body1);
        builder.AddComponentParameter(105, "ChildContent", (RenderFragment)(text =>
        {
            text.OpenElement(106, "b");
            text.AddContent(107, item.Name);
            text.CloseElement();
        }));
        builder.CloseComponent();

        // Flags appear only for factory templates; custom ones show none of these three chips.
        if (item.Factory is { } factory)
        {
            BuildFlagChip(builder, 108, "Viene con Lanverex. Mientras no se cambie, se actualiza solo con cada versión.", Color.Primary, Variant.Outlined, text =>
            {
                text.AddContent(116, "Lanverex v");
                text.AddContent(117, factory.Version);
            });
            // Modified and UpdateAvailable are checked separately, so a changed factory template
            // can show both chips at once.
            if (factory.Modified)
                BuildFlagChip(builder, 118, "Se cambió a mano: al actualizar Lanverex se conserva como está.", Color.Warning, Variant.Outlined,
                    text => text.AddContent(126, "Modificado"));
            if (factory.UpdateAvailable)
                BuildFlagChip(builder, 127, "Esta versión de Lanverex trae un diseño nuevo. «Volver al de fábrica» lo instala (se pierden los cambios hechos a mano).", Color.Info, null,
                    text => text.AddMarkupContent(134, "Versión nueva disponible"));
        }

        // Any assignment count above zero shows one chip; the number itself is not shown.
        if (item.AssignedCount > 0)
        {
            builder.OpenComponent<MudChip<string>>(135);
            builder.AddComponentParameter(136, "Size", (Size?)Size.Small);
            builder.AddComponentParameter(137, "Color", (Color?)Color.Success);
            builder.AddComponentParameter(138, "Variant", (Variant?)Variant.Text);
            builder.AddComponentParameter(139, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zM9.29 16.29 5.7 12.7c-.39-.39-.39-1.02 0-1.41.39-.39 1.02-.39 1.41 0L10 14.17l6.88-6.88c.39-.39 1.02-.39 1.41 0 .39.39.39 1.02 0 1.41l-7.59 7.59c-.38.39-1.02.39-1.41 0z\"/>");
            builder.AddComponentParameter(140, "ChildContent", (RenderFragment)(text => text.AddContent(141, "En uso")));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // A null description adds no caption line.
        if (item.Description is { } description)
        {
            builder.OpenComponent<MudText>(142);
            builder.AddComponentParameter(143, "Typo", Typo.caption);
            builder.AddComponentParameter(144, "Class", "nx-text-muted");
            builder.AddComponentParameter(145, "ChildContent", (RenderFragment)(text => text.AddContent(146, description)));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Draws a small chip inside a tooltip. It uses eight sequence numbers, from sequence to
    /// sequence + 7, so callers leave that gap: 108 uses 108–115, the next call starts at 118.
    /// </summary>
    private static void BuildFlagChip(RenderTreeBuilder builder, int sequence, string tooltip, Color color, Variant? variant, RenderFragment content)
    {
        builder.OpenComponent<MudTooltip>(sequence);
        builder.AddComponentParameter(sequence + 1, "Text", tooltip);
        builder.AddComponentParameter(sequence + 2, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenComponent<MudChip<string>>(sequence + 3);
            inner.AddComponentParameter(sequence + 4, "Size", (Size?)Size.Small);
            inner.AddComponentParameter(sequence + 5, "Color", (Color?)color);
            // A null variant adds no parameter, so the chip keeps its own default look; only the
            // "update available" flag relies on this.
            if (variant is not null) inner.AddComponentParameter(sequence + 6, "Variant", variant);
            inner.AddComponentParameter(sequence + 7, "ChildContent", content);
            inner.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Row actions: run is always offered; design, the extra menu and delete need design rights.
    /// </summary>
    private void BuildActionsCell(RenderTreeBuilder builder, ReportTemplateSummaryDto item)
    {
        builder.OpenComponent<MudButton>(166);
        builder.AddComponentParameter(167, "Variant", Variant.Filled);
        builder.AddComponentParameter(168, "Color", Color.Primary);
        builder.AddComponentParameter(169, "Size", Size.Small);
        builder.AddComponentParameter(170, "StartIcon", "<path d=\"M8 6.82v10.36c0 .79.87 1.27 1.54.84l8.14-5.18c.62-.39.62-1.29 0-1.69L9.54 5.98C8.87 5.55 8 6.03 8 6.82z\"/>");
        builder.AddComponentParameter(171, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunAsync(item)));
        // Documents are previewed and reports are generated; only the label changes, both call
        // RunAsync.
        builder.AddComponentParameter(172, "ChildContent", (RenderFragment)(text => text.AddContent(173, item.IsDocument ? "Ver" : "Generar")));
        builder.CloseComponent();

        // Without design rights the cell ends after the run button.
        if (!CanDesign) return;

        builder.OpenComponent<MudButton>(174);
        builder.AddComponentParameter(175, "Variant", Variant.Outlined);
        builder.AddComponentParameter(176, "Color", Color.Primary);
        builder.AddComponentParameter(177, "Size", Size.Small);
        builder.AddComponentParameter(178, "StartIcon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g/><g><path d=\"M16.24,11.51l1.57-1.57l-3.75-3.75l-1.57,1.57L8.35,3.63c-0.78-0.78-2.05-0.78-2.83,0l-1.9,1.9 c-0.78,0.78-0.78,2.05,0,2.83l4.13,4.13L3.15,17.1C3.05,17.2,3,17.32,3,17.46v3.04C3,20.78,3.22,21,3.5,21h3.04 c0.13,0,0.26-0.05,0.35-0.15l4.62-4.62l4.13,4.13c1.32,1.32,2.76,0.07,2.83,0l1.9-1.9c0.78-0.78,0.78-2.05,0-2.83L16.24,11.51z M9.18,11.07L5.04,6.94l1.89-1.9c0,0,0,0,0,0l1.27,1.27L7.73,6.8c-0.39,0.39-0.39,1.02,0,1.41c0.39,0.39,1.02,0.39,1.41,0 l0.48-0.48l1.45,1.45L9.18,11.07z M17.06,18.96l-4.13-4.13l1.9-1.9l1.45,1.45l-0.48,0.48c-0.39,0.39-0.39,1.02,0,1.41 c0.39,0.39,1.02,0.39,1.41,0l0.48-0.48l1.27,1.27L17.06,18.96z\"/><path d=\"M20.71,7.04c0.39-0.39,0.39-1.02,0-1.41l-2.34-2.34c-0.47-0.47-1.12-0.29-1.41,0l-1.83,1.83l3.75,3.75L20.71,7.04z\"/></g></g>");
        builder.AddComponentParameter(179, "Class", "ml-1");
        builder.AddComponentParameter(180, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DesignAsync(item.Id)));
        builder.AddComponentParameter(181, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(182, "Diseñar")));
        builder.CloseComponent();

        builder.OpenComponent<MudMenu>(184);
        builder.AddComponentParameter(185, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 8c1.1 0 2-.9 2-2s-.9-2-2-2-2 .9-2 2 .9 2 2 2zm0 2c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2zm0 6c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2z\"/>");
        builder.AddComponentParameter(186, "Size", Size.Small);
        builder.AddComponentParameter(187, "AnchorOrigin", (Origin?)Origin.BottomRight);
        builder.AddComponentParameter(188, "TransformOrigin", Origin.TopRight);
        builder.AddComponentParameter(189, "aria-label", "Más acciones");
        builder.AddComponentParameter(190, "ChildContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<MudMenuItem>(191);
            menu.AddComponentParameter(192, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M15,20H5V7c0-0.55-0.45-1-1-1h0C3.45,6,3,6.45,3,7v13c0,1.1,0.9,2,2,2h10c0.55,0,1-0.45,1-1v0C16,20.45,15.55,20,15,20z M20,16V4c0-1.1-0.9-2-2-2H9C7.9,2,7,2.9,7,4v12c0,1.1,0.9,2,2,2h9C19.1,18,20,17.1,20,16z M18,16H9V4h9V16z\"/></g>");
            menu.AddComponentParameter(193, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DuplicateAsync(item)));
            menu.AddComponentParameter(194, "ChildContent", (RenderFragment)(text => text.AddContent(195, "Duplicar")));
            menu.CloseComponent();

            menu.OpenComponent<MudMenuItem>(197);
            menu.AddComponentParameter(198, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M16.59,9H15V4c0-0.55-0.45-1-1-1h-4C9.45,3,9,3.45,9,4v5H7.41c-0.89,0-1.34,1.08-0.71,1.71l4.59,4.59 c0.39,0.39,1.02,0.39,1.41,0l4.59-4.59C17.92,10.08,17.48,9,16.59,9z M5,19c0,0.55,0.45,1,1,1h12c0.55,0,1-0.45,1-1s-0.45-1-1-1H6 C5.45,18,5,18.45,5,19z\"/></g>");
            menu.AddComponentParameter(199, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportAsync(item)));
            menu.AddComponentParameter(200, "ChildContent", (RenderFragment)(text => text.AddContent(201, "Exportar a archivo")));
            menu.CloseComponent();

            // Restoring is offered only for factory templates that were changed by hand or have a
            // newer shipped version.
            if (item.Factory is { } factory && (factory.Modified || factory.UpdateAvailable))
            {
                menu.OpenComponent<MudMenuItem>(202);
                menu.AddComponentParameter(203, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M11.77,3c-2.65,0.07-5,1.28-6.6,3.16L3.85,4.85C3.54,4.54,3,4.76,3,5.21V9.5C3,9.78,3.22,10,3.5,10h4.29 c0.45,0,0.67-0.54,0.35-0.85L6.59,7.59C7.88,6.02,9.82,5,12,5c4.32,0,7.74,3.94,6.86,8.41c-0.54,2.77-2.81,4.98-5.58,5.47 c-3.8,0.68-7.18-1.74-8.05-5.16C5.11,13.3,4.71,13,4.27,13h0c-0.65,0-1.14,0.61-0.98,1.23C4.28,18.12,7.8,21,12,21 c5.06,0,9.14-4.17,9-9.26C20.86,6.86,16.65,2.88,11.77,3z M14,12c0-1.1-0.9-2-2-2s-2,0.9-2,2s0.9,2,2,2S14,13.1,14,12z\"/></g>");
                menu.AddComponentParameter(204, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RestoreFactoryAsync(item)));
                menu.AddComponentParameter(205, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(206, "Volver al de fábrica")));
                menu.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<DeleteRowButton>(208);
        builder.AddComponentParameter(209, "Kind", MasterKind.ReportTemplate);
        builder.AddComponentParameter(210, "Id", item.Id);
        builder.AddComponentParameter(211, "Name", "el diseño " + item.Name);
        // After the delete button removes the template, the list is reloaded so the row
        // disappears.
        builder.AddComponentParameter(212, "OnDeleted", EventCallback.Factory.Create(this, LoadAsync));
        builder.CloseComponent();
    }

    /// <summary>
    /// Empty state for the grid, with an icon and a message about the filter.
    /// </summary>
    private void BuildNoRecords(RenderTreeBuilder builder)
    {
        builder.OpenElement(218, "div");
        builder.AddAttribute(219, "class", "pa-8 d-flex flex-column align-center gap-2");
        builder.OpenComponent<MudIcon>(220);
        builder.AddComponentParameter(221, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g/><g><path d=\"M16.24,11.51l1.57-1.57l-3.75-3.75l-1.57,1.57L8.35,3.63c-0.78-0.78-2.05-0.78-2.83,0l-1.9,1.9 c-0.78,0.78-0.78,2.05,0,2.83l4.13,4.13L3.15,17.1C3.05,17.2,3,17.32,3,17.46v3.04C3,20.78,3.22,21,3.5,21h3.04 c0.13,0,0.26-0.05,0.35-0.15l4.62-4.62l4.13,4.13c1.32,1.32,2.76,0.07,2.83,0l1.9-1.9c0.78-0.78,0.78-2.05,0-2.83L16.24,11.51z M9.18,11.07L5.04,6.94l1.89-1.9c0,0,0,0,0,0l1.27,1.27L7.73,6.8c-0.39,0.39-0.39,1.02,0,1.41c0.39,0.39,1.02,0.39,1.41,0 l0.48-0.48l1.45,1.45L9.18,11.07z M17.06,18.96l-4.13-4.13l1.9-1.9l1.45,1.45l-0.48,0.48c-0.39,0.39-0.39,1.02,0,1.41 c0.39,0.39,1.02,0.39,1.41,0l0.48-0.48l1.27,1.27L17.06,18.96z\"/><path d=\"M20.71,7.04c0.39-0.39,0.39-1.02,0-1.41l-2.34-2.34c-0.47-0.47-1.12-0.29-1.41,0l-1.83,1.83l3.75,3.75L20.71,7.04z\"/></g></g>");
        builder.AddComponentParameter(222, "Size", Size.Large);
        builder.AddComponentParameter(223, "Color", Color.Primary);
        builder.CloseComponent();
        builder.OpenComponent<MudText>(225);
        builder.AddComponentParameter(226, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(227, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(228, "<b>No hay diseños con ese filtro</b>")));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Assignments tab: skeletons until designs load, then a table with one header row per group
    /// and the rows of that group below it.
    /// </summary>
    private void BuildAssignments(RenderTreeBuilder builder)
    {
        // Copied to a local so the table fragment, which runs later, uses the list checked here
        // for null.
        var designs = _designs;
        if (designs is null)
        {
            for (var i = 0; i < 6; i++)
            {
                builder.OpenComponent<MudSkeleton>(238);
                builder.AddComponentParameter(239, "Height", "44px");
                builder.AddComponentParameter(240, "Class", "mx-4");
                builder.CloseComponent();
            }
            return;
        }

        builder.OpenComponent<MudSimpleTable>(241);
        builder.AddComponentParameter(242, "Dense", true);
        builder.AddComponentParameter(243, "Hover", true);
        builder.AddComponentParameter(244, "Elevation", 0);
        builder.AddComponentParameter(245, "Class", "nx-grid");
        builder.AddComponentParameter(246, "ChildContent", (RenderFragment)(table =>
        {
            table.AddMarkupContent(247, "<thead><tr><th>Documento</th><th>Sede</th><th style=\"min-width:320px\">Diseño</th><th></th></tr></thead>\n");
            table.OpenElement(248, "tbody");
            // GroupBy keeps groups in the order they first appear and rows in list order, so the
            // order of _designs, including rows inserted by AddSite, is the order shown.
            foreach (var group in designs.GroupBy(d => d.Group))
            {
                table.OpenElement(249, "tr");
                table.AddAttribute(250, "class", "nx-group-row");
                table.OpenElement(251, "td");
                // The group title spans all four columns of the header.
                table.AddAttribute(252, "colspan", "4");
                table.OpenComponent<MudText>(253);
                table.AddComponentParameter(254, "Typo", Typo.subtitle2);
                table.AddComponentParameter(255, "ChildContent", (RenderFragment)(text =>
                {
                    text.OpenElement(256, "b");
                    text.AddContent(257, group.Key);
                    text.CloseElement();
                }));
                table.CloseComponent();
                table.CloseElement();
                table.CloseElement();
                foreach (var row in group)
                    BuildAssignmentRow(table, row);
            }
            table.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// One assignment row: document name, site, design select and the preview and per-site actions.
    /// </summary>
    private void BuildAssignmentRow(RenderTreeBuilder builder, DocumentDesignDto row)
    {
        builder.OpenElement(258, "tr");
        builder.OpenElement(259, "td");
        // The document name is written only on the site-wide row; site rows leave it blank so they
        // read as sub-rows of the one above.
        builder.AddContent(260, row.SiteId is null ? row.Name : "");
        builder.CloseElement();
        builder.OpenElement(262, "td");
        // Uses the site name when present, otherwise "Todas" for the site-wide row or the generic
        // "Sede" for a site row with no name.
        builder.AddContent(263, row.SiteName ?? (row.SiteId is null ? "Todas" : "Sede"));
        builder.CloseElement();

        builder.OpenElement(265, "td");
        builder.OpenComponent<MudSelect<Guid?>>(266);
        builder.AddComponentParameter(267, "Value", row.TemplateId);
        // Each pick saves at once through AssignAsync; the select's value is not changed locally
        // and comes back from the reload.
        builder.AddComponentParameter(268, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => AssignAsync(row, value)));
        builder.AddComponentParameter(269, "Dense", true);
        builder.AddComponentParameter(270, "Variant", Variant.Outlined);
        builder.AddComponentParameter(271, "Margin", Margin.Dense);
        // Read-only without design rights, and locked while an assignment or import is in
        // progress.
        builder.AddComponentParameter(272, "Disabled", !CanDesign || _busy);
        // Display text for the current value, including the null choice, whose wording depends on
        // whether the row is site-wide.
        builder.AddComponentParameter(273, "ToStringFunc", (Func<Guid?, string>)(id => TemplateName(id, row)));
        builder.AddComponentParameter(274, "ChildContent", (RenderFragment)(items =>
        {
            // Null always comes first: on the site-wide row it means the classic design, on a site
            // row it means following the all-sites choice (see AssignAsync).
            items.OpenComponent<MudSelectItem<Guid?>>(275);
            items.AddComponentParameter(276, "Value", null);
            items.AddComponentParameter(277, "ChildContent", (RenderFragment)(text =>
                text.AddContent(278, row.SiteId is null ? "Clásico (el de siempre)" : "Igual que en todas las sedes")));
            items.CloseComponent();
            // Only templates with a matching source and accepted page size are offered, factory
            // ones first.
            foreach (var t in Compatible(row))
            {
                items.OpenComponent<MudSelectItem<Guid?>>(279);
                items.AddComponentParameter(280, "Value", (Guid?)t.Id);
                items.AddComponentParameter(281, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(282, t.Name);
                    text.AddMarkupContent(283, " · ");
                    text.AddContent(284, ReportNames.PageSize(t.PageSize));
                }));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(286, "td");
        builder.AddAttribute(287, "style", "text-align:right; white-space:nowrap");
        // Preview is offered only when the row has a design assigned; it receives that template's
        // id.
        if (row.TemplateId is Guid assigned)
        {
            builder.OpenComponent<MudTooltip>(288);
            builder.AddComponentParameter(289, "Text", "Ver el último documento con este diseño");
            builder.AddComponentParameter(290, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<MudIconButton>(291);
                tip.AddComponentParameter(292, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 4C7 4 2.73 7.11 1 11.5 2.73 15.89 7 19 12 19s9.27-3.11 11-7.5C21.27 7.11 17 4 12 4zm0 12.5c-2.76 0-5-2.24-5-5s2.24-5 5-5 5 2.24 5 5-2.24 5-5 5zm0-8c-1.66 0-3 1.34-3 3s1.34 3 3 3 3-1.34 3-3-1.34-3-3-3z\"/>");
                tip.AddComponentParameter(293, "Size", Size.Small);
                tip.AddComponentParameter(294, "Color", Color.Primary);
                tip.AddComponentParameter(295, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PreviewAssignedAsync(row, assigned)));
                tip.AddComponentParameter(296, "aria-label", "Ver");
                tip.CloseComponent();
            }));
            builder.CloseComponent();
        }
        // The per-site menu appears only on site-wide rows, with design rights and when there are
        // at least two active branches.
        if (CanDesign && row.SiteId is null && _branches.Count > 1)
        {
            builder.OpenComponent<MudMenu>(297);
            builder.AddComponentParameter(298, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M5 6h14c.55 0 1-.45 1-1s-.45-1-1-1H5c-.55 0-1 .45-1 1s.45 1 1 1zm15.16 1.8c-.09-.46-.5-.8-.98-.8H4.82c-.48 0-.89.34-.98.8l-1 5c-.12.62.35 1.2.98 1.2H4v5c0 .55.45 1 1 1h8c.55 0 1-.45 1-1v-5h4v5c0 .55.45 1 1 1s1-.45 1-1v-5h.18c.63 0 1.1-.58.98-1.2l-1-5zM12 18H6v-4h6v4z\"/>");
            builder.AddComponentParameter(299, "Size", Size.Small);
            builder.AddComponentParameter(300, "AnchorOrigin", (Origin?)Origin.BottomRight);
            builder.AddComponentParameter(301, "TransformOrigin", Origin.TopRight);
            builder.AddComponentParameter(302, "aria-label", "Diseño propio en una sede");
            builder.AddComponentParameter(303, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<MudMenuItem>(304);
                // Disabled item used as a title for the menu.
                menu.AddComponentParameter(305, "Disabled", true);
                menu.AddComponentParameter(306, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(307, "Diseño propio en la sede…")));
                menu.CloseComponent();
                // Leaves out branches that already have a row for this kind, saved or added
                // locally, so the same site cannot be added twice.
                foreach (var branch in _branches.Where(b => !_designs!.Any(d => d.Kind == row.Kind && d.SiteId == b.Id)))
                {
                    menu.OpenComponent<MudMenuItem>(308);
                    menu.AddComponentParameter(309, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddSite(row, branch)));
                    menu.AddComponentParameter(310, "ChildContent", (RenderFragment)(text => text.AddContent(311, branch.Name)));
                    menu.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
