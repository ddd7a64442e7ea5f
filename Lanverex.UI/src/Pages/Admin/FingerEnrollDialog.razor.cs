/*
 * Runs a dialog that collects Total readings of one finger from the injected reader and closes
 * with them as its result. OnInitialized starts a capture loop that asks the reader for one sample
 * at a time. The reader's step callback and each finished or failed attempt trigger a re-render
 * through InvokeAsync, and Instruction turns the sample count and last step into the prompt.
 * Reader errors arrive as InvalidOperationException, are shown through ErrorNotice, and are
 * retried after a pause. Apart from reaching Total, the loop stops only through the shared
 * CancellationTokenSource, which both Cancel and DisposeAsync trip.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Inscribe la huella de un empleado: pide tres lecturas del mismo dedo y, ante un error del lector,
/// muestra el mensaje y vuelve a intentar a los tres segundos. Cierra con las tres imágenes.
/// </summary>
public class FingerEnrollDialog : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Number of readings required; it drives the loop exit, the row of step dots and when the
    /// Restart button is shown.
    /// </summary>
    private const int Total = 3;

    private const string FingerprintIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M17.81 4.47c-.08 0-.16-.02-.23-.06C15.66 3.42 14 3 12.01 3c-1.98 0-3.86.47-5.57 1.41-.24.13-.54.04-.68-.2-.13-.24-.04-.55.2-.68C7.82 2.52 9.86 2 12.01 2c2.13 0 3.99.47 6.03 1.52.25.13.34.43.21.67-.09.18-.26.28-.44.28zM3.5 9.72c-.1 0-.2-.03-.29-.09-.23-.16-.28-.47-.12-.7.99-1.4 2.25-2.5 3.75-3.27C9.98 4.04 14 4.03 17.15 5.65c1.5.77 2.76 1.86 3.75 3.25.16.22.11.54-.12.7-.23.16-.54.11-.7-.12-.9-1.26-2.04-2.25-3.39-2.94-2.87-1.47-6.54-1.47-9.4.01-1.36.7-2.5 1.7-3.4 2.96-.08.14-.23.21-.39.21zm6.25 12.07c-.13 0-.26-.05-.35-.15-.87-.87-1.34-1.43-2.01-2.64-.69-1.23-1.05-2.73-1.05-4.34 0-2.97 2.54-5.39 5.66-5.39s5.66 2.42 5.66 5.39c0 .28-.22.5-.5.5s-.5-.22-.5-.5c0-2.42-2.09-4.39-4.66-4.39s-4.66 1.970-4.66 4.39c0 1.44.32 2.77.93 3.85.64 1.15 1.08 1.64 1.85 2.42.19.2.19.51 0 .71-.11.1-.24.15-.37.15zm7.17-1.85c-1.19 0-2.24-.3-3.1-.89-1.49-1.01-2.38-2.65-2.38-4.39 0-.28.22-.5.5-.5s.5.22.5.5c0 1.41.72 2.74 1.94 3.56.71.48 1.54.71 2.54.71.24 0 .64-.03 1.04-.1.27-.05.53.13.58.41.05.27-.13.53-.41.58-.57.11-1.07.12-1.21.12zM14.91 22c-.04 0-.09-.01-.13-.02-1.59-.44-2.63-1.03-3.72-2.1-1.4-1.39-2.17-3.24-2.17-5.22 0-1.62 1.38-2.94 3.08-2.94s3.08 1.32 3.08 2.94c0 1.07.93 1.94 2.08 1.94s2.08-.87 2.08-1.94c0-3.77-3.25-6.83-7.25-6.83-2.84 0-5.44 1.58-6.61 4.03-.39.81-.59 1.76-.59 2.8 0 .78.07 2.01.67 3.61.1.26-.03.55-.29.64-.26.1-.55-.04-.64-.29-.49-1.31-.73-2.61-.73-3.96 0-1.2.23-2.290.68-3.24 1.33-2.79 4.28-4.6 7.51-4.6 4.55 0 8.25 3.51 8.25 7.83 0 1.62-1.38 2.94-3.08 2.94s-3.08-1.32-3.08-2.94c0-1.07-.93-1.94-2.08-1.94s-2.08.87-2.08 1.94c0 1.71.66 3.31 1.87 4.51.95.94 1.86 1.46 3.27 1.85.27.07.42.35.35.61-.05.23-.26.38-.47.38z\"/>";

    /// <summary>
    /// Shared by the capture loop, Cancel and DisposeAsync; cancelling it ends the loop at
    /// whichever reader call or delay it is awaiting.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly List<FingerImageDto> _samples = [];

    /// <summary>Dedo que se inscribe, solo para el texto.</summary>
    [Parameter] public string Finger { get; set; } = "";

    [Inject] private IFingerprintReader Reader { get; set; } = null!;
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// Last step the reader reported through its callback; only Instruction reads it.
    /// </summary>
    private FingerCaptureStep _step = FingerCaptureStep.PlaceFinger;
    private string? _error;

    /// <summary>
    /// The checks run in order, so a full set shows "Listo" whatever step was reported last, and a
    /// waiting reader outranks the finger prompts. For example, one sample with step PlaceFinger
    /// gives the "otra vez" prompt.
    /// </summary>
    private string Instruction => _samples.Count == Total ? "Listo"
        : _step == FingerCaptureStep.WaitingReader ? "Conecte el huellero"
        : _step == FingerCaptureStep.LiftFinger ? "Retire el dedo"
        : _samples.Count == 0 ? $"Ponga el {Finger} en el lector"
        : $"Ponga otra vez el {Finger}";

    /// <summary>
    /// Started without awaiting, so initialization and the first render are not held up by the
    /// reader.
    /// </summary>
    protected override void OnInitialized() => _ = CaptureAsync(_stop.Token);

    private async Task CaptureAsync(CancellationToken ct)
    {
        // Makes the rest of the loop run after OnInitialized has returned, not synchronously
        // inside it.
        await Task.Yield();
        while (_samples.Count < Total && !ct.IsCancellationRequested)
        {
            try
            {
                // InvokeAsync moves the re-render onto the renderer's context, and its task is
                // discarded so the callback returns at once.
                var sample = await Reader.CaptureAsync(step =>
                {
                    _step = step;
                    _ = InvokeAsync(StateHasChanged);
                }, ct);
                _samples.Add(sample);
                // A successful reading clears the message left by an earlier failed attempt.
                _error = null;
            }
            catch (OperationCanceledException) { return; }
            catch (InvalidOperationException e)
            {
                // A failed attempt adds no sample, so after the three-second wait the loop retries
                // the same reading; cancellation during the wait ends the loop quietly.
                _error = e.Message;
                await InvokeAsync(StateHasChanged);
                try { await Task.Delay(TimeSpan.FromSeconds(3), ct); }
                catch (OperationCanceledException) { return; }
            }
            await InvokeAsync(StateHasChanged);
        }

        // The loop also exits when the token is cancelled, and then the dialog is not closed from
        // here.
        if (_samples.Count == Total)
        {
            // A short pause keeps the finished state ("Listo", all dots marked) on screen before
            // closing.
            try { await Task.Delay(600, ct); }
            catch (OperationCanceledException) { return; }
            // ToList gives the caller its own list, separate from _samples.
            await InvokeAsync(() => MudDialog.Close(DialogResult.Ok(_samples.ToList())));
        }
    }

    /// <summary>
    /// The loop keeps running, and because the count is back to zero the next reading counts as the
    /// first sample again.
    /// </summary>
    private void Restart()
    {
        _samples.Clear();
        _error = null;
    }

    private void Cancel()
    {
        // The token is cancelled first, so the pending reader call or delay ends the loop before
        // the dialog closes.
        _stop.Cancel();
        MudDialog.Cancel();
    }

    public ValueTask DisposeAsync()
    {
        // Cancel comes before Dispose so the loop is stopped. Calling it again after Cancel() has
        // already run has no further effect.
        _stop.Cancel();
        _stop.Dispose();
        return ValueTask.CompletedTask;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        // Content and actions are passed as render fragments, so they are rebuilt from the current
        // state on each StateHasChanged.
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nx-enroll");

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "nx-enroll-icon " + (_samples.Count == Total ? "done" : ""));
        builder.OpenComponent<MudIcon>(4);
        builder.AddComponentParameter(5, "Icon", FingerprintIcon);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, "Typo", Typo.h6);
        builder.AddComponentParameter(8, "Align", Align.Center);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content => content.AddContent(0, Instruction)));
        builder.CloseComponent();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "nx-enroll-steps");
        builder.AddAttribute(12, "aria-label", $"{_samples.Count} de {Total} tomas");
        // Sequence numbers 13 and 14 repeat on each pass because they name the source position,
        // not the element. With one sample the dots get the classes ok, now and none.
        for (var i = 0; i < Total; i++)
        {
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", i < _samples.Count ? "ok" : i == _samples.Count ? "now" : "");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenComponent<MudText>(15);
        builder.AddComponentParameter(16, "Typo", Typo.body2);
        builder.AddComponentParameter(17, "Class", "nx-text-muted");
        builder.AddComponentParameter(18, "Align", Align.Center);
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(content => content.AddContent(0, $"{_samples.Count} de {Total} tomas")));
        builder.CloseComponent();

        builder.CloseElement();

        // ErrorNotice sits outside the nx-enroll div. After a successful reading it gets null.
        builder.OpenComponent<ErrorNotice>(20);
        builder.AddComponentParameter(21, "Message", _error);
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Cancelar")));
        builder.CloseComponent();

        // Restart is offered only partway through: it is hidden before the first sample and once
        // all Total samples are taken.
        if (_samples.Count > 0 && _samples.Count < Total)
        {
            builder.OpenComponent<MudButton>(3);
            builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Restart));
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Empezar de nuevo")));
            builder.CloseComponent();
        }
    }
}
