/*
 * Shows a sticky warning bar at the top of the page while training mode is active. It keeps that
 * state current by asking ITrainingClient every 30 seconds and storing the answer in the shared
 * TrainingNotice. Dispose unsubscribes from Changed and cancels _stop, which ends the polling
 * loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

public class TrainingBanner : ComponentBase, IDisposable
{
    public TrainingBanner()
    {
    }

    private static readonly TimeSpan Every = TimeSpan.FromSeconds(30);

    private readonly CancellationTokenSource _stop = new();

    [Inject] private TrainingNotice Notice { get; set; } = null!;
    [Inject] private ITrainingClient Training { get; set; } = null!;

    protected override void OnInitialized()
    {
        Notice.Changed += Refresh;
        // Not awaited, so initialization finishes at once while the loop keeps running for the
        // component's lifetime.
        PollAsync();
    }

    private async Task PollAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var status = await Training.GetTrainingAsync(_stop.Token);
                Notice.Set(status.Active);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Una falla se reintenta en la siguiente vuelta; el error no se muestra.
            }

            try
            {
                // The token cuts the wait short on disposal, and the cancellation breaks out of
                // the loop.
                await Task.Delay(Every, _stop.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void Refresh()
    {
        // InvokeAsync runs the re-render on the component's dispatcher, so Changed can be raised
        // from any thread.
        InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While inactive nothing is rendered, so the banner takes up no space.
        if (!Notice.Active)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "role", "status");
        builder.AddAttribute(2, "style", "position:sticky;top:0;z-index:1300;background:var(--mud-palette-warning);color:var(--mud-palette-warning-text); padding:6px 16px;text-align:center;font-weight:700;letter-spacing:.02em");
        builder.AddContent(3, "MODO CAPACITACIÓN · Lo que registre es de práctica y se borra al terminar. No se envía nada a la ");
        builder.AddContent(4, CountryFormat.Term("autoridad_tributaria", "DIAN"));
        builder.AddContent(5, ".");
        builder.CloseElement();
    }

    public void Dispose()
    {
        Notice.Changed -= Refresh;
        _stop.Cancel();
        _stop.Dispose();
    }
}
