using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// Listens to the fingerprint reader and hands every captured fingerprint to
/// <see cref="OnImage"/>. It does nothing while <see cref="IFingerprintReader.IsSupported"/>
/// is false, and renders nothing while the reader is not connected.
/// </summary>
public partial class FingerprintListener : ComponentBase, IAsyncDisposable
{
    [Inject] private IFingerprintReader Reader { get; set; } = default!;

    /// <summary>What the reader is being asked to do, shown under the indicator.</summary>
    [Parameter, EditorRequired] public string Prompt { get; set; } = "";

    /// <summary>Whether captures do anything. The owner turns this on and off.</summary>
    [Parameter] public bool Active { get; set; } = true;

    /// <summary>Every fingerprint the reader captures, in order.</summary>
    [Parameter, EditorRequired] public Func<FingerImageDto, Task> OnImage { get; set; } = default!;

    /// <summary>Raised when the reader is plugged in or unplugged.</summary>
    [Parameter] public EventCallback<bool> ConnectedChanged { get; set; }

    // Out of the render tree entirely while the reader is not there.
    private bool _connected;
    private FingerCaptureStep _step = FingerCaptureStep.PlaceFinger;
    private CancellationTokenSource? _loop;
    private readonly CancellationTokenSource _stop = new();
    private string? _message;
    private bool _error, _busy;

    private string Title => _busy ? "Verificando huella…" : _step switch
    {
        FingerCaptureStep.WaitingReader => "Conecte el huellero",
        FingerCaptureStep.PlaceFinger => Prompt,
        FingerCaptureStep.LiftFinger => "Retire el dedo del lector",
        _ => Prompt,
    };

    /// <summary>
    /// An error overrides every step, even a missing reader.
    /// </summary>
    private string Css => _error ? "error" : _step switch
    {
        FingerCaptureStep.WaitingReader => "off",
        _ => _busy ? "busy" : "",
    };

    private void OnStep(FingerCaptureStep step)
    {
        _step = step;
        // A message only stays while the reader waits for a finger.
        if (step != FingerCaptureStep.PlaceFinger) _message = null;
        // Not awaited; SetConnectedAsync goes through InvokeAsync, so OnStep can be called off the
        // render thread.
        _ = SetConnectedAsync(step != FingerCaptureStep.WaitingReader);
    }

    protected override void OnParametersSet()
    {
        if (!Reader.IsSupported) return;
        if (Active && _loop is null)
        {
            // Linked to _stop so disposal also ends the loop, while turning Active off cancels
            // only this source.
            _loop = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            _ = ListenAsync(_loop.Token);
        }
        else if (!Active && _loop is not null)
        {
            _loop.Cancel();
            // Cleared so the next Active = true starts a fresh loop.
            _loop = null;
        }
    }

    /// <summary>
    /// Captures one fingerprint after another until cancelled and hands each to <see cref="OnImage"/>.
    /// A reader or sign-in failure is shown under the indicator, and the next capture starts.
    /// </summary>
    private async Task ListenAsync(CancellationToken ct)
    {
        // Lets OnParametersSet return before the reader is called.
        await Task.Yield();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var image = await Reader.CaptureAsync(OnStep, ct);
                _busy = true; _error = false; _message = null;
                await SafeRefreshAsync();
                await OnImage(image);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e) when (e is InvalidOperationException or ApiException)
            {
                _error = true; _message = e.Message;
                // Like the enrolment, a failing reader is tried again after three seconds.
                try { await Task.Delay(TimeSpan.FromSeconds(3), ct); }
                catch (OperationCanceledException) { return; }
            }
            finally
            {
                _busy = false;
                await SafeRefreshAsync();
            }
        }
    }

    private async Task SetConnectedAsync(bool connected)
    {
        await InvokeAsync(async () =>
        {
            // ConnectedChanged fires only on a real change, but the render still runs so a new
            // step shows.
            var changed = connected != _connected;
            _connected = connected;
            if (changed) await ConnectedChanged.InvokeAsync(connected);
            StateHasChanged();
        });
    }

    private async Task SafeRefreshAsync()
    {
        // A refresh that arrives after the component is torn down is dropped instead of thrown.
        try { await InvokeAsync(StateHasChanged); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    public ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _stop.Dispose();
        return ValueTask.CompletedTask;
    }
}
