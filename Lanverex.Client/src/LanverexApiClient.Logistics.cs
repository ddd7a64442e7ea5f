/*
 * Wraps the logistics endpoints of the API: transfers, physical counts, shortages, reorder and
 * transfer suggestions, stock policies, lots and serials. Each method builds a route under
 * ApiBasePath and hands it to the shared GetAsync, SendAsync or Save helpers of the partial class,
 * which do the HTTP work and deserialization. Optional filters go to QueryString as name/value
 * pairs, while ids become path segments. Transfers and counts change state by POSTing to action
 * sub-routes such as receive, reject, cancel, return, apply or scan under the same id.
 */
namespace Lanverex.Client;

using Lanverex.Contracts;
using System.Net.Http;

public sealed partial class LanverexApiClient
{
    /// <summary>
    /// Parameter order differs from GetCountsAsync: take comes first and ct second, so the date and
    /// search filters must be passed by name or after a token. All five values, nulls included, are
    /// handed to QueryString.
    /// </summary>
    public Task<IReadOnlyList<TransferDto>> GetTransfersAsync(int take = 100, CancellationToken ct = default, DateOnly? from = null, DateOnly? to = null, string? search = null)
        => GetAsync<IReadOnlyList<TransferDto>>($"{ApiBasePath}/transfers{QueryString(("take", take), ("from", from), ("to", to), ("search", search))}", ct);

    /// <summary>
    /// Creates a transfer by POSTing to the collection route, while ResendTransferAsync sends the
    /// same request type with PUT to the transfer's own route.
    /// </summary>
    public Task<TransferDto> SendTransferAsync(TransferRequest r, CancellationToken ct = default)
        => SendAsync<TransferDto>(HttpMethod.Post, $"{ApiBasePath}/transfers", r, ct);

    /// <summary>
    /// A missing request is replaced by a ReceiveTransferRequest built with null, so the receive
    /// call always carries a request object, unlike CancelTransferAsync.
    /// </summary>
    public Task<TransferDto> ReceiveTransferAsync(Guid id, ReceiveTransferRequest? r = null, CancellationToken ct = default)
        => SendAsync<TransferDto>(HttpMethod.Post, $"{ApiBasePath}/transfers/{id}/receive", r ?? new ReceiveTransferRequest(null), ct);

    /// <summary>
    /// The Guid goes straight into the query string without QueryString. Its default format is only hex
    /// digits and hyphens, so it needs no escaping.
    /// </summary>
    public Task<PosSellersDto> GetTransferSellersAsync(Guid warehouseId, CancellationToken ct = default)
        => GetAsync<PosSellersDto>($"{ApiBasePath}/transfers/sellers?warehouseId={warehouseId}", ct);

    public Task<TransferDto> GetTransferAsync(Guid id, CancellationToken ct = default)
        => GetAsync<TransferDto>($"{ApiBasePath}/transfers/{id}", ct);

    public Task<TransferDto> RejectTransferAsync(Guid id, RejectTransferRequest r, CancellationToken ct = default)
        => SendAsync<TransferDto>(HttpMethod.Post, $"{ApiBasePath}/transfers/{id}/reject", r, ct);

    public Task<TransferDto> ResendTransferAsync(Guid id, TransferRequest r, CancellationToken ct = default)
        => SendAsync<TransferDto>(HttpMethod.Put, $"{ApiBasePath}/transfers/{id}", r, ct);

    public Task<IReadOnlyList<TransferNoticeDto>> GetTransferNoticesAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<TransferNoticeDto>>($"{ApiBasePath}/transfers/notices", ct);

    /// <summary>
    /// Passes no request object, so only the id in the route identifies the transfer to cancel.
    /// </summary>
    public Task<TransferDto> CancelTransferAsync(Guid id, CancellationToken ct = default)
        => SendAsync<TransferDto>(HttpMethod.Post, $"{ApiBasePath}/transfers/{id}/cancel", null, ct);

    public Task<TransferDto> ReturnTransferAsync(Guid id, ReturnTransferRequest r, CancellationToken ct = default)
        => SendAsync<TransferDto>(HttpMethod.Post, $"{ApiBasePath}/transfers/{id}/return", r, ct);

    /// <summary>
    /// Here ct comes before the filters and take defaults to 200 instead of the 100 used for
    /// transfers, so positional calls written for one list method do not fit the other.
    /// </summary>
    public Task<IReadOnlyList<CountDto>> GetCountsAsync(CancellationToken ct = default, DateOnly? from = null, DateOnly? to = null, string? search = null, int take = 200)
        => GetAsync<IReadOnlyList<CountDto>>($"{ApiBasePath}/counts{QueryString(("from", from), ("to", to), ("search", search), ("take", take))}", ct);

    public Task<CountDto> GetCountAsync(Guid id, CancellationToken ct = default)
        => GetAsync<CountDto>($"{ApiBasePath}/counts/{id}", ct);

    public Task<CountDto> OpenCountAsync(OpenCountRequest r, CancellationToken ct = default)
        => SendAsync<CountDto>(HttpMethod.Post, $"{ApiBasePath}/counts", r, ct);

    /// <summary>
    /// Scanning returns a single CountLineDto rather than the whole CountDto returned by the other
    /// count actions.
    /// </summary>
    public Task<CountLineDto> ScanCountAsync(Guid id, CountScanRequest r, CancellationToken ct = default)
        => SendAsync<CountLineDto>(HttpMethod.Post, $"{ApiBasePath}/counts/{id}/scan", r, ct);

    /// <summary>
    /// Apply and cancel both POST to action routes under the count id, but only apply carries a
    /// request object.
    /// </summary>
    public Task<CountDto> ApplyCountAsync(Guid id, ApplyCountRequest r, CancellationToken ct = default)
        => SendAsync<CountDto>(HttpMethod.Post, $"{ApiBasePath}/counts/{id}/apply", r, ct);

    public Task<CountDto> CancelCountAsync(Guid id, CancellationToken ct = default)
        => SendAsync<CountDto>(HttpMethod.Post, $"{ApiBasePath}/counts/{id}/cancel", null, ct);

    /// <summary>
    /// pendingOnly has no default, so callers must always choose it and it is always passed to QueryString.
    /// </summary>
    public Task<IReadOnlyList<ShortageDto>> GetShortagesAsync(bool pendingOnly, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<ShortageDto>>($"{ApiBasePath}/inventory/shortages{QueryString(("pendingOnly", pendingOnly))}", ct);

    public Task<ShortageDto> ResolveShortageAsync(Guid id, ResolveShortageRequest r, CancellationToken ct = default)
        => SendAsync<ShortageDto>(HttpMethod.Post, $"{ApiBasePath}/inventory/shortages/{id}/resolve", r, ct);

    /// <summary>
    /// warehouseId may be null while onlyBelowMin must always be given, and both pairs are passed
    /// to QueryString whatever their value.
    /// </summary>
    public Task<IReadOnlyList<ReorderSuggestionDto>> GetReorderSuggestionsAsync(Guid? warehouseId, bool onlyBelowMin, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<ReorderSuggestionDto>>($"{ApiBasePath}/inventory/reorder{QueryString(("warehouseId", warehouseId), ("onlyBelowMin", onlyBelowMin))}", ct);

    public Task<IReadOnlyList<StockPolicyDto>> GetStockPoliciesAsync(Guid? warehouseId, string? search, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<StockPolicyDto>>($"{ApiBasePath}/inventory/stock-policies{QueryString(("warehouseId", warehouseId), ("search", search))}", ct);

    /// <summary>
    /// Unlike the other calls here, this passes a route without ApiBasePath and a possibly null id
    /// to the shared Save helper.
    /// </summary>
    public Task<StockPolicyDto> SaveStockPolicyAsync(Guid? id, SaveStockPolicyRequest r, CancellationToken ct = default)
        => Save<StockPolicyDto>("inventory/stock-policies", id, r, ct);

    public Task<TransferSuggestionsDto> GetTransferSuggestionsAsync(Guid toWarehouseId, Guid? fromWarehouseId, bool onlyBelowMin, CancellationToken ct = default)
        => GetAsync<TransferSuggestionsDto>($"{ApiBasePath}/inventory/transfer-suggestions{QueryString(("toWarehouseId", toWarehouseId), ("fromWarehouseId", fromWarehouseId), ("onlyBelowMin", onlyBelowMin))}", ct);

    public Task<IReadOnlyList<LotDto>> GetLotsAsync(Guid? productId, bool onlyExpiring, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<LotDto>>($"{ApiBasePath}/inventory/lots{QueryString(("productId", productId), ("onlyExpiring", onlyExpiring))}", ct);

    /// <summary>
    /// The serial is sent as a query value through QueryString, not as a path segment.
    /// </summary>
    public Task<IReadOnlyList<SerialDto>> FindSerialsAsync(string serial, Guid? productId, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<SerialDto>>($"{ApiBasePath}/inventory/serials{QueryString(("serial", serial), ("productId", productId))}", ct);

    // Trazabilidad por evento (serie / lote).
    public Task<SerialHistoryDto> GetSerialHistoryAsync(Guid serialId, CancellationToken ct = default)
        => GetAsync<SerialHistoryDto>($"{ApiBasePath}/inventory/serials/{serialId}/history", ct);
    /// <summary>
    /// The lot counterpart of the serial history call, keyed by the lot's Guid rather than a serial
    /// id.
    /// </summary>
    public Task<LotHistoryDto> GetLotHistoryAsync(Guid lotId, CancellationToken ct = default)
        => GetAsync<LotHistoryDto>($"{ApiBasePath}/inventory/lots/{lotId}/history", ct);
}
