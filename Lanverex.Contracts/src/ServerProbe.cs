namespace Lanverex.Contracts;

/// <summary>
/// One probe stage and what it reported. ProbeResult keeps these in Steps, one per stage, so a
/// failure can be pinned to the stage that caused it rather than to the whole probe.
/// </summary>
public sealed record ProbeStep(ProbeState State, string Text);

/// <summary>
/// Resultado razonado de probar un servidor antes de emparejar con él.
///
/// Recoge las etapas por separado para poder decir qué falló.
/// </summary>
public sealed record ProbeResult(
    bool Ok,
    Uri? Address,
    IReadOnlyList<ProbeStep> Steps,
    string? Error,
    ServerInfoDto? Info,
    int? LatencyMs,
    // Desde qué red se llega al servidor.
    NetworkKind Network
)
{
    /// <summary>
    /// La latencia en palabras: rápida por debajo de 50 ms, aceptable hasta
    /// 150 ms y lenta por encima; vacía si no se midió.
    /// </summary>
    public string Speed => LatencyMs switch
    {
        null => "",
        < 50 => "Rápida",
        <= 150 => "Aceptable",
        _ => "Lenta",
    };
}

/// <summary>
/// Una sucursal tal y como la ve un puesto de caja.
///
/// Coincide casi completa con la del servidor: un puesto que no pudiera representar
/// en qué local está no podría emitir documentos con la numeración correcta.
/// </summary>
public sealed record BranchDto(
    Guid Id, string Code, string Name, string? Address, string? Phone,
    bool IsDefault, bool IsActive, Guid? PriceListId, string? PriceListName,
    int Registers, int Warehouses,
    // La serie sigue a la sucursal: un punto de venta en otro local no lee los
    // prefijos de este, así que el puesto las porta con la sucursal.
    string? SalePrefix = null, long SaleNextNumber = 1,
    string? ReturnPrefix = null, long ReturnNextNumber = 1
);
