using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanverex.Contracts;

/// <summary>
/// Resultado detallado de aplicar un lote de ventas offline. Las <b>rechazadas</b>
/// no pueden replantearse como pendientes, porque se reenviarían indefinidamente.
/// </summary>
public sealed record OfflineUploadResult(
    IReadOnlyList<string> Accepted,
    IReadOnlyList<string> Duplicates,
    IReadOnlyList<OfflineRejectionDto> Rejected,
    IReadOnlyList<Guid>? Stored = null,
    IReadOnlyList<OfflineRenumberedDto>? Renumbered = null);

/// <summary>Venta retenida en la cola de conflictos (lote offline), legible por administración.</summary>
public sealed record OfflineHeldSaleDto(
    Guid Id, Guid RegisterId, string RegisterName, string Number,
    DateTime IssuedUtc, string Cashier, decimal Total, string Reason,
    int Attempts, DateTime FirstUtc, DateTime LastUtc, OfflineHeldState State,
    string? ResolvedBy, DateTime? ResolvedUtc, string? Resolution,
    IReadOnlyList<OfflineSaleLineDto> Lines, IReadOnlyList<OfflinePaymentDto> Payments);

/// <summary>Resolución de una venta retenida. La nota deja rastro para auditoría.</summary>
public sealed record ResolveOfflineHeldRequest(string? Note);

/// <summary>
/// Almacén local del modo sin conexión en el propio dispositivo (download-on-demand).
///
/// <para>Contrato con <b>implementaciones distintas por plataforma</b>: la tablet o
/// el escritorio usan SQLite (que aquí no se enlaza: Lanverex.Contracts es puro y solo
/// lo consumen las apps); el navegador usa IndexedDB y, lo importante, <b>no actúa
/// como servidor</b>. La operación queda <b>por dispositivo</b>: el modo sin
/// conexión usa el almacén local (siguen en curso la tienda offline y el asistente
/// para entrar sin conexión). La decisión queda anotada en
/// <c>.decisiones-tomadas.md</c>.</para>
///
/// <para>Compatibilidad binaria: los miembros nuevos llevan implementación por
/// defecto, de modo que implementaciones ya compiladas fuera del repo (p. ej. otros
/// productos de la suite) siguen cargando sin ser recompiladas.</para>
/// </summary>
public interface IOfflineStore
{
    /// <summary>Indica si el dispositivo dispone de almacén local (falso en el navegador fino).</summary>
    bool Supported { get; }

    /// <summary>
    /// Null means nothing has been saved on this device yet.
    /// </summary>
    Task<OfflineSnapshotDto?> LoadSnapshotAsync(CancellationToken ct = default);
    /// <summary>
    /// An empty snapshot still has to reach the store. ClearServerDataAsync is its counterpart for
    /// dropping the previous device's block and pending sales.
    /// </summary>
    Task SaveSnapshotAsync(OfflineSnapshotDto snapshot, CancellationToken ct = default);
    Task<IReadOnlyList<OfflineSaleDto>> PendingAsync(CancellationToken ct = default);
    Task AddPendingAsync(OfflineSaleDto sale, CancellationToken ct = default);
    /// <summary>
    /// Per OfflineUploadResult, rejected sales must be removed as well as accepted ones. Otherwise
    /// they would stay pending and be resent on every upload.
    /// </summary>
    Task RemovePendingAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct = default);

    /// <summary>Siguiente número local disponible del bloque autorizado, o <c>null</c> si no hay.</summary>
    Task<string?> NextNumberAsync(CancellationToken ct = default);
    /// <summary>Números aún libres en el bloque (saldo autorizado que queda en este dispositivo).</summary>
    Task<long> RemainingNumbersAsync(CancellationToken ct = default);

    /// <summary>Ventas aún no confirmadas por el servidor. La tableta es autoritativa
    /// hasta el cierre: las ventas hechas offline solo pueden subirse desde aquí.</summary>
    async Task<int> PendingCountAsync(CancellationToken ct = default) =>
        (await PendingAsync(ct)).Count;

    /// <summary>
    /// Tamaño de bloque que el almacén está usando. Se <b>guarda con el bloque</b>: al
    /// renovarlo el tamaño sigue al bloque y un cambio posterior de ajuste en el
    /// servidor no desemboca jamás en expedir directamente más números que <see cref="RemainingNumbersAsync"/>.
    /// Voluntariamente <b>no se calcula</b> con ese ajuste.
    /// </summary>
    Task<long> BlockSizeAsync(CancellationToken ct = default) => Task.FromResult(0L);

    /// <summary>
    /// Descarta los datos de <b>antes</b> del salto de equipo: bloque, pendientes y ventas
    /// subidas. Es el complemento de <see cref="SaveSnapshotAsync"/> cuando este llega
    /// <i>vacío</i>, que antes no se escribía y dejaba el antiguo en su lugar.
    /// </summary>
    Task ClearServerDataAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>Origen (base de la URL) de donde procedía lo que contiene el almacén, o
    /// <c>null</c> si el origen no ha cambiado. <b>Un origen distinto es el mismo salto
    /// que dos equipos</b>: en escritorio cada origen de navegador tiene su propio
    /// IndexedDB, un valor ajeno entró por otro equipo y <i>no</i> es un mensaje corrupto.</summary>
    Task<string?> ForeignOriginAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);

    /// <summary>Guarda el origen actual para detectar un salto sucesivo.</summary>
    Task SetForeignOriginAsync(string origin, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>Ventas <b>pendientes dañadas</b>: hechas y sin emitir, pero cuyo posterior
    /// upload se ha bloqueado por quedar dos o más pedidos bajo el mismo número IER (era
    /// una regresión previa del almacenamiento local, ya corregida). No se borran ni se
    /// subsanan: se preservan para visado del operador. Igual que
    /// <see cref="ForeignOriginAsync"/>, no reciben implementación.</summary>
    Task<int> DamagedCountAsync(CancellationToken ct = default) => Task.FromResult(0);

    /// <summary>
    /// By default there are no cashiers stored locally, so this store offers no offline sign-in.
    /// </summary>
    Task<IReadOnlyList<OfflineCashierDto>> LoadCashiersAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<OfflineCashierDto>>(Array.Empty<OfflineCashierDto>());
    /// <summary>
    /// The default discards the list, which keeps LoadCashiersAsync empty for stores that don't
    /// override both.
    /// </summary>
    Task SaveCashiersAsync(IReadOnlyList<OfflineCashierDto> cashiers, CancellationToken ct = default) =>
        Task.CompletedTask;

    /// <summary>Apunta un evento de auditía (p. ej. entrada sin conexión) al almacén local.</summary>
    Task AddAuditAsync(OfflineAuditEventDto entry, CancellationToken ct = default) =>
        Task.CompletedTask;

    /// <summary>Eventos de auditía aún no subidos.</summary>
    Task<IReadOnlyList<OfflineAuditEventDto>> PendingAuditAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<OfflineAuditEventDto>>(Array.Empty<OfflineAuditEventDto>());

    /// <summary>Retira del archivo los eventos ya confirmados por el servidor.</summary>
    Task RemoveAuditAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct = default) =>
        Task.CompletedTask;
}

/// <summary>En el navegador no hay almacén local: el modo sin conexión no está disponible.</summary>
public sealed class NoOfflineStore : IOfflineStore
{
    /// <summary>
    /// Callers use this flag to stay out of offline mode; every other member here is a no-op or
    /// empty.
    /// </summary>
    public bool Supported => false;
    /// <summary>
    /// Null means there is no cached snapshot, the same as a device that has never synced.
    /// </summary>
    public Task<OfflineSnapshotDto?> LoadSnapshotAsync(CancellationToken ct = default) => Task.FromResult<OfflineSnapshotDto?>(null);
    /// <summary>
    /// The snapshot is discarded, so a later LoadSnapshotAsync still returns null.
    /// </summary>
    public Task SaveSnapshotAsync(OfflineSnapshotDto snapshot, CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// The list is always empty, so the default PendingCountAsync yields 0 for this store.
    /// </summary>
    public Task<IReadOnlyList<OfflineSaleDto>> PendingAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<OfflineSaleDto>>(Array.Empty<OfflineSaleDto>());
    /// <summary>
    /// The throw happens while the call is made, before any Task exists, so the caller sees the
    /// exception synchronously. A sale is never silently dropped; callers are expected to check
    /// Supported before selling offline.
    /// </summary>
    public Task AddPendingAsync(OfflineSaleDto sale, CancellationToken ct = default) =>
        throw new NotSupportedException("Este equipo no vende sin conexión.");
    /// <summary>
    /// There are never pending sales here, so there is nothing to remove.
    /// </summary>
    public Task RemovePendingAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// No block is ever reserved here, so there is always no number, and an offline sale can never
    /// be numbered on this device.
    /// </summary>
    public Task<string?> NextNumberAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
    /// <summary>
    /// This stays consistent with NextNumberAsync returning null: an empty block means zero numbers
    /// left.
    /// </summary>
    public Task<long> RemainingNumbersAsync(CancellationToken ct = default) => Task.FromResult(0L);
}
