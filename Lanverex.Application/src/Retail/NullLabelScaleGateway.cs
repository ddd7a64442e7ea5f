using Lanverex.Domain.Scales;

namespace Lanverex.Application.Retail;

/// <summary>
/// The gateway in force when the host registers none: with no scale driver on this machine every
/// send and probe is refused with that reason, and no scale is reachable.
/// </summary>
public sealed class NullLabelScaleGateway : ILabelScaleGateway
{
    private const string NoDriver = "Este equipo no tiene el controlador de las básculas de etiquetas.";

    public Task<LabelScaleSendOutcome> SendAsync(
        LabelScale scale, IReadOnlyList<LabelScaleItem> items, LabelScaleSendOptions options, CancellationToken ct)
        => Task.FromResult(new LabelScaleSendOutcome(false, NoDriver, [],
            items.Select(i => (i.ProductId, NoDriver)).ToList()));

    public Task<(bool Read, string? Report)> ProbeAsync(LabelScale scale, CancellationToken ct)
        => Task.FromResult<(bool, string?)>((false, NoDriver));

    public (bool Written, string Report) DescribeLabels(int prefix, int pluDigits, bool valueIsPrice) => (false, NoDriver);

    public LabelScaleLiveStatus StatusOf(Guid scaleId) => new(false, "", NoDriver, null, null, null, null);

    public void ConfigurationChanged() { }

    public void RequestSync() { }
}
