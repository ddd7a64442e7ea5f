namespace Lanverex.Contracts;

/// <summary>
/// Contrato del cliente del punto de venta (servidor, remoto o directo —aquí no se
/// sabe dónde está la base—). Abstrae ventanas de caja, borradores en vuelo y
/// ventas.
/// </summary>
public interface IPosClient
{
    // --- Estado de la caja y ventanas --------------------------------------

    /// <summary>Contexto operativo de una caja (abierta o no) y pie del monitor del cajero.</summary>
    Task<PosContextDto> GetContextAsync(Guid? registerId, CancellationToken ct = default);

    /// <summary>Abre un turno de caja en la caja indicada; rechaza si ya hay uno abierto.</summary>
    Task<CashSessionDto> OpenSessionAsync(OpenSessionRequest request,
        CancellationToken ct = default);

    // --- Tesorería del turno (efectivo) ------------------------------------

    /// <summary>Registra una entrada o salida de efectivo del turno.</summary>
    Task<CashMovementDto> AddCashMovementAsync(Guid sessionId, CashMovementRequest request,
        CancellationToken ct = default);

    /// <summary>Lista los movimientos de tesorería y los dólares del turno.</summary>
    Task<CashMovementsDto> GetCashMovementsAsync(Guid sessionId, CancellationToken ct = default);

    /// <summary>Conceptos activos para los motivos de salida de caja.</summary>
    Task<IReadOnlyList<CashConceptDto>> GetCashConceptsAsync(CancellationToken ct = default);

    /// <summary>Gaveta sola: la abre y registra la denominación rebajada cuando informa el efectivo físico.</summary>
    Task OpenDrawerToCountAsync(Guid sessionId, OpenDrawerRequest request,
        CancellationToken ct = default);

    /// <summary>Anula un movimiento de tesorería (electrónico con comprobante; efectivo solo si queda caja).</summary>
    Task<CashMovementDto> VoidCashMovementAsync(Guid sessionId, Guid movementId,
        VoidCashMovementRequest request, CancellationToken ct = default);

    /// <summary>Arqueo del turno (Z): detalle para evaluar sin cerrar.</summary>
    Task<CashReportDto> GetCashReportAsync(Guid sessionId, CancellationToken ct = default);

    /// <summary>Cierra el turno; <paramref name="request" />.Countings trae el arqueo a ciegas por medio y divisa (se evalúa en servidor contra el ledger); queda reporte de corte (Z).</summary>
    Task<CashReportDto> CloseSessionAsync(Guid sessionId, CloseSessionRequest request,
        CancellationToken ct = default);

    /// <summary>Turnos más recientes primero, para pendientes y reportes.</summary>
    Task<IReadOnlyList<CashSessionDto>> GetSessionsAsync(int take = 100,
        CancellationToken ct = default);

    /// <summary>Estado de las cajas activas para el monitor (p. ej. cierres forzados, K9).</summary>
    Task<IReadOnlyList<RegisterStatusDto>> GetRegisterStatusAsync(
        CancellationToken ct = default);

    /// <summary>Consulta enriquecida de turnos (filtros + totales + moneda de desglose) para la pestaña Cajas del CRUD Datos.</summary>
    Task<IReadOnlyList<CashSessionRowDto>> QuerySessionsAsync(CashSessionsQuery query,
        CancellationToken ct = default);

    /// <summary>Documento imprimible del arqueo Z (eje 81c): el cajero decide cuándo imprimirlo.</summary>
    Task<PrintDocumentDto> GetCashReportPrintAsync(Guid sessionId, CancellationToken ct = default);

    /// <summary>Documento imprimible del conteo ciego de cierre (eje 81c): lo usa el cajero que cierra.</summary>
    Task<PrintDocumentDto> GetCashCountPrintAsync(Guid sessionId, CancellationToken ct = default);

    // --- Borrador en vuelo (carrito), online ------------------------------

    /// <summary>Borrador en vuelo de una caja (lo crea si no existe).</summary>
    Task<DraftDto> GetDraftAsync(Guid registerId, CancellationToken ct = default);

    /// <summary>Añade una firma de producto: incrementa cantidad o crea línea nueva.</summary>
    Task<DraftDto> AddItemAsync(Guid draftId, AddItemRequest request,
        CancellationToken ct = default);

    /// <summary>Edita cantidad o precio (aquí llega ya la autorización resuelta). En un combo la cantidad y precio pertenecen a la línea padre; su descuento o impuesto no los admite.</summary>
    Task<DraftDto> UpdateLineAsync(Guid draftId, Guid lineId, UpdateLineRequest request,
        CancellationToken ct = default);

    /// <summary>Elimina una línea del borrador.</summary>
    Task<DraftDto> RemoveLineAsync(Guid draftId, Guid lineId,
        Guid? authorizationId = null, CancellationToken ct = default);

    /// <summary>Establece el descuento total del borrador; 0 lo retira.</summary>
    Task<DraftDto> SetTotalDiscountAsync(Guid draftId, TotalDiscountRequest request,
        CancellationToken ct = default);

    /// <summary>Valida un código de cupón contra el borrador; recalcula el descuento si es válido.</summary>
    Task<DraftDto> SetCouponAsync(Guid draftId, string code,
        CancellationToken ct = default);

    /// <summary>Asigna el tercero transaccional a la venta (o lo retira con id nulo).</summary>
    Task<DraftDto> SetCustomerAsync(Guid draftId, SetCustomerRequest request,
        CancellationToken ct = default);

    /// <summary>Elige la lista de precios de la caja (nombre vacío = lista general) y reprecia.</summary>
    Task<DraftDto> SetPriceListAsync(Guid draftId, SetPriceListRequest request,
        CancellationToken ct = default);

    /// <summary>Listas de precios activas visibles desde la caja.</summary>
    Task<IReadOnlyList<PosPriceListDto>> GetPosPriceListsAsync(Guid? registerId,
        CancellationToken ct = default);

    /// <summary>Precio de cada lista de precios para un producto o combo (los combos difieren por lista) — el cajero lo ve al override.</summary>
    Task<IReadOnlyList<ListPriceDto>> GetLineListPricesAsync(Guid draftId, Guid lineId,
        CancellationToken ct = default);

    /// <summary>Pausa el borrador: retiene los renglones y los restaura al reanudar.</summary>
    Task<DraftDto> HoldAsync(Guid draftId, HoldRequest request,
        CancellationToken ct = default);

    /// <summary>Elimina un borrador (p. ej. «Cancelar venta»); autorización en servidor.</summary>
    Task<DraftDto> CancelDraftAsync(Guid draftId, Guid? authorizationId = null,
        CancellationToken ct = default);

    /// <summary>Lista los borradores en espera de la empresa activa, los más antiguos primero, en un solo corte.</summary>
    Task<IReadOnlyList<HeldDraftDto>> GetHeldAsync(CancellationToken ct = default);

    /// <summary>Recupera un borrador en espera a la caja indicada.</summary>
    Task<DraftDto> ResumeAsync(Guid heldId, Guid registerId,
        CancellationToken ct = default);

    /// <summary>
    /// Borradores con cobro iniciado de la sesión (hasta lo tope el servidor). Un turno
    /// cerrado no lista nada.
    /// </summary>
    Task<IReadOnlyList<OpenDraftDto>> GetOpenDraftsAsync(Guid sessionId,
        CancellationToken ct = default);

    /// <summary>
    /// Lleva un borrador abierto de otro cajero a la caja indicada: cambia de dueño,
    /// reservas intactas, gaveta nueva al cobrar.
    /// </summary>
    Task<DraftDto> TakeOverDraftAsync(Guid draftId, Guid registerId,
        CancellationToken ct = default, Guid? authorizationId = null);

    // --- Cobro (online, pulsa Cobrar) -------------------------------------

    /// <summary>Cobra el borrador y lo cierra en venta; ya numerada.</summary>
    Task<SaleDto> CheckoutAsync(Guid draftId, CheckoutRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Autoriza un supervisor, valida la clave de gaveta (eje K) y abre la gaveta
    /// sin cobrar; todo a auditoría. Independiente del cobro.
    /// </summary>
    Task OpenDrawerAsync(OpenDrawerRequest request, CancellationToken ct = default);

    // --- Ventas -------------------------------------------------------------

    /// <summary>Consulta paginada de ventas con filtros.</summary>
    Task<PagedResult<SaleSummaryDto>> GetSalesAsync(SalesQuery query,
        CancellationToken ct = default);

    /// <summary>Detalle completo de una venta por id.</summary>
    Task<SaleDto> GetSaleAsync(Guid id, CancellationToken ct = default);

    /// <summary>Detalle de una venta por número (consulta de factura; nulo si no existe).</summary>
    Task<SaleDto> GetSaleByNumberAsync(string number, CancellationToken ct = default);

    /// <summary>Registra la venta como devuelta (total o parcial), con autorización.</summary>
    Task<SaleDto> ReturnAsync(ReturnRequest request, CancellationToken ct = default);

    // --- Documentos imprimibles (eje Monitor K21) --------------------------

    /// <summary>
    /// Documento imprimible (QR, página, líneas de texto) de un comprobante. Con
    /// <paramref name="openDrawer" /> pide abrir la gaveta en el mismo lote;
    /// <paramref name="authorizationId" /> lleva la autorización cuando aplica.
    /// </summary>
    Task<PrintDocumentDto> GetSalePrintAsync(Guid saleId, bool openDrawer,
        CancellationToken ct = default, Guid? authorizationId = null);

    /// <summary>Número y control fiscal siguiente de una caja (para el monitor del cajero).</summary>
    public Task<NextNumberDto> PeekSaleNumberAsync(Guid registerId, bool electronic,
        bool asInvoice, CancellationToken ct = default)
        => Task.FromResult(new NextNumberDto(""));
}
