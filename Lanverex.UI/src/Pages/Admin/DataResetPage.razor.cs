/*
 * Lets a user with the "data.reset" permission pick groups of data to wipe, confirm the choice in
 * a dialog and then see what was deleted. On initialization the page fetches an overview from
 * IDataResetClient listing each group's record count, its Requires list and any reason it is
 * blocked. The checkboxes edit only the user's own picks in _selected. Effective expands those
 * picks through the Requires lists, and ForcedBy names the picked group that drags an unpicked one
 * in. The confirm button hands the expanded set to DataResetConfirmDialog; when that dialog
 * returns a DataResetResultDto, the page keeps it, clears the picks and reloads the overview.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

[RequirePermission("data.reset")]
[Route("/admin/vaciar-datos")]
public class DataResetPage : ComponentBase
{
    /// <summary>
    /// Inner SVG markup that is passed to the delete button as its StartIcon parameter.
    /// </summary>
    private const string DeleteIcon = "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><path d=\"M6,19c0,1.1,0.9,2,2,2h8c1.1,0,2-0.9,2-2V7H6V19z M9.17,12.59c-0.39-0.39-0.39-1.02,0-1.41c0.39-0.39,1.02-0.39,1.41,0 L12,12.59l1.41-1.41c0.39-0.39,1.02-0.39,1.41,0s0.39,1.02,0,1.41L13.41,14l1.41,1.41c0.39,0.39,0.39,1.02,0,1.41 s-1.02,0.39-1.41,0L12,15.41l-1.41,1.41c-0.39,0.39-1.02,0.39-1.41,0c-0.39-0.39-0.39-1.02,0-1.41L10.59,14L9.17,12.59z M18,4h-2.5 l-0.71-0.71C14.61,3.11,14.35,3,14.09,3H9.91c-0.26,0-0.52,0.11-0.7,0.29L8.5,4H6C5.45,4,5,4.45,5,5s0.45,1,1,1h12 c0.55,0,1-0.45,1-1S18.55,4,18,4z\"/></g>";

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    /// <summary>
    /// Used here only to fetch the overview; the outcome of the reset reaches this page as the
    /// dialog's return data.
    /// </summary>
    [Inject] private IDataResetClient Reset { get; set; } = default!;

    /// <summary>
    /// Null until the first successful load; while it is null the page renders only the skeleton,
    /// and ForcedBy returns null.
    /// </summary>
    private DataResetOverviewDto? _overview;
    /// <summary>
    /// Set only after a confirmed reset, and kept across later reloads until the next reset
    /// replaces it.
    /// </summary>
    private DataResetResultDto? _result;
    // Solo lo que el usuario marcó; el conjunto expandido con lo que arrastra lo da Effective().
    private readonly HashSet<DataResetGroup> _selected = [];

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            // Only ApiException is caught, and then the old value stays: a failed first load
            // leaves the skeleton showing, and a failed reload after a reset keeps the previous
            // counts.
            _overview = await Reset.GetDataResetAsync();
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Dependent groups are never stored here, so unticking a pick also releases everything it
    /// dragged in, unless another pick still requires it.
    /// </summary>
    private void Toggle(DataResetGroup group, bool on)
    {
        if (on) _selected.Add(group);
        else _selected.Remove(group);
    }

    /// <summary>Por qué un grupo se marca solo, si alguien que marcó lo arrastra.</summary>
    private string? ForcedBy(DataResetGroup group)
    {
        // A group the user ticked counts as their own choice, so no forcing note is shown for it
        // even if another pick also requires it.
        if (_overview is null || _selected.Contains(group)) return null;
        // Suppose A requires B and B requires C, and only A is ticked: ForcedBy(C) finds A,
        // because Effective(A) is {A, B, C}. If several picks pull C in, the first one in
        // _overview.Groups order is named.
        var puller = _overview.Groups.FirstOrDefault(g => g.Group != group
            && Effective(g.Group).Contains(group) && _selected.Contains(g.Group));
        return puller?.Title;
    }

    /// <summary>Lo marcado más, en cascada, lo que de ello depende.</summary>
    private HashSet<DataResetGroup> Effective(DataResetGroup root)
    {
        // seen is both the result and the cycle guard, and it includes the root, so Effective(A)
        // always contains A.
        var seen = new HashSet<DataResetGroup>();
        var stack = new Stack<DataResetGroup>([root]);
        while (stack.TryPop(out var group))
        {
            if (!seen.Add(group)) continue;
            // Every group that is reached, including those named only in a Requires list, must
            // appear in _overview.Groups, because First throws when nothing matches.
            foreach (var needed in _overview!.Groups.First(g => g.Group == group).Requires)
                stack.Push(needed);
        }
        return seen;
    }

    /// <summary>
    /// The union of each pick's closure; it is empty exactly when nothing is ticked, and that case
    /// disables the button.
    /// </summary>
    private HashSet<DataResetGroup> Effective()
        => _selected.SelectMany(Effective).ToHashSet();

    private async Task ConfirmAsync()
    {
        // The dialog receives the expanded set, so required groups are sent along with the ones
        // the user ticked.
        var groups = Effective();
        // Titles follow the overview's order, not the hash set's order.
        var titles = _overview!.Groups.Where(g => groups.Contains(g.Group))
            .Select(g => g.Title).ToList();

        // Tecleo exacto: vaciar tablas es irreversible desde aquí, y un clic mal no debe
        // llevarse las ventas.
        var result = await Dialogs.ShowAsync<DataResetConfirmDialog>("Confirmar: vaciar datos",
            new DialogParameters<DataResetConfirmDialog>
            {
                { x => x.Groups, groups.ToList() },
                { x => x.Titles, titles },
                { x => x.ConfirmWord, _overview.ConfirmWord },
            },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });

        var dialogResult = await result.Result;
        // A cancel, or a close without a DataResetResultDto, leaves the picks and the previous
        // result untouched.
        if (dialogResult is { Canceled: false, Data: DataResetResultDto data })
        {
            _result = data;
            // The picks are cleared before reloading so that old selections are not applied to the
            // refreshed counts.
            _selected.Clear();
            Snackbar.Add("Datos vaciados. Quedó un respaldo previo.", Severity.Success);
            // The reload refreshes the record counts, the blocked reasons and the open-session
            // count shown on the page.
            await LoadAsync();
        }
    }

    /// <summary>
    /// Sequence numbers stay fixed for each call site so that Blazor's diff can match frames
    /// between renders, including those built inside loops and nested fragments.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", "Vaciar datos");
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Vaciar datos");
        builder.AddComponentParameter(5, "Subtitle", "Borre de una vez ventas, compras, inventario y demás. Antes se guarda un respaldo.");
        builder.AddComponentParameter(6, "Permission", "data.reset");
        builder.CloseComponent();

        // Nothing below is rendered until an overview exists, so later code can dereference
        // _overview directly.
        if (_overview is null)
        {
            builder.OpenComponent<MudSkeleton>(7);
            builder.AddComponentParameter(8, "Height", "200px");
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudAlert>(9);
        builder.AddComponentParameter(10, "Severity", Severity.Warning);
        builder.AddComponentParameter(11, "Class", "mb-3");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(b =>
            b.AddMarkupContent(13, "Lo que se vacía no se puede deshacer desde aquí. Si se equivoca, recupérelo con el respaldo que se guarda antes, desde Respaldo y actualizaciones.\n        La bitácora y Antifraude nunca se vacían. Si solo quiere practicar, use mejor el Modo capacitación.")));
        builder.CloseComponent();

        // Any open cash session also disables the button, and the text switches between singular
        // and plural at exactly one.
        if (_overview.OpenSessions > 0)
        {
            builder.OpenComponent<MudAlert>(14);
            builder.AddComponentParameter(15, "Severity", Severity.Error);
            builder.AddComponentParameter(16, "Class", "mb-3");
            builder.AddAttribute(17, "ChildContent", (RenderFragment)(b =>
            {
                b.AddMarkupContent(18, "Hay ");
                b.AddContent(19, _overview.OpenSessions);
                b.AddContent(20, " ");
                b.AddContent(21, _overview.OpenSessions == 1 ? "turno de caja abierto" : "turnos de caja abiertos");
                b.AddMarkupContent(22, ". Cierre todas las cajas antes de vaciar.");
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudGrid>(23);
        builder.AddComponentParameter(24, "Spacing", 2);
        builder.AddAttribute(25, "ChildContent", (RenderFragment)(grid =>
        {
            foreach (var g in _overview.Groups)
            {
                // Computed once per card per render; g and forced are locals of each iteration, so
                // each nested fragment keeps its own group.
                var forced = ForcedBy(g.Group);
                grid.OpenComponent<MudItem>(26);
                grid.AddComponentParameter(27, "xs", 12);
                grid.AddComponentParameter(28, "md", 6);
                grid.AddAttribute(29, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudPaper>(30);
                    item.AddComponentParameter(31, "Elevation", 0);
                    item.AddComponentParameter(32, "Class", "nx-card pa-4");
                    item.AddComponentParameter(33, "Style", "height:100%");
                    item.AddAttribute(34, "ChildContent", (RenderFragment)(card => RenderGroup(card, g, forced)));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "mt-4");
        builder.OpenComponent<MudButton>(73);
        builder.AddComponentParameter(74, "Variant", Variant.Filled);
        builder.AddComponentParameter(75, "Color", Color.Error);
        builder.AddComponentParameter(76, "StartIcon", DeleteIcon);
        // The button is enabled only when at least one group is picked and no cash session is
        // open.
        builder.AddComponentParameter(77, "Disabled", Effective().Count == 0 || _overview.OpenSessions > 0);
        builder.AddComponentParameter(78, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
        builder.AddAttribute(79, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(80, "Vaciar lo marcado")));
        builder.CloseComponent();
        builder.CloseElement();

        // The result panel appears only after a reset and sits below the group cards.
        if (_result is not null)
        {
            builder.OpenComponent<MudPaper>(81);
            builder.AddComponentParameter(82, "Elevation", 0);
            builder.AddComponentParameter(83, "Class", "nx-card pa-4 mt-4");
            builder.AddAttribute(84, "ChildContent", (RenderFragment)RenderResult);
            builder.CloseComponent();
        }
    }

    private void RenderGroup(RenderTreeBuilder builder, DataResetGroupDto g, string? forced)
    {
        builder.OpenComponent<MudCheckBox<bool>>(35);
        // A forced group shows as checked even though it is not in _selected.
        builder.AddComponentParameter(36, "Value", _selected.Contains(g.Group) || forced != null);
        builder.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => Toggle(g.Group, v)));
        // Blocked or forced groups cannot be toggled, so a forced group can only be released by
        // unticking the pick that pulls it in.
        builder.AddComponentParameter(38, "Disabled", g.BlockedReason != null || forced != null);
        builder.AddComponentParameter(39, "Color", Color.Error);
        builder.AddAttribute(40, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(41, "strong");
            b.AddContent(42, g.Title);
            b.CloseElement();
            b.AddContent(43, " ");
            b.OpenElement(44, "span");
            b.AddAttribute(45, "class", "nx-text-muted");
            b.AddMarkupContent(46, "· ");
            // N0 formats the count with the culture's digit grouping and no decimals; for example,
            // 12345 becomes "12,345" under an English culture.
            b.AddContent(47, g.Records.ToString("N0"));
            b.AddContent(48, " ");
            b.AddContent(49, g.RecordsLabel);
            b.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(51);
        builder.AddComponentParameter(52, "Typo", Typo.body2);
        builder.AddComponentParameter(53, "Class", "nx-text-muted ml-2");
        builder.AddAttribute(54, "ChildContent", (RenderFragment)(b => b.AddContent(55, g.Description)));
        builder.CloseComponent();

        // When a group is both blocked and forced, the blocked reason is shown and the forcing
        // note is not.
        if (g.BlockedReason != null)
        {
            builder.OpenComponent<MudText>(56);
            builder.AddComponentParameter(57, "Typo", Typo.body2);
            builder.AddComponentParameter(58, "Color", Color.Error);
            builder.AddComponentParameter(59, "Class", "ml-2 mt-1");
            builder.AddAttribute(60, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(61, "No se puede vaciar: ");
                b.AddContent(62, g.BlockedReason);
            }));
            builder.CloseComponent();
        }
        else if (forced != null)
        {
            builder.OpenComponent<MudText>(63);
            builder.AddComponentParameter(64, "Typo", Typo.body2);
            builder.AddComponentParameter(65, "Color", Color.Warning);
            builder.AddComponentParameter(66, "Class", "ml-2 mt-1");
            builder.AddAttribute(67, "ChildContent", (RenderFragment)(b =>
            {
                b.AddMarkupContent(68, "Se vacía porque marcó «");
                b.AddContent(69, forced);
                b.AddMarkupContent(70, "».");
            }));
            builder.CloseComponent();
        }
    }

    private void RenderResult(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(85);
        builder.AddComponentParameter(86, "Typo", Typo.h6);
        builder.AddAttribute(87, "ChildContent", (RenderFragment)(b => b.AddContent(88, "Datos vaciados")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(90);
        builder.AddComponentParameter(91, "Typo", Typo.body2);
        builder.AddComponentParameter(92, "Class", "mb-2");
        builder.AddAttribute(93, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(94, "Respaldo previo: ");
            b.OpenElement(95, "strong");
            b.AddContent(96, _result!.BackupFile);
            b.CloseElement();
        }));
        builder.CloseComponent();

        // An empty Deleted collection gets a single message instead of a list, and the method
        // returns early.
        if (_result!.Deleted.Count == 0)
        {
            builder.OpenComponent<MudText>(97);
            builder.AddComponentParameter(98, "Typo", Typo.body2);
            builder.AddAttribute(99, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(100, "No había registros que borrar.")));
            builder.CloseComponent();
            return;
        }

        // One line per deleted entry, showing its key followed by the count formatted with N0.
        foreach (var entry in _result.Deleted)
        {
            builder.OpenComponent<MudText>(101);
            builder.AddComponentParameter(102, "Typo", Typo.body2);
            builder.AddAttribute(103, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(104, entry.Key);
                b.AddContent(105, ": ");
                b.AddContent(106, entry.Value.ToString("N0"));
            }));
            builder.CloseComponent();
        }
    }
}
