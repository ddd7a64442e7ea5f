namespace Lanverex.Contracts;

/// <summary>Punto de venta del restaurante — la mesa, la comanda y la cola de la
/// cocina. Todo reactivo: cada método devuelve el estado vigente.</summary>
public interface IRestaurantClient
{
    /// <summary>
    /// The floor view. For day-to-day operation the compact GetTablesAsync list is the one that
    /// refreshes.
    /// </summary>
    Task<FloorDto> GetFloorAsync(CancellationToken ct = default);

    /// <summary>Las mesas. La operación va por lista: el listado es compacto y
    /// refresca cada pocos segundos, y cada fila lleva sus acciones permitidas.</summary>
    Task<IReadOnlyList<TableDto>> GetTablesAsync(CancellationToken ct = default);

    Task<IReadOnlyList<ZoneDto>> GetZonesAsync(CancellationToken ct = default);
    Task<ZoneDto> SaveZoneAsync(Guid? id, SaveZoneRequest request, CancellationToken ct = default);
    /// <summary>
    /// Saves a single table. For many at once, use CreateTablesAsync.
    /// </summary>
    Task<TableDto> SaveTableAsync(Guid? id, SaveTableRequest request, CancellationToken ct = default);

    /// <summary>Crea varias mesas de un tirón.</summary>
    Task<IReadOnlyList<TableDto>> CreateTablesAsync(BulkTablesRequest request, CancellationToken ct = default);
    /// <summary>
    /// Returns the moved table, not its order.
    /// </summary>
    Task<TableDto> MoveTableAsync(Guid id, MoveTableRequest request, CancellationToken ct = default);

    /// <summary>Da la mesa por lista — el siguiente cliente puede sentarse.</summary>
    Task SetTableCleanAsync(Guid id, CancellationToken ct = default);

    /// <summary>Abre la comanda. Si la mesa ya tenía una abierta la encuentra en vez
    /// de abrir otra: abrir dos pedidos sobre una mesa descuadra la cuenta.</summary>
    Task<DiningOrderDto> OpenOrderAsync(OpenOrderRequest request, CancellationToken ct = default);

    Task<DiningOrderDto> GetOrderAsync(Guid id, CancellationToken ct = default);

    /// <summary>Cambia el número de comensales o el mesonero de la comanda.</summary>
    Task<DiningOrderDto> UpdateOrderAsync(Guid id, UpdateOrderRequest request, CancellationToken ct = default);

    /// <summary>Agrega un plato a la comanda.</summary>
    Task<DiningOrderDto> AddItemAsync(Guid orderId, AddOrderItemRequest request, CancellationToken ct = default);

    /// <summary>Cambia cantidad, nota o destino de un renglón no enviado. Servir el plato
    /// no lo pasa por aquí: eso va por el control de preparación y todas las
    /// pantallas se enteran.</summary>
    Task<DiningOrderDto> UpdateItemAsync(Guid orderId, Guid itemId, UpdateOrderItemRequest request, CancellationToken ct = default);

    /// <summary>
    /// Unlike VoidItemAsync, this carries no reason.
    /// </summary>
    Task<DiningOrderDto> RemoveItemAsync(Guid orderId, Guid itemId, CancellationToken ct = default);

    /// <summary>La carta del restaurante.</summary>
    Task<MenuDto> GetMenuAsync(CancellationToken ct = default);

    /// <summary>Se acabó — ese artículo queda fuera del menú de todos los cajeros.</summary>
    Task SetSoldOutAsync(Guid productId, bool soldOut, CancellationToken ct = default);

    /// <summary>Manda a cocina todo lo nuevo de la comanda en un solo ticket.</summary>
    Task<DiningOrderDto> SendAsync(Guid orderId, CancellationToken ct = default);

    /// <summary>Manda a cocina aunque la comanda aún no tiene nada nuevo: lo que ya
    /// tenía el ticket ni se repite ni vuelve a tocar la estación.</summary>
    Task<DiningOrderDto> MarchAsync(Guid orderId, CancellationToken ct = default);

    /// <summary>Anula un plato con su motivo (falta de cocina, cliente cambió de idea,
    /// error de mesero, etc.).</summary>
    Task<DiningOrderDto> VoidItemAsync(Guid orderId, Guid itemId, VoidItemRequest request, CancellationToken ct = default);

    /// <summary>Manda un plato de cortesía — sale de la mesa a $0 y necesita la clave de
    /// supervisor con <c>authorize_discount</c>.</summary>
    Task<DiningOrderDto> SetCourtesyAsync(Guid orderId, Guid itemId, CourtesyRequest request, CancellationToken ct = default);

    /// <summary>Precio con el que corre el plato en la mesa.</summary>
    Task<DiningOrderDto> SetItemPriceAsync(Guid orderId, Guid itemId, ItemPriceRequest request, CancellationToken ct = default);

    /// <summary>Cliente de la comanda.</summary>
    Task<DiningOrderDto> SetOrderCustomerAsync(Guid orderId, SetOrderCustomerRequest request, CancellationToken ct = default);

    /// <summary>Lista de precios de la comanda.</summary>
    Task<DiningOrderDto> SetOrderPriceListAsync(Guid orderId, SetPriceListRequest request, CancellationToken ct = default);

    /// <summary>Precio del plato en cada lista con precio.</summary>
    Task<IReadOnlyList<ListPriceDto>> GetItemListPricesAsync(Guid orderId, Guid itemId, CancellationToken ct = default);

    /// <summary>Parte una línea de la comanda.</summary>
    Task<DiningOrderDto> SplitItemAsync(Guid orderId, Guid itemId, SplitItemRequest request, CancellationToken ct = default);

    /// <summary>
    /// Order-level moves return the order's resulting state, so the screen can redraw without
    /// another read.
    /// </summary>
    Task<DiningOrderDto> MoveItemsAsync(Guid orderId, MoveItemsRequest request, CancellationToken ct = default);
    Task<DiningOrderDto> MoveOrderAsync(Guid orderId, TableRequest request, CancellationToken ct = default);
    Task<DiningOrderDto> JoinTableAsync(Guid orderId, TableRequest request, CancellationToken ct = default);
    /// <summary>
    /// Takes the table to detach by its id, rather than a TableRequest as JoinTableAsync does.
    /// </summary>
    Task<DiningOrderDto> SeparateTableAsync(Guid orderId, Guid tableId, CancellationToken ct = default);
    /// <summary>
    /// Asking for the bill returns the order. Printing the pre-bill goes through GetPreBillAsync.
    /// </summary>
    Task<DiningOrderDto> RequestBillAsync(Guid orderId, CancellationToken ct = default);
    /// <summary>
    /// Returns nothing. Reload tables or floor to see the result.
    /// </summary>
    Task CancelOrderAsync(Guid orderId, CancellationToken ct = default);
    /// <summary>
    /// Delivery data is set here. DispatchAsync and MarkDeliveredAsync then follow it.
    /// </summary>
    Task<DiningOrderDto> UpdateDeliveryAsync(Guid orderId, DeliveryInput request, CancellationToken ct = default);

    /// <summary>Motorizado sale — hay que marcar la entrega.</summary>
    Task<DiningOrderDto> DispatchAsync(Guid orderId, DispatchRequest request, CancellationToken ct = default);

    /// <summary>
    /// Closes the delivery that DispatchAsync started.
    /// </summary>
    Task<DiningOrderDto> MarkDeliveredAsync(Guid orderId, CancellationToken ct = default);

    /// <summary>Pre cuenta de comanda abierta — documento, no es venta.</summary>
    Task<PrintDocumentDto> GetPreBillAsync(Guid orderId, CancellationToken ct = default);

    /// <summary>Cobra la comanda.</summary>
    Task<DraftDto> BillAsync(Guid orderId, BillOrderRequest request, CancellationToken ct = default);

    /// <summary>Tablero de cocina de una estación, o la vista de despacho con
    /// <paramref name="expo"/>.</summary>
    Task<KitchenBoardDto> GetKitchenAsync(Guid? stationId, bool expo = false, CancellationToken ct = default);

    /// <summary>
    /// Kitchen actions take a batch of items in KitchenItemsRequest and return nothing. Read the
    /// board again with GetKitchenAsync or on a Changed event.
    /// </summary>
    Task BumpKitchenItemsAsync(KitchenItemsRequest request, CancellationToken ct = default);

    Task ServeKitchenItemsAsync(KitchenItemsRequest request, CancellationToken ct = default);

    /// <summary>
    /// Kitchen-side counterpart of MarchAsync. It returns no order.
    /// </summary>
    Task MarchFromKitchenAsync(Guid orderId, CancellationToken ct = default);

    /// <summary>
    /// Takes only the item id, not the order.
    /// </summary>
    Task SetItemReadyAsync(Guid itemId, bool ready, CancellationToken ct = default);

    /// <summary>
    /// Sets the kitchen step of one item.
    /// </summary>
    Task SetKitchenStepAsync(Guid itemId, KitchenStepKind step, CancellationToken ct = default);

    /// <summary>
    /// Takes the kitchen ticket id, not an order or item id.
    /// </summary>
    Task ReprintTicketAsync(Guid ticketId, CancellationToken ct = default);

    Task<IReadOnlyList<StationDto>> GetStationsAsync(CancellationToken ct = default);

    Task<StationDto> SaveStationAsync(Guid? id, SaveStationRequest request, CancellationToken ct = default);

    /// <summary>
    /// Returns the test outcome as text.
    /// </summary>
    Task<string> TestStationAsync(Guid id, CancellationToken ct = default);

    /// <summary>Impresoras instaladas en el servidor.</summary>
    Task<IReadOnlyList<string>> GetServerPrintersAsync(CancellationToken ct = default);

    Task<IReadOnlyList<ModifierGroupDto>> GetModifierGroupsAsync(CancellationToken ct = default);
    Task<ModifierGroupDto> SaveModifierGroupAsync(Guid? id, SaveModifierGroupRequest request, CancellationToken ct = default);

    /// <summary>Los platos con su configuración de cocina.</summary>
    Task<IReadOnlyList<ProductKitchenDto>> GetProductKitchenAsync(CancellationToken ct = default);
    /// <summary>
    /// Paged alternative to GetProductKitchenAsync for large menus.
    /// </summary>
    Task<ProductKitchenPageDto> GetProductKitchenPageAsync(ProductKitchenQuery query, CancellationToken ct = default);

    /// <summary>En qué platos cuelga cada grupo de modificadores.</summary>
    Task<IReadOnlyDictionary<Guid, int>> GetModifierUsesAsync(CancellationToken ct = default);

    /// <summary>
    /// Overload for a single dish, found by its product id.
    /// </summary>
    Task<ProductKitchenDto> GetProductKitchenAsync(Guid productId, CancellationToken ct = default);

    Task<ProductKitchenDto> SaveProductKitchenAsync(Guid productId, SaveProductKitchenRequest request, CancellationToken ct = default);

    Task<IReadOnlyList<CategoryStationDto>> GetCategoryStationsAsync(CancellationToken ct = default);

    /// <summary>
    /// Takes all the category assignments as one list and returns the resulting list.
    /// </summary>
    Task<IReadOnlyList<CategoryStationDto>> SaveCategoryStationsAsync(IReadOnlyList<CategoryStationInput> items, CancellationToken ct = default);

    /// <summary>
    /// Same PriceRuleDto and SavePriceRuleRequest types as IPromotionsClient's promotion rules.
    /// </summary>
    Task<IReadOnlyList<PriceRuleDto>> GetPriceRulesAsync(CancellationToken ct = default);
    Task<PriceRuleDto> SavePriceRuleAsync(Guid? id, SavePriceRuleRequest request, CancellationToken ct = default);

    /// <summary>
    /// Lists the reservations of one date only.
    /// </summary>
    Task<IReadOnlyList<ReservationDto>> GetReservationsAsync(DateOnly date, CancellationToken ct = default);
    Task<ReservationDto> SaveReservationAsync(Guid? id, SaveReservationRequest request, CancellationToken ct = default);

    /// <summary>Cambia el estado de la reserva.</summary>
    Task<ReservationDto> SetReservationStatusAsync(Guid id, int status, CancellationToken ct = default);

    /// <summary>Propinas del período.</summary>
    Task<TipReportDto> GetTipReportAsync(DateOnly from, DateOnly to, CancellationToken ct = default);

    /// <summary>Cortesías por plato en el período.</summary>
    Task<IReadOnlyList<CourtesyRowDto>> GetCourtesyReportAsync(DateOnly from, DateOnly to, CancellationToken ct = default);

    /// <summary>Datos del maridaje.</summary>
    Task<PairingInfoDto> GetPairingAsync(CancellationToken ct = default);
}
