namespace Lanverex.Contracts;

/// <summary>
/// Crear o actualizar un método de cobro. Si <paramref name="RequiresReference"/> es true, la
/// venta exigirá <c>Reference</c> con una distribución válida.
/// </summary>
public sealed record SavePaymentMethodRequest(
    string Name,
    PayMethod Kind,
    bool RequiresReference,
    int SortOrder,
    bool IsActive,
    bool SuggestsElectronic = false,
    decimal? ElectronicFromAmount = null,
    // ── conexión con el maestro de medios de pago ────────────
    /// <summary>ISO de la moneda, o null si el medio es multi-divisa.</summary>
    string? Currency = null,
    Guid? RateTypeId = null,
    bool ChargesIgtf = false);
