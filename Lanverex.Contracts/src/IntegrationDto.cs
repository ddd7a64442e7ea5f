namespace Lanverex.Contracts;

/// <summary>
/// Una integración configurada en el panel. <c>KeyPrefix</c> es público y se puede mostrar en
/// listados; la clave completa solo viaja en <see cref="IntegrationKeyDto"/>, que se entrega una
/// única vez y nunca se persiste.
/// </summary>
public sealed record IntegrationDto(
    Guid Id,
    string Name,
    string KeyPrefix,
    IReadOnlyList<string> Scopes,
    IReadOnlyList<Guid> Warehouses,
    Guid? PriceListId,
    string PriceListName,
    int RatePerMinute,
    bool IsActive,
    bool IsRevoked,
    DateTime CreatedUtc,
    DateTime? LastUsedUtc,
    DateTime? PreviousKeyExpiresUtc,
    int ReadsToday,
    int WritesToday);

/// <summary>
/// Carries only the editable fields. Id, key prefix, status and usage counters are not part of it.
/// </summary>
public sealed record SaveIntegrationRequest(
    string Name,
    IReadOnlyList<string> Scopes,
    IReadOnlyList<Guid> Warehouses,
    Guid? PriceListId,
    int RatePerMinute);

/// <summary>
/// Respuesta exclusiva de crear o rotar: es la única vez que la clave completa se devuelve.
/// El cliente debe mostrarla en cuanto llegue y avisar que no se volverá a ver.
/// </summary>
public sealed record IntegrationKeyDto(IntegrationDto Integration, string Key);

/// <summary>
/// Permisos de una integración. No existe inventario.escribir.
/// </summary>
public static class IntegrationScopeNames
{
    /// <summary>
    /// Scopes lists hold these exact strings.
    /// </summary>
    public const string CatalogRead = "catalogo.leer";
    public const string InventoryRead = "inventario.leer";
    public const string InventoryMove = "inventario.mover";

    /// <summary>
    /// Each entry pairs a scope value with the label and help text for it, in that tuple order. A
    /// new constant above also needs an entry here to show up in the catalogue.
    /// </summary>
    public static IReadOnlyList<(string Name, string Label, string Help)> All { get; } =
    [
        (CatalogRead, "Ver productos y precios", "Productos activos con códigos de barras, categoría, unidad, impuesto y precio."),
        (InventoryRead, "Ver existencias", "Cantidad de cada producto en las bodegas permitidas."),
        (InventoryMove, "Mover inventario", "Ingresos, egresos, ajustes y traslados en las bodegas permitidas. Quedan como documentos numerados."),
    ];
}

/// <summary>
/// One row per warehouse, with its branch repeated alongside. Quantity is decimal, so fractional
/// amounts fit.
/// </summary>
public sealed record StockByWarehouseDto(
    Guid WarehouseId,
    string Warehouse,
    Guid BranchId,
    string Branch,
    decimal Quantity);
