/*
 * Shows whether the store is in training mode and lets a user holding training.manage start or end
 * it. The status is loaded once in OnInitializedAsync. StartAsync asks for confirmation and then
 * calls StartTrainingAsync. EndAsync opens TrainingEndDialog, which makes the end call itself and
 * hands back a TrainingEndResultDto. Both paths update _status and the injected TrainingNotice
 * together, and ending also stores the result in _ended for a summary card.
 */
namespace Lanverex.UI.Pages.Admin;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using MudBlazor;

/// <summary>Modo capacitación: lo practicado se borra al terminar (no toca datos reales).</summary>
[RequirePermission("training.manage")]
[Route("/admin/capacitacion")]
public class TrainingPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    /// <summary>
    /// Given the active flag each time this page loads the status or changes it.
    /// </summary>
    [Inject] private TrainingNotice Notice { get; set; } = null!;
    [Inject] private ITrainingClient Training { get; set; } = null!;

    /// <summary>
    /// Null until the first load succeeds. BuildRenderTree shows a skeleton while it is null.
    /// </summary>
    private TrainingStatusDto? _status;
    /// <summary>
    /// Result of the last end made from this page. It drives the summary card, and a successful
    /// start clears it.
    /// </summary>
    private TrainingEndResultDto? _ended;
    private bool _busy;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // If this call throws, _status stays null. The page then keeps showing the skeleton,
            // and the error appears only in a snackbar.
            _status = await Training.GetTrainingAsync();
            Notice.Set(_status.Active);
        }
        catch (ApiException api)
        {
            Snackbar.Add(api.Message, Severity.Error);
        }
    }

    private async Task StartAsync()
    {
        var confirm = await ConfirmDialogs.ConfirmAsync(Dialogs, "Iniciar capacitación",
            "Todas las cajas pasan a trabajar sobre una copia de práctica. Lo que se registre desde ahora se borra al terminar. ¿Iniciar?",
            "Iniciar");
        // Anything other than true stops here, so no request is made and _busy is never set.
        if (confirm != true) return;
        _busy = true;
        try
        {
            _status = await Training.StartTrainingAsync();
            // Hides the summary of an earlier session once a new one has started.
            _ended = null;
            Notice.Set(true);
            Snackbar.Add("Modo capacitación iniciado.", Severity.Success);
        }
        catch (ApiException api)
        {
            Snackbar.Add(api.Message, Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// No _busy flag is set here because the dialog owns the request and its own busy state. This
    /// method only acts on what the dialog returns.
    /// </summary>
    private async Task EndAsync()
    {
        var dialog = await Dialogs.ShowAsync<TrainingEndDialog>("Terminar capacitación",
            new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
        var result = await dialog.Result;
        // Returns early on a null or canceled result, or on data that is not a
        // TrainingEndResultDto. Only the dialog's Ok(result) after a successful end call gets past
        // this check.
        if (result is not { Canceled: false } || result.Data is not TrainingEndResultDto ended) return;

        _ended = ended;
        // Builds an inactive status locally instead of calling GetTrainingAsync again. This makes
        // the next render switch to the start card.
        _status = new TrainingStatusDto(false, null, null);
        Notice.Set(false);
        Snackbar.Add("Capacitación terminada. Lo practicado se borró.", Severity.Success);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", "Modo capacitación");
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", "Modo capacitación");
        builder.AddComponentParameter(4, "Subtitle", "Practique con los datos de su negocio sin dañarlos: al terminar, todo lo practicado se borra.");
        builder.AddComponentParameter(5, "Permission", "training.manage");
        builder.CloseComponent();

        // Exactly one of three cards renders: the skeleton while the status is unknown, the end
        // card while training is active, and the explanation with the start button otherwise.
        if (_status == null)
        {
            builder.OpenComponent<MudSkeleton>(6);
            builder.AddComponentParameter(7, "Height", "160px");
            builder.CloseComponent();
        }
        else if (_status.Active)
        {
            builder.OpenComponent<MudPaper>(8);
            builder.AddComponentParameter(9, "Elevation", 0);
            builder.AddComponentParameter(10, "Class", "nx-card pa-5");
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<MudText>(12);
                card.AddComponentParameter(13, "Typo", Typo.h6);
                card.AddComponentParameter(14, "Color", Color.Warning);
                card.AddComponentParameter(15, "ChildContent", (RenderFragment)(text => text.AddContent(16, "La tienda está en modo capacitación")));
                card.CloseComponent();

                card.OpenComponent<MudText>(17);
                card.AddComponentParameter(18, "Typo", Typo.body2);
                card.AddComponentParameter(19, "Class", "mb-3");
                card.AddComponentParameter(20, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(21, "La empezó ");
                    // StartedBy and the formatted time are added as plain text, and a null from
                    // either renders nothing.
                    text.AddContent(22, _status.StartedBy);
                    text.AddContent(23, " el ");
                    // The UTC start is shifted with BusinessTime.ToBusinessTime before formatting.
                    // A start at 14:05 business time prints its time as "a las 2:05" followed by
                    // the current culture's AM/PM designator.
                    text.AddContent(24, _status.StartedUtc is { } started
                        ? BusinessTime.ToBusinessTime(started).ToString("dd/MM/yyyy 'a las' h:mm tt")
                        : null);
                    text.AddContent(25, ". Todas las cajas trabajan sobre una copia: lo que se venda, compre o cambie es de práctica.");
                }));
                card.CloseComponent();

                card.OpenComponent<MudButton>(26);
                card.AddComponentParameter(27, "Variant", Variant.Filled);
                card.AddComponentParameter(28, "Color", Color.Warning);
                card.AddComponentParameter(29, "StartIcon", "<path d=\"M8 6h8c1.1 0 2 .9 2 2v8c0 1.1-.9 2-2 2H8c-1.1 0-2-.9-2-2V8c0-1.1.9-2 2-2z\"/>");
                // Tied to _busy, which only StartAsync sets. The end flow runs inside the dialog,
                // which has its own disabled state.
                card.AddComponentParameter(30, "Disabled", _busy);
                card.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, EndAsync));
                card.AddComponentParameter(32, "ChildContent", (RenderFragment)(text => text.AddContent(33, "Terminar capacitación y borrar lo practicado")));
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudPaper>(34);
            builder.AddComponentParameter(35, "Elevation", 0);
            builder.AddComponentParameter(36, "Class", "nx-card pa-5");
            builder.AddComponentParameter(37, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<MudText>(38);
                card.AddComponentParameter(39, "Typo", Typo.h6);
                card.AddComponentParameter(40, "ChildContent", (RenderFragment)(text => text.AddContent(41, "Cómo funciona")));
                card.CloseComponent();

                card.AddMarkupContent(42,
                    "<ul class=\"mb-3\">" +
                    "<li>Toda la tienda (todas las cajas y equipos) pasa a trabajar sobre una copia exacta de sus datos de hoy.</li>" +
                    "<li>Mientras dura, nada sale del local: no se envía a la DIAN, ni correos o WhatsApp, ni respaldos a la nube.</li>" +
                    "<li>Todas las pantallas muestran el aviso «MODO CAPACITACIÓN» y los tiquetes salen marcados como de práctica.</li>" +
                    "<li>Al terminar, la copia se borra y sus datos vuelven a quedar exactamente como estaban al empezar.</li>" +
                    "</ul>");

                card.OpenComponent<MudAlert>(43);
                card.AddComponentParameter(44, "Severity", Severity.Warning);
                card.AddComponentParameter(45, "Class", "mb-3");
                card.AddComponentParameter(46, "ChildContent", (RenderFragment)(text => text.AddContent(47,
                    "No venda de verdad mientras esté en capacitación: esas ventas también se borran.")));
                card.CloseComponent();

                card.OpenComponent<MudButton>(48);
                card.AddComponentParameter(49, "Variant", Variant.Filled);
                card.AddComponentParameter(50, "Color", Color.Primary);
                card.AddComponentParameter(51, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M5 13.18v2.81c0 .73.4 1.41 1.04 1.76l5 2.73c.6.33 1.32.33 1.92 0l5-2.73c.64-.35 1.04-1.03 1.04-1.76v-2.81l-6.04 3.3c-.6.33-1.32.33-1.92 0L5 13.18zm6.04-9.66-8.43 4.6c-.69.38-.69 1.38 0 1.76l8.43 4.6c.6.33 1.32.33 1.92 0L21 10.09V16c0 .55.45 1 1 1s1-.45 1-1V9.59c0-.37-.2-.7-.52-.88l-9.52-5.19c-.6-.32-1.32-.32-1.92 0z\"/>");
                card.AddComponentParameter(52, "Disabled", _busy);
                card.AddComponentParameter(53, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartAsync));
                card.AddComponentParameter(54, "ChildContent", (RenderFragment)(text => text.AddContent(55, "Iniciar capacitación")));
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // Independent of the status branches above. After an end, the summary shows below the
        // start card until StartAsync clears _ended.
        if (_ended != null)
        {
            builder.OpenComponent<MudPaper>(56);
            builder.AddComponentParameter(57, "Elevation", 0);
            builder.AddComponentParameter(58, "Class", "nx-card pa-4 mt-4");
            builder.AddComponentParameter(59, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<MudText>(60);
                card.AddComponentParameter(61, "Typo", Typo.h6);
                card.AddComponentParameter(62, "ChildContent", (RenderFragment)(text => text.AddContent(63, "Capacitación terminada")));
                card.CloseComponent();

                card.OpenComponent<MudText>(64);
                card.AddComponentParameter(65, "Typo", Typo.body2);
                card.AddComponentParameter(66, "Class", "mb-2");
                card.AddComponentParameter(67, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(68, "Duró ");
                    // Minutes between start and end, rounded with Math.Round's default
                    // round-to-even rule. For example, 44.6 gives 45 and 44.5 gives 44.
                    text.AddContent(69, (int)Math.Round((_ended.EndedUtc - _ended.StartedUtc).TotalMinutes));
                    text.AddContent(70, " minutos. Sus datos quedaron como estaban al empezar.");
                }));
                card.CloseComponent();

                // Renders one line per entry in Practiced. The same sequence numbers are reused on
                // every pass, which Blazor's diff accepts for output produced inside a loop.
                foreach (var p in _ended.Practiced)
                {
                    card.OpenComponent<MudText>(71);
                    card.AddComponentParameter(72, "Typo", Typo.body2);
                    card.AddComponentParameter(73, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(74, "Se borró: ");
                        text.AddContent(75, p.Key);
                        text.AddContent(76, " ");
                        // N0 formats the count with no decimals and the current culture's group
                        // separator. For example, 1234 shows as 1,234 under en-US or 1.234 under
                        // es-CO.
                        text.AddContent(77, p.Value.ToString("N0"));
                    }));
                    card.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }
    }
}
