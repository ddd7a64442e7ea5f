/*
 * Wraps the restaurant endpoints of the API as one-line client calls: floor and tables, dining
 * orders, menu, kitchen board, stations and printers, modifiers, product and category routing,
 * price rules, reservations, reports and pairing. Each method builds a path under RestaurantBase,
 * puts the Guid ids into the route, and passes it to the shared GetAsync or SendAsync helpers
 * defined elsewhere in the class, with an optional body and the cancellation token. Save methods
 * that take a nullable id go through the private Upsert helper at the end. Upsert uses POST to
 * create a record and PUT to update one. Most order operations return the updated DiningOrderDto
 * instead of nothing.
 */
using System.Net.Http;
using Lanverex.Contracts;

namespace Lanverex.Client;

/// <summary>Restaurante: salón, órdenes, cocina, impresoras y modificadores.</summary>
public sealed partial class LanverexApiClient
{

    // ----- Salón (zonas, planos) -----

    public Task<FloorDto> GetFloorAsync(CancellationToken ct = default)
        => GetAsync<FloorDto>($"{RestaurantBase}/floor", ct);

    /// <summary>
    /// Returns only the tables, from their own route. GetFloorAsync above returns a single FloorDto
    /// from a separate route.
    /// </summary>
    public Task<IReadOnlyList<TableDto>> GetTablesAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<TableDto>>($"{RestaurantBase}/tables", ct);

    public Task<IReadOnlyList<ZoneDto>> GetZonesAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<ZoneDto>>($"{RestaurantBase}/zones", ct);

    /// <summary>
    /// A null id creates the zone with POST to zones. An existing id updates it with PUT to
    /// zones/{id}, through Upsert.
    /// </summary>
    public Task<ZoneDto> SaveZoneAsync(Guid? id, SaveZoneRequest r, CancellationToken ct = default)
        => Upsert<ZoneDto>("zones", id, r, ct);

    /// <summary>
    /// Uses the same null-or-existing id rule as SaveZoneAsync, under the tables resource.
    /// </summary>
    public Task<TableDto> SaveTableAsync(Guid? id, SaveTableRequest r, CancellationToken ct = default)
        => Upsert<TableDto>("tables", id, r, ct);

    /// <summary>
    /// Creates several tables in one POST to tables/bulk, instead of one Upsert per table. Returns
    /// the list of tables the server sends back.
    /// </summary>
    public Task<IReadOnlyList<TableDto>> CreateTablesAsync(BulkTablesRequest r, CancellationToken ct = default)
        => SendAsync<IReadOnlyList<TableDto>>(HttpMethod.Post, $"{RestaurantBase}/tables/bulk", r, ct);

    /// <summary>
    /// Changes only the table's position, with PUT to its position sub-route, instead of resending
    /// the whole table through SaveTableAsync.
    /// </summary>
    public Task<TableDto> MoveTableAsync(Guid id, MoveTableRequest r, CancellationToken ct = default)
        => SendAsync<TableDto>(HttpMethod.Put, $"{RestaurantBase}/tables/{id}/position", r, ct);

    /// <summary>
    /// POSTs with a null body. Because this is a bare Task, no result reaches the caller.
    /// </summary>
    public Task SetTableCleanAsync(Guid id, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, $"{RestaurantBase}/tables/{id}/clean", null, ct);

    // ----- Órdenes -----

    public Task<DiningOrderDto> OpenOrderAsync(OpenOrderRequest r, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Post, $"{RestaurantBase}/orders", r, ct);

    /// <summary>
    /// Reads one order by id, in the same DiningOrderDto shape that the changing calls below
    /// return.
    /// </summary>
    public Task<DiningOrderDto> GetOrderAsync(Guid id, CancellationToken ct = default)
        => GetAsync<DiningOrderDto>($"{RestaurantBase}/orders/{id}", ct);

    /// <summary>
    /// PUT sends order-level fields in UpdateOrderRequest. Item changes go through the items
    /// sub-routes below.
    /// </summary>
    public Task<DiningOrderDto> UpdateOrderAsync(Guid id, UpdateOrderRequest r, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Put, $"{RestaurantBase}/orders/{id}", r, ct);

    /// <summary>
    /// Every item route nests under the order's id: orderId comes first, then itemId where one is
    /// needed.
    /// </summary>
    public Task<DiningOrderDto> AddItemAsync(Guid orderId, AddOrderItemRequest r, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Post, $"{RestaurantBase}/orders/{orderId}/items", r, ct);

    /// <summary>
    /// Updates one item with PUT on orders/{orderId}/items/{itemId} and returns the whole order,
    /// not just the item.
    /// </summary>
    public Task<DiningOrderDto> UpdateItemAsync(Guid orderId, Guid itemId, UpdateOrderItemRequest r, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Put, $"{RestaurantBase}/orders/{orderId}/items/{itemId}", r, ct);

    /// <summary>
    /// DELETE with a null body. Unlike CancelOrderAsync, it still returns the updated order.
    /// </summary>
    public Task<DiningOrderDto> RemoveItemAsync(Guid orderId, Guid itemId, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Delete, $"{RestaurantBase}/orders/{orderId}/items/{itemId}", null, ct);

    /// <summary>
    /// Shares its name with the shared SendAsync helper but takes only an order id. A call with a
    /// Guid first binds here, and a call with an HttpMethod first binds to the helper. It POSTs to
    /// orders/{orderId}/send with no body.
    /// </summary>
    public Task<DiningOrderDto> SendAsync(Guid orderId, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Post, $"{RestaurantBase}/orders/{orderId}/send", null, ct);

    /// <summary>
    /// POSTs to the order's march route and returns the order. MarchFromKitchenAsync uses a
    /// separate kitchen route for the same order id and returns nothing.
    /// </summary>
    public Task<DiningOrderDto> MarchAsync(Guid orderId, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Post, $"{RestaurantBase}/orders/{orderId}/march", null, ct);

    /// <summary>
    /// Void, courtesy and price changes are POSTs to per-item action routes, and each carries its
    /// own request body.
    /// </summary>
    public Task<DiningOrderDto> VoidItemAsync(Guid orderId, Guid itemId, VoidItemRequest r, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Post, $"{RestaurantBase}/orders/{orderId}/items/{itemId}/void", r, ct);

    /// <summary>
    /// Takes CourtesyRequest as the body on the item's courtesy route.
    /// </summary>
    public Task<DiningOrderDto> SetCourtesyAsync(Guid orderId, Guid itemId, CourtesyRequest r, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Post, $"{RestaurantBase}/orders/{orderId}/items/{itemId}/courtesy", r, ct);

    /// <summary>
    /// Takes ItemPriceRequest as the body on the item's price route.
    /// </summary>
    public Task<DiningOrderDto> SetItemPriceAsync(Guid orderId, Guid itemId, ItemPriceRequest r, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Post, $"{RestaurantBase}/orders/{orderId}/items/{itemId}/price", r, ct);

    /// <summary>
    /// Customer and price list are order-level settings, so they use PUT on sub-routes of the order
    /// instead of item routes.
    /// </summary>
    public Task<DiningOrderDto> SetOrderCustomerAsync(Guid orderId, SetOrderCustomerRequest r, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Put, $"{RestaurantBase}/orders/{orderId}/customer", r, ct);

    /// <summary>
    /// Sends SetPriceListRequest with PUT to orders/{orderId}/price-list.
    /// </summary>
    public Task<DiningOrderDto> SetOrderPriceListAsync(Guid orderId, SetPriceListRequest r, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Put, $"{RestaurantBase}/orders/{orderId}/price-list", r, ct);

    /// <summary>
    /// Reads the list prices for one item of the order, as a list of ListPriceDto.
    /// </summary>
    public Task<IReadOnlyList<ListPriceDto>> GetItemListPricesAsync(Guid orderId, Guid itemId, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<ListPriceDto>>($"{RestaurantBase}/orders/{orderId}/items/{itemId}/list-prices", ct);

    /// <summary>
    /// Splits one item using SplitItemRequest. The route names only the source item.
    /// </summary>
    public Task<DiningOrderDto> SplitItemAsync(Guid orderId, Guid itemId, SplitItemRequest r, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Post, $"{RestaurantBase}/orders/{orderId}/items/{itemId}/split", r, ct);

    /// <summary>
    /// Carries the items and their target in MoveItemsRequest, since the route names only the
    /// source order.
    /// </summary>
    public Task<DiningOrderDto> MoveItemsAsync(Guid orderId, MoveItemsRequest r, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Post, $"{RestaurantBase}/orders/{orderId}/move-items", r, ct);

    /// <summary>
    /// MoveOrderAsync and JoinTableAsync both take TableRequest and differ only in the route: move
    /// versus join.
    /// </summary>
    public Task<DiningOrderDto> MoveOrderAsync(Guid orderId, TableRequest r, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Post, $"{RestaurantBase}/orders/{orderId}/move", r, ct);

    /// <summary>
    /// POSTs TableRequest to orders/{orderId}/join and returns the order.
    /// </summary>
    public Task<DiningOrderDto> JoinTableAsync(Guid orderId, TableRequest r, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Post, $"{RestaurantBase}/orders/{orderId}/join", r, ct);

    /// <summary>
    /// The reverse of JoinTableAsync. It sends DELETE to the table's id under the order, with no
    /// body.
    /// </summary>
    public Task<DiningOrderDto> SeparateTableAsync(Guid orderId, Guid tableId, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Delete, $"{RestaurantBase}/orders/{orderId}/tables/{tableId}", null, ct);

    /// <summary>
    /// POSTs with no body to request-bill and returns the order.
    /// </summary>
    public Task<DiningOrderDto> RequestBillAsync(Guid orderId, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Post, $"{RestaurantBase}/orders/{orderId}/request-bill", null, ct);

    /// <summary>
    /// Cancelling is a DELETE on the order itself and returns no order.
    /// </summary>
    public Task CancelOrderAsync(Guid orderId, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, $"{RestaurantBase}/orders/{orderId}", null, ct);

    /// <summary>
    /// Delivery details use PUT with DeliveryInput. Dispatch and delivered below are POST actions
    /// on the same order.
    /// </summary>
    public Task<DiningOrderDto> UpdateDeliveryAsync(Guid orderId, DeliveryInput r, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Put, $"{RestaurantBase}/orders/{orderId}/delivery", r, ct);

    /// <summary>
    /// POSTs DispatchRequest to the order's dispatch route.
    /// </summary>
    public Task<DiningOrderDto> DispatchAsync(Guid orderId, DispatchRequest r, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Post, $"{RestaurantBase}/orders/{orderId}/dispatch", r, ct);

    /// <summary>
    /// POSTs with no body to mark the order delivered.
    /// </summary>
    public Task<DiningOrderDto> MarkDeliveredAsync(Guid orderId, CancellationToken ct = default)
        => SendAsync<DiningOrderDto>(HttpMethod.Post, $"{RestaurantBase}/orders/{orderId}/delivered", null, ct);

    /// <summary>
    /// Returns the pre-bill as a PrintDocumentDto rather than as an order.
    /// </summary>
    public Task<PrintDocumentDto> GetPreBillAsync(Guid orderId, CancellationToken ct = default)
        => GetAsync<PrintDocumentDto>($"{RestaurantBase}/orders/{orderId}/prebill", ct);

    /// <summary>
    /// Billing takes BillOrderRequest and returns a DraftDto rather than the order.
    /// </summary>
    public Task<DraftDto> BillAsync(Guid orderId, BillOrderRequest r, CancellationToken ct = default)
        => SendAsync<DraftDto>(HttpMethod.Post, $"{RestaurantBase}/orders/{orderId}/bill", r, ct);

    // ----- Menú -----

    public Task<MenuDto> GetMenuAsync(CancellationToken ct = default)
        => GetAsync<MenuDto>($"{RestaurantBase}/menu", ct);

    /// <summary>
    /// soldOut travels in the query string built by QueryString, and the body is null.
    /// </summary>
    public Task SetSoldOutAsync(Guid productId, bool soldOut, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, $"{RestaurantBase}/products/{productId}/sold-out{QueryString(("soldOut", soldOut))}", null, ct);

    // ----- Cocina (KDS) -----

    public Task<KitchenBoardDto> GetKitchenAsync(Guid? stationId, bool expo = false, CancellationToken ct = default)
        => GetAsync<KitchenBoardDto>($"{RestaurantBase}/kitchen" + QueryString(("stationId", stationId), ("expo", expo ? "true" : null)), ct);

    /// <summary>
    /// Bump and serve take the same KitchenItemsRequest with PUT and differ only in the route.
    /// </summary>
    public Task BumpKitchenItemsAsync(KitchenItemsRequest request, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, $"{RestaurantBase}/kitchen/bump", request, ct);

    /// <summary>
    /// PUTs the request to kitchen/serve and returns no result.
    /// </summary>
    public Task ServeKitchenItemsAsync(KitchenItemsRequest request, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, $"{RestaurantBase}/kitchen/serve", request, ct);

    /// <summary>
    /// POSTs with no body to kitchen/orders/{orderId}/march. Unlike MarchAsync, it returns nothing.
    /// </summary>
    public Task MarchFromKitchenAsync(Guid orderId, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, $"{RestaurantBase}/kitchen/orders/{orderId}/march", null, ct);

    /// <summary>
    /// ready goes in the query string on the item's kitchen route, with a null body.
    /// </summary>
    public Task SetItemReadyAsync(Guid itemId, bool ready, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, $"{RestaurantBase}/kitchen/items/{itemId}{QueryString(("ready", ready))}", null, ct);

    /// <summary>
    /// Passes the KitchenStepKind value to QueryString as the step parameter.
    /// </summary>
    public Task SetKitchenStepAsync(Guid itemId, KitchenStepKind step, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, $"{RestaurantBase}/kitchen/items/{itemId}/step{QueryString(("step", step))}", null, ct);

    /// <summary>
    /// Reprint is addressed by ticket id, not by order or item id.
    /// </summary>
    public Task ReprintTicketAsync(Guid ticketId, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, $"{RestaurantBase}/kitchen/tickets/{ticketId}/reprint", null, ct);

    // ----- Estaciones / impresoras -----

    public Task<IReadOnlyList<StationDto>> GetStationsAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<StationDto>>($"{RestaurantBase}/stations", ct);

    /// <summary>
    /// Uses the same null-or-existing id rule through Upsert, under the stations resource.
    /// </summary>
    public Task<StationDto> SaveStationAsync(Guid? id, SaveStationRequest r, CancellationToken ct = default)
        => Upsert<StationDto>("stations", id, r, ct);

    /// <summary>
    /// Returns printer names as plain strings, from the stations/printers route.
    /// </summary>
    public Task<IReadOnlyList<string>> GetServerPrintersAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<string>>($"{RestaurantBase}/stations/printers", ct);

    /// <summary>
    /// Awaits the POST and returns only the Message text of the MessageDto. The async modifier is
    /// needed because the member access comes after the await.
    /// </summary>
    public async Task<string> TestStationAsync(Guid id, CancellationToken ct = default)
        => (await SendAsync<MessageDto>(HttpMethod.Post, $"{RestaurantBase}/stations/{id}/test", null, ct)).Message;

    // ----- Modificadores -----

    public Task<IReadOnlyList<ModifierGroupDto>> GetModifierGroupsAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<ModifierGroupDto>>($"{RestaurantBase}/modifiers", ct);

    /// <summary>
    /// Uses the same Upsert rule, under the modifiers resource.
    /// </summary>
    public Task<ModifierGroupDto> SaveModifierGroupAsync(Guid? id, SaveModifierGroupRequest r, CancellationToken ct = default)
        => Upsert<ModifierGroupDto>("modifiers", id, r, ct);

    // ----- Producto ↔ cocina (estación/area) -----

    public Task<IReadOnlyList<ProductKitchenDto>> GetProductKitchenAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<ProductKitchenDto>>($"{RestaurantBase}/products", ct);

    /// <summary>
    /// Builds the query by hand instead of with QueryString. skip and take are always sent. search
    /// is escaped with Uri.EscapeDataString and left out when null, empty or whitespace. categoryId
    /// and stationId are added only when they have a value, and onlyWithoutKitchen only when true.
    /// For example, Skip 0, Take 20 and Search "pollo asado" with no other filters give
    /// products/page?skip=0&amp;take=20&amp;search=pollo%20asado.
    /// </summary>
    public Task<ProductKitchenPageDto> GetProductKitchenPageAsync(ProductKitchenQuery q, CancellationToken ct = default)
        => GetAsync<ProductKitchenPageDto>(
            $"{RestaurantBase}/products/page?skip={q.Skip}&take={q.Take}"
            + (string.IsNullOrWhiteSpace(q.Search) ? "" : "&search=" + Uri.EscapeDataString(q.Search))
            + (q.CategoryId is { } c ? $"&categoryId={c}" : "")
            + (q.StationId is { } s ? $"&stationId={s}" : "")
            + (q.OnlyWithoutKitchen ? "&onlyWithoutKitchen=true" : ""), ct);

    /// <summary>
    /// With a product id, this overload reads one entry from products/{productId}. The overload
    /// without one reads the whole list.
    /// </summary>
    public Task<ProductKitchenDto> GetProductKitchenAsync(Guid productId, CancellationToken ct = default)
        => GetAsync<ProductKitchenDto>($"{RestaurantBase}/products/{productId}", ct);

    /// <summary>Cuántos productos usan cada modificador.</summary>
    public Task<IReadOnlyDictionary<Guid, int>> GetModifierUsesAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyDictionary<Guid, int>>($"{RestaurantBase}/modifiers/uses", ct);

    /// <summary>
    /// Saves one product's kitchen settings with PUT on its own route, not through Upsert, since
    /// the product id is always required.
    /// </summary>
    public Task<ProductKitchenDto> SaveProductKitchenAsync(Guid productId, SaveProductKitchenRequest r, CancellationToken ct = default)
        => SendAsync<ProductKitchenDto>(HttpMethod.Put, $"{RestaurantBase}/products/{productId}", r, ct);

    // ----- Categoría → estaciones -----

    public Task<IReadOnlyList<CategoryStationDto>> GetCategoryStationsAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<CategoryStationDto>>($"{RestaurantBase}/category-stations", ct);

    /// <summary>
    /// Sends the whole list of category-to-station inputs as one PUT body and returns the resulting
    /// list.
    /// </summary>
    public Task<IReadOnlyList<CategoryStationDto>> SaveCategoryStationsAsync(
        IReadOnlyList<CategoryStationInput> items, CancellationToken ct = default)
        => SendAsync<IReadOnlyList<CategoryStationDto>>(HttpMethod.Put, $"{RestaurantBase}/category-stations", items, ct);

    // ----- Reglas de precio -----

    public Task<IReadOnlyList<PriceRuleDto>> GetPriceRulesAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<PriceRuleDto>>($"{RestaurantBase}/price-rules", ct);

    /// <summary>
    /// Uses the same Upsert rule, under the price-rules resource.
    /// </summary>
    public Task<PriceRuleDto> SavePriceRuleAsync(Guid? id, SavePriceRuleRequest r, CancellationToken ct = default)
        => Upsert<PriceRuleDto>("price-rules", id, r, ct);

    // ----- Reservas -----

    public Task<IReadOnlyList<ReservationDto>> GetReservationsAsync(DateOnly date, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<ReservationDto>>($"{RestaurantBase}/reservations" + QueryString(("date", date)), ct);

    /// <summary>
    /// Uses the same Upsert rule, under the reservations resource.
    /// </summary>
    public Task<ReservationDto> SaveReservationAsync(Guid? id, SaveReservationRequest r, CancellationToken ct = default)
        => Upsert<ReservationDto>("reservations", id, r, ct);

    /// <summary>
    /// status is a plain int sent in the query string with a null body. It returns the updated
    /// reservation.
    /// </summary>
    public Task<ReservationDto> SetReservationStatusAsync(Guid id, int status, CancellationToken ct = default)
        => SendAsync<ReservationDto>(HttpMethod.Put, $"{RestaurantBase}/reservations/{id}/status" + QueryString(("status", status)), null, ct);

    // ----- Reportes -----

    public Task<TipReportDto> GetTipReportAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
        => GetAsync<TipReportDto>($"{RestaurantBase}/reports/tips" + QueryString(("from", from), ("to", to)), ct);

    /// <summary>
    /// Sends the same from and to query pair as the tip report, but returns rows instead of a
    /// single report object.
    /// </summary>
    public Task<IReadOnlyList<CourtesyRowDto>> GetCourtesyReportAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<CourtesyRowDto>>($"{RestaurantBase}/reports/courtesies" + QueryString(("from", from), ("to", to)), ct);

    // ----- Vinculación -----

    public Task<PairingInfoDto> GetPairingAsync(CancellationToken ct = default)
        => GetAsync<PairingInfoDto>($"{RestaurantBase}/pairing", ct);

    /// <summary>Upsert con id opcional: sin id crea vía POST, con id actualiza vía PUT.</summary>
    private Task<T> Upsert<T>(string resource, Guid? id, object body, CancellationToken ct)
        => id is { } g
            ? SendAsync<T>(HttpMethod.Put, $"{RestaurantBase}/{resource}/{g}", body, ct)
            : SendAsync<T>(HttpMethod.Post, $"{RestaurantBase}/{resource}", body, ct);
}
