namespace Lanverex.Contracts;

/// <summary>
/// Lote de ventas offline a integrar en el servidor.
/// </summary>
public sealed record OfflineImportRequest(
    Guid                            RegisterId,
    string                          Origin,
    IReadOnlyList<OfflineSaleDto>   Sales);

/// <summary>
/// Una venta offline que el servidor rechazó: `Transient` (el servidor estaba mal al
/// consultar el stock, por ejemplo si la transacción murió por un `40001` de
/// Serializable tras agotar los reintentos) deja la venta `Pending` para reintentar
/// en el próximo sync; `SaleId` es no-nulo cuando la venta existe en el servidor y
/// amerita revisarla a mano (`Held`) en lugar de descartarla.
/// </summary>
public sealed record OfflineRejectionDto(
    string   Number,
    string   Message,
    bool     Transient = false,
    Guid?    SaleId    = null,
    bool     Held      = false);

/// <summary>
/// Una venta offline que el servidor aceptó, pero con número remapeado (conflicto o
/// numeración ausente). Se usa también para las ventas accionadas desde la tanda de
/// revisión (`ApproveOfflineSaleAsync`/`RejectOfflineSaleAsync`):
/// el número final en la caja lo pisa tal cual, igual que en el sync
/// general — mismo mecanismo, distinto origen.
/// </summary>
public sealed record OfflineRenumberedDto(
    Guid   SaleId,
    string Original,
    string Number);

/// <summary>
/// Resultado de subida de auditoría separada: ids de `offline_audit`
/// recibidos por el servidor para marcar `Uploaded` en la caja. La auditoría es
/// local de la caja origen: no vuelve en el sync normal; se sube aparte, con cap.
/// </summary>
public sealed record OfflineAuditUploadResult(
    IReadOnlyList<Guid> Stored);
