/*
 * Typed wrappers over the server's retail and point-of-sale REST endpoints under ApiBasePath,
 * including the customer display, waiters, terminals, sellers, treasury and inventory vouchers.
 * Most methods build a URL and hand it to GetAsync or SendAsync, which deserialize the reply into
 * the named DTO. GetCustomerDisplayAsync, GetRetentionCertificatePdfAsync and GetAppReleaseAsync
 * call SendCoreAsync instead and read the response themselves, either to map 204 No Content to
 * null or to return raw bytes. Several Save methods use the same rule: PUT to resource/id when an
 * id is given, POST to the collection when it is null.
 */
using System.Text.Json;
using Lanverex.Contracts;

namespace Lanverex.Client;

public sealed partial class LanverexApiClient
{
    /// <summary>
    /// The authorization id becomes the only query parameter when present, giving
    /// ".../print/copy?authorizationId=&lt;guid&gt;". With null, nothing is appended, so no '?'
    /// appears.
    /// </summary>
    public Task<PrintDocumentDto> GetSaleCopyPrintAsync(Guid saleId, CancellationToken ct = default,
        Guid? authorizationId = null)
        => GetAsync<PrintDocumentDto>($"{ApiBasePath}/sales/{saleId}/print/copy" +
                                      (authorizationId is { } a ? $"?authorizationId={a}" : ""), ct);

    // ── POS: pantalla del cliente y mensajes al cajero ─────────────────
    public async Task<CustomerDisplayDto?> GetCustomerDisplayAsync(Guid registerId, CancellationToken ct = default)
    {
        // SendCoreAsync is used instead of GetAsync so the status code can be inspected before any
        // deserialization. The using disposes the response after ReadAsync has consumed it.
        using var response = await SendCoreAsync(HttpMethod.Get, $"{ApiBasePath}/pos/display/{registerId}", null, ct);
        // 204 means the register has no published display state, so null is returned without
        // trying to read an empty body. Every other status is passed to ReadAsync.
        return response.StatusCode == System.Net.HttpStatusCode.NoContent
            ? null
            : await ReadAsync<CustomerDisplayDto>(response, ct);
    }

    /// <summary>
    /// PUT writes to the same path that GetCustomerDisplayAsync reads. The non-generic SendAsync
    /// reads no result body.
    /// </summary>
    public Task PublishCustomerDisplayAsync(Guid registerId, CustomerDisplayDto state, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, $"{ApiBasePath}/pos/display/{registerId}", state, ct);

    /// <summary>
    /// Takes no register id and returns plain strings, unlike the per-register display state above.
    /// </summary>
    public Task<IReadOnlyList<string>> GetDisplayMessagesAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<string>>($"{ApiBasePath}/pos/display-messages", ct);

    // ── Configuración general de retail ────────────────────────────────
    public Task<RetailSettingsDto> GetRetailSettingsAsync(CancellationToken ct = default)
        => GetAsync<RetailSettingsDto>($"{ApiBasePath}/settings/retail", ct);

    /// <summary>
    /// The server's copy of the settings is returned after the PUT, so callers can replace their
    /// local copy with it.
    /// </summary>
    public Task<RetailSettingsDto> SaveRetailSettingsAsync(RetailSettingsDto s, CancellationToken ct = default)
        => SendAsync<RetailSettingsDto>(HttpMethod.Put, $"{ApiBasePath}/settings/retail", s, ct);

    /// <summary>
    /// Returns a LicenseStatusDto, not the settings. The bool is wrapped in
    /// SetRestaurantModeRequest so it travels as a JSON body.
    /// </summary>
    public Task<LicenseStatusDto> SetRestaurantModeAsync(bool enabled, CancellationToken ct = default)
        => SendAsync<LicenseStatusDto>(HttpMethod.Put, $"{ApiBasePath}/settings/restaurant-mode",
            new SetRestaurantModeRequest(enabled), ct);

    // ── Shared save pattern (PUT when id, POST otherwise) ──────────────
    private Task<T> Save<T>(string resource, Guid? id, object body, CancellationToken ct)
        => id is { } g
            ? SendAsync<T>(HttpMethod.Put, $"{ApiBasePath}/{resource}/{g}", body, ct)
            : SendAsync<T>(HttpMethod.Post, $"{ApiBasePath}/{resource}", body, ct);

    // ── Certificados de retención ──────────────────────────────────────
    private static string CertificateQuery(RetentionType kind, DateOnly from, DateOnly to)
        => $"?kind={kind}&from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}";

    /// <summary>
    /// CertificateQuery writes kind as the enum member name through interpolation, and from and to
    /// in yyyy-MM-dd form. This call, the PDF download and the email send all build the same query,
    /// so they address the same supplier set and period.
    /// </summary>
    public Task<IReadOnlyList<RetentionCertificateSupplierDto>> GetRetentionCertificateSuppliersAsync(
        RetentionType kind, DateOnly from, DateOnly to, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<RetentionCertificateSupplierDto>>(
            $"{ApiBasePath}/reports/retention-certificates{CertificateQuery(kind, from, to)}", ct);

    /// <summary>
    /// The result is the raw bytes of the certificate document, not a DTO.
    /// </summary>
    public async Task<byte[]> GetRetentionCertificatePdfAsync(Guid supplierId, RetentionType kind,
        DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // A GET with a null body; the supplier id sits in the path and the period and kind in the
        // query.
        using var response = await SendCoreAsync(HttpMethod.Get,
            $"{ApiBasePath}/reports/retention-certificates/{supplierId}/pdf{CertificateQuery(kind, from, to)}",
            null, ct);
        // The whole body is buffered into memory as one byte array, which is returned to the
        // caller.
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// POST with a null body. Everything the server needs is in the path and in the query from
    /// CertificateQuery.
    /// </summary>
    public Task<RetentionCertificateSentDto> EmailRetentionCertificateAsync(Guid supplierId, RetentionType kind,
        DateOnly from, DateOnly to, CancellationToken ct = default)
        => SendAsync<RetentionCertificateSentDto>(HttpMethod.Post,
            $"{ApiBasePath}/reports/retention-certificates/{supplierId}/email" +
            CertificateQuery(kind, from, to), null, ct);

    // ── Mesoneros ──────────────────────────────────────────────────────
    public Task<IReadOnlyList<WaiterDto>> GetWaitersAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<WaiterDto>>(WaitersPath, ct);

    /// <summary>
    /// With id null this POSTs to WaitersPath to create. With an id it PUTs to WaitersPath/id to
    /// update. The sellers, retentions and cash concepts saves repeat this branch with their own
    /// paths.
    /// </summary>
    public Task<WaiterDto> SaveWaiterAsync(Guid? id, SaveWaiterRequest request, CancellationToken ct = default)
        => id is { } g
            ? SendAsync<WaiterDto>(HttpMethod.Put, $"{WaitersPath}/{g}", request, ct)
            : SendAsync<WaiterDto>(HttpMethod.Post, WaitersPath, request, ct);

    /// <summary>
    /// Reads the /pos sub-path of WaitersPath and returns a PosWaitersDto rather than the admin
    /// list of WaiterDto.
    /// </summary>
    public Task<PosWaitersDto> GetPosWaitersAsync(CancellationToken ct = default)
        => GetAsync<PosWaitersDto>($"{WaitersPath}/pos", ct);

    /// <summary>
    /// The PIN travels in the request body, and only the waiter id appears in the URL.
    /// </summary>
    public Task<WaiterOptionDto> VerifyWaiterPinAsync(Guid waiterId, VerifyWaiterPinRequest request, CancellationToken ct = default)
        => SendAsync<WaiterOptionDto>(HttpMethod.Post, $"{WaitersPath}/{waiterId}/verify-pin", request, ct);

    /// <summary>
    /// The waiters involved are taken from the request body; the path has no ids.
    /// </summary>
    public Task<TransferResultDto> TransferOrdersAsync(TransferOrdersRequest request, CancellationToken ct = default)
        => SendAsync<TransferResultDto>(HttpMethod.Post, $"{WaitersPath}/transfer", request, ct);

    /// <summary>
    /// PUT with no result body, so callers must re-read the waiters to see the new table
    /// assignments.
    /// </summary>
    public Task AssignTablesAsync(AssignTablesRequest request, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, $"{WaitersPath}/tables", request, ct);

    /// <summary>
    /// Settings live at WaitersPath/settings, next to the waiter list.
    /// </summary>
    public Task<WaiterSettingsDto> GetWaiterSettingsAsync(CancellationToken ct = default)
        => GetAsync<WaiterSettingsDto>($"{WaitersPath}/settings", ct);

    /// <summary>
    /// Returns the settings as the server stored them after the PUT.
    /// </summary>
    public Task<WaiterSettingsDto> SaveWaiterSettingsAsync(WaiterSettingsDto request, CancellationToken ct = default)
        => SendAsync<WaiterSettingsDto>(HttpMethod.Put, $"{WaitersPath}/settings", request, ct);

    // ── Terminales (control de acceso) ─────────────────────────────────
    public Task<TerminalsDto> GetTerminalsAsync(CancellationToken ct = default)
        => GetAsync<TerminalsDto>($"{ApiBasePath}/terminals", ct);

    /// <summary>
    /// Returns the full TerminalsDto, so one response can refresh the whole terminal view.
    /// </summary>
    public Task<TerminalsDto> SetSessionTimeoutAsync(SessionTimeoutRequest request, CancellationToken ct = default)
        => SendAsync<TerminalsDto>(HttpMethod.Put, $"{ApiBasePath}/terminals/session-timeout", request, ct);

    /// <summary>
    /// Like SetSessionTimeoutAsync, this returns the whole TerminalsDto after the change.
    /// </summary>
    public Task<TerminalsDto> SetFixedRegisterAsync(FixedRegisterRequest request, CancellationToken ct = default)
        => SendAsync<TerminalsDto>(HttpMethod.Put, $"{ApiBasePath}/terminals/fixed-register", request, ct);

    /// <summary>
    /// POST with a null body. The terminal id in the path is all the server gets, and the updated
    /// terminal is returned.
    /// </summary>
    public Task<TerminalDto> ApproveTerminalAsync(Guid id, CancellationToken ct = default)
        => SendAsync<TerminalDto>(HttpMethod.Post, $"{ApiBasePath}/terminals/{id}/approve", null, ct);

    /// <summary>
    /// Mirrors ApproveTerminalAsync on the revoke path, returning the updated terminal.
    /// </summary>
    public Task<TerminalDto> RevokeTerminalAsync(Guid id, CancellationToken ct = default)
        => SendAsync<TerminalDto>(HttpMethod.Post, $"{ApiBasePath}/terminals/{id}/revoke", null, ct);

    /// <summary>
    /// Posts to auth/refresh, not to the terminals path. The result type is nullable SessionDto.
    /// </summary>
    public Task<SessionDto?> RefreshSessionAsync(RefreshSessionRequest request, CancellationToken ct = default)
        => SendAsync<SessionDto?>(HttpMethod.Post, $"{ApiBasePath}/auth/refresh", request, ct);

    /// <summary>
    /// The id is required and only PUT is used, so this method updates a terminal but cannot create
    /// one.
    /// </summary>
    public Task<TerminalDto> SaveTerminalAsync(Guid id, SaveTerminalRequest request, CancellationToken ct = default)
        => SendAsync<TerminalDto>(HttpMethod.Put, $"{ApiBasePath}/terminals/{id}", request, ct);

    // ── Vendedores ─────────────────────────────────────────────────────
    public Task<IReadOnlyList<SellerDto>> GetSellersAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<SellerDto>>($"{ApiBasePath}/sellers", ct);

    /// <summary>
    /// Same PUT-or-POST choice as SaveWaiterAsync, on the sellers path.
    /// </summary>
    public Task<SellerDto> SaveSellerAsync(Guid? id, SaveSellerRequest request, CancellationToken ct = default)
        => id is { } s
            ? SendAsync<SellerDto>(HttpMethod.Put, $"{ApiBasePath}/sellers/{s}", request, ct)
            : SendAsync<SellerDto>(HttpMethod.Post, $"{ApiBasePath}/sellers", request, ct);

    /// <summary>
    /// registerId is added as a query parameter only when given; with null the bare /pos/sellers
    /// path is requested.
    /// </summary>
    public Task<PosSellersDto> GetPosSellersAsync(Guid? registerId, CancellationToken ct = default)
        => GetAsync<PosSellersDto>($"{ApiBasePath}/pos/sellers" +
                                   (registerId is { } r ? $"?registerId={r}" : ""), ct);

    /// <summary>
    /// Year and month are sent as plain integers, and the client does not check their range.
    /// </summary>
    public Task<SellerGoalsDto> GetSellerGoalsAsync(int year, int month, CancellationToken ct = default)
        => GetAsync<SellerGoalsDto>($"{ApiBasePath}/sellers/goals?year={year}&month={month}", ct);

    /// <summary>
    /// The request body carries the goals, and the server's resulting SellerGoalsDto is returned.
    /// </summary>
    public Task<SellerGoalsDto> SaveSellerGoalsAsync(SaveSellerGoalsRequest request,
        CancellationToken ct = default)
        => SendAsync<SellerGoalsDto>(HttpMethod.Put, $"{ApiBasePath}/sellers/goals", request, ct);

    // ── Parametrización de ficha de cliente/proveedor ───────────────────
    public Task<PartySettingsDto> GetPartySettingsAsync(CancellationToken ct = default)
        => GetAsync<PartySettingsDto>($"{ApiBasePath}/settings/parties", ct);

    /// <summary>
    /// PUT replaces the party settings, and the stored result is returned.
    /// </summary>
    public Task<PartySettingsDto> SavePartySettingsAsync(PartySettingsDto settings, CancellationToken ct = default)
        => SendAsync<PartySettingsDto>(HttpMethod.Put, $"{ApiBasePath}/settings/parties", settings, ct);

    // ── Defaults de impuestos heredados por el documento ──────────────
    public Task<TaxDefaultsDto> GetTaxDefaultsAsync(CancellationToken ct = default)
        => GetAsync<TaxDefaultsDto>($"{ApiBasePath}/settings/taxes", ct);

    /// <summary>
    /// Same PUT-and-return pattern as the party settings, on the taxes path.
    /// </summary>
    public Task<TaxDefaultsDto> SaveTaxDefaultsAsync(TaxDefaultsDto settings, CancellationToken ct = default)
        => SendAsync<TaxDefaultsDto>(HttpMethod.Put, $"{ApiBasePath}/settings/taxes", settings, ct);

    // ── Retenciones de impuesto ────────────────────────────────────────
    public Task<IReadOnlyList<RetentionDto>> GetRetentionsAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<RetentionDto>>($"{ApiBasePath}/retentions", ct);

    /// <summary>
    /// Same PUT-or-POST choice on id as the other Save methods, on the retentions path.
    /// </summary>
    public Task<RetentionDto> SaveRetentionAsync(Guid? id, SaveRetentionRequest r, CancellationToken ct = default)
        => id is { } g
            ? SendAsync<RetentionDto>(HttpMethod.Put, $"{ApiBasePath}/retentions/{g}", r, ct)
            : SendAsync<RetentionDto>(HttpMethod.Post, $"{ApiBasePath}/retentions", r, ct);

    // ── Subdiario de tesorería ─────────────────────────────────────────
    public Task<IReadOnlyList<TreasuryDocumentDto>> GetTreasuryDocumentsAsync(
        DateOnly? from, DateOnly? to, CancellationToken ct = default)
    {
        // Only the bounds that are set end up in the query, because OfType<string> drops the nulls
        // before the join. With only from set, q is "from=yyyy-MM-dd". With both set, the two
        // parts are joined by '&'. With neither set, q is empty.
        var q = string.Join("&", new[]
        {
            from is { } f ? $"from={f:yyyy-MM-dd}" : null,
            to is { } t ? $"to={t:yyyy-MM-dd}" : null
        }.OfType<string>());
        // An empty q gives the bare treasury path with no trailing '?'.
        return GetAsync<IReadOnlyList<TreasuryDocumentDto>>(
            q.Length == 0 ? $"{ApiBasePath}/treasury" : $"{ApiBasePath}/treasury?{q}", ct);
    }

    /// <summary>
    /// Reads outstanding liability balances; PayLiabilitiesAsync posts payments against them.
    /// </summary>
    public Task<IReadOnlyList<LiabilityBalanceDto>> GetLiabilityBalancesAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<LiabilityBalanceDto>>($"{ApiBasePath}/treasury/liabilities", ct);

    /// <summary>
    /// Each treasury posting method (payments, suffered retentions, card settlements, voids)
    /// returns the resulting TreasuryDocumentDto.
    /// </summary>
    public Task<TreasuryDocumentDto> PayLiabilitiesAsync(LiabilityPaymentRequest request, CancellationToken ct = default)
        => SendAsync<TreasuryDocumentDto>(HttpMethod.Post, $"{ApiBasePath}/treasury/payments", request, ct);

    /// <summary>
    /// Posts to treasury/retentions, separate from the retention definitions under the retentions
    /// path.
    /// </summary>
    public Task<TreasuryDocumentDto> RegisterRetentionSufferedAsync(RetentionSufferedRequest request, CancellationToken ct = default)
        => SendAsync<TreasuryDocumentDto>(HttpMethod.Post, $"{ApiBasePath}/treasury/retentions", request, ct);

    /// <summary>
    /// Posts a card settlement and returns the treasury document it produced.
    /// </summary>
    public Task<TreasuryDocumentDto> RegisterCardSettlementAsync(CardSettlementRequest request, CancellationToken ct = default)
        => SendAsync<TreasuryDocumentDto>(HttpMethod.Post, $"{ApiBasePath}/treasury/card-settlements", request, ct);

    /// <summary>
    /// The void reason and details go in the request body, and the document id goes in the path.
    /// </summary>
    public Task<TreasuryDocumentDto> VoidTreasuryDocumentAsync(Guid id, VoidTreasuryRequest request, CancellationToken ct = default)
        => SendAsync<TreasuryDocumentDto>(HttpMethod.Post, $"{ApiBasePath}/treasury/{id}/void", request, ct);

    // ── Conceptos de caja ──────────────────────────────────────────────
    public Task<IReadOnlyList<CashConceptDto>> GetCashConceptsAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<CashConceptDto>>($"{ApiBasePath}/cash/concepts", ct);

    /// <summary>
    /// A separate /all endpoint from GetCashConceptsAsync, with the same result type.
    /// </summary>
    public Task<IReadOnlyList<CashConceptDto>> GetAllCashConceptsAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<CashConceptDto>>($"{ApiBasePath}/cash/concepts/all", ct);

    /// <summary>
    /// Same PUT-or-POST choice on id as the other Save methods.
    /// </summary>
    public Task<CashConceptDto> SaveCashConceptAsync(Guid? id, SaveCashConceptRequest request, CancellationToken ct = default)
        => id is { } cid
            ? SendAsync<CashConceptDto>(HttpMethod.Put, $"{ApiBasePath}/cash/concepts/{cid}", request, ct)
            : SendAsync<CashConceptDto>(HttpMethod.Post, $"{ApiBasePath}/cash/concepts", request, ct);

    // ── Versión de servidor y de caja ──────────────────────────────────
    public Task<UpdateStatusDto> GetServerUpdateAsync(CancellationToken ct = default)
        => GetAsync<UpdateStatusDto>($"{ApiBasePath}/updates/server", ct);

    /// <summary>
    /// POST with a null body; returns the update status after the server checks.
    /// </summary>
    public Task<UpdateStatusDto> CheckServerUpdateAsync(CancellationToken ct = default)
        => SendAsync<UpdateStatusDto>(HttpMethod.Post, $"{ApiBasePath}/updates/server/check", null, ct);

    /// <summary>
    /// POST with a null body, like the check call, but to the apply path.
    /// </summary>
    public Task<UpdateStatusDto> ApplyServerUpdateAsync(CancellationToken ct = default)
        => SendAsync<UpdateStatusDto>(HttpMethod.Post, $"{ApiBasePath}/updates/server/apply", null, ct);

    /// <summary>
    /// Returns null when the server answers 204, which means no release is offered.
    /// </summary>
    public async Task<PosReleaseDto?> GetAppReleaseAsync(
        string? platform = null, CancellationToken ct = default)
    {
        // Null and "windows" both request the bare path without a plataforma parameter. Any other
        // value is escaped by Uri.EscapeDataString, so "a b" is sent as "a%20b".
        var url = platform is null || platform == "windows"
            ? $"{ApiBasePath}/updates/caja"
            : $"{ApiBasePath}/updates/caja?plataforma={Uri.EscapeDataString(platform)}";
        // SendCoreAsync is used so the 204 case can be detected before reading.
        using var response = await SendCoreAsync(HttpMethod.Get, url, null, ct);
        // Any status other than 204 is passed to ReadAsync to deserialize the release.
        return response.StatusCode == System.Net.HttpStatusCode.NoContent
            ? null
            : await ReadAsync<PosReleaseDto>(response, ct);
    }

    // ── Anulación de facturas y ticket DGI ─────────────────────────────
    public Task<DocumentVoidDto> VoidDocumentAsync(VoidDocumentRequest request, CancellationToken ct = default)
        => SendAsync<DocumentVoidDto>(HttpMethod.Post, $"{ApiBasePath}/voids", request, ct);

    /// <summary>
    /// kind is written into the query as its enum member name.
    /// </summary>
    public Task<IReadOnlyList<DocumentVoidDto>> GetVoidsAsync(VoidKind kind, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<DocumentVoidDto>>($"{ApiBasePath}/voids?kind={kind}", ct);

    /// <summary>
    /// The voucher is created by POST, and the stored VoucherDto is returned.
    /// </summary>
    public Task<VoucherDto> RegisterVoucherAsync(VoucherRequest r, CancellationToken ct = default)
        => SendAsync<VoucherDto>(HttpMethod.Post, $"{ApiBasePath}/inventory/vouchers", r, ct);

    /// <summary>
    /// Each pair is passed to QueryString as a query-parameter name with its value. The names must match what
    /// the server reads, and skip and take carry the paging.
    /// </summary>
    public Task<PagedResult<VoucherDto>> GetVouchersAsync(VoucherQuery q, CancellationToken ct = default)
        => GetAsync<PagedResult<VoucherDto>>($"{ApiBasePath}/inventory/vouchers" + QueryString(
            ("direction", q.Direction), ("from", q.From), ("to", q.To), ("concept", q.Concept),
            ("warehouseId", q.WarehouseId), ("search", q.Search), ("skip", q.Skip), ("take", q.Take)), ct);

    /// <summary>
    /// Fetches a single voucher by id from the same collection that GetVouchersAsync pages through.
    /// </summary>
    public Task<VoucherDto> GetVoucherAsync(Guid id, CancellationToken ct = default)
        => GetAsync<VoucherDto>($"{ApiBasePath}/inventory/vouchers/{id}", ct);

    /// <summary>
    /// Direction, from and to are always passed to QueryString, while warehouseId defaults to null.
    /// </summary>
    public Task<VoucherReportDto> GetVoucherReportAsync(VoucherDirection direction, DateOnly from, DateOnly to,
        Guid? warehouseId = null, CancellationToken ct = default)
        => GetAsync<VoucherReportDto>($"{ApiBasePath}/inventory/vouchers/report" + QueryString(
            ("direction", direction), ("from", from), ("to", to), ("warehouseId", warehouseId)), ct);

    /// <summary>
    /// A GET whose only query parameter is the direction, passed to QueryString as a single pair.
    /// </summary>
    public Task<NextNumberDto> PeekVoucherNumberAsync(VoucherDirection direction, CancellationToken ct = default)
        => GetAsync<NextNumberDto>($"{ApiBasePath}/inventory/vouchers/next-number" +
                                   QueryString(("direction", direction)), ct);

    /// <summary>
    /// The product id sits in the path, and every price slot comes back for that one product.
    /// </summary>
    public Task<IReadOnlyList<ProductPriceSlotDto>> GetProductListPricesAsync(Guid productId,
        CancellationToken ct = default)
        => GetAsync<IReadOnlyList<ProductPriceSlotDto>>($"{ApiBasePath}/price-lists/product/{productId}", ct);
}
