using Microsoft.AspNetCore.Components;
using Lanverex.UI.Pos;
using MudBlazor;

namespace Lanverex.UI.Pages.Restaurant;

public partial class QuantityStepper : ComponentBase
{
    /// <summary>
    /// Valor actual. El propio stepper lo actualiza al cambiar, siempre normalizado entre Min y Max.
    /// </summary>
    [Parameter] public decimal Value { get; set; } = 1;
    [Parameter] public string Label { get; set; } = "Cantidad";
    [Parameter] public decimal Step { get; set; } = 1;
    [Parameter] public decimal Min { get; set; } = 1;
    [Parameter] public EventCallback<decimal> ValueChanged { get; set; }
    [Parameter] public decimal? Max { get; set; }

    private async Task SetAsync(decimal value)
    {
        if (value < Min) value = Min;
        // Max is checked after Min, so Max wins if Max < Min. Example: Min 1, Max 5, value 7 gives
        // 5.
        if (Max is { } m && value > m) value = m;
        // Set locally before notifying, so the clamped value shows even without two-way binding.
        Value = value;
        await ValueChanged.InvokeAsync(value);
    }

    /// <summary>
    /// El cajero puede teclear la cantidad (2,5 kg). Texto inválido o ≤0 → vuelve al valor actual,
    /// normalizado, sin aviso.
    /// </summary>
    private async Task OnTypedAsync(ChangeEventArgs e)
    {
        var raw = e.Value?.ToString() ?? "";
        if (!PosState.TryParseNumber(raw, out decimal v) || v <= 0)
        {
            // Re-setting the current value replaces rejected text with the formatted value;
            // ValueChanged still fires with the unchanged value.
            await SetAsync(Value);
            return;
        }
        await SetAsync(v);
    }
}

public partial class ReasonPromptDialog : ComponentBase
{
    private string? _reason;

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>Texto informativo encima del campo. Si es nulo, no se muestra.</summary>
    [Parameter] public string? Message { get; set; }
    [Parameter] public string ActionText { get; set; } = "Aceptar";
    /// <summary>Etiqueta del campo. Por defecto "Motivo".</summary>
    [Parameter] public string Label { get; set; } = "Motivo";
    /// <summary>Si no es nulo, se precarga el campo.</summary>
    [Parameter] public string? Initial { get; set; }

    /// <summary>
    /// Copied once; later changes to Initial don't reach the field.
    /// </summary>
    protected override void OnInitialized() => _reason = Initial;
}
