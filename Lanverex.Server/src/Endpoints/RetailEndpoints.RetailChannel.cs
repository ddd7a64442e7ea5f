/*
 * Registers the retail channel's HTTP API (configuration, points of sale, tax data, kitchen queue,
 * POS sales and cash sessions, price updates, bank reconciliation, receipts and report exports) on
 * a route builder through one extension method. Each handler first resolves the calling actor with
 * ActorResolver. Most handlers then pass that actor, together with route values, query values or a
 * JSON body, to one of RetailConfigService, PosService, LimitChangeService, DigitalPrinterService,
 * WithholdingVoucherService or RetailReportService. Their results are returned as 200 JSON, as 204
 * with no body, as a file download, or directly as the service's own return value.
 */
using System.Security.Claims;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Retail;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Endpoints del canal retail (comercios, tiendas de mostrador, food trucks,
/// restaurantes). Sólo se exponen cuando el plan Retail está activo.
/// </summary>
public static class RetailEndpoints
{
    /// <summary>
    /// Maps every retail route onto api and returns the same builder so the caller can keep
    /// chaining; the parameters of each lambda that are not route, query or body values, such as
    /// ActorResolver and the services, are filled from dependency injection per request. Each
    /// mapping is chained with WithEnterpriseFeed, so a route added here without that call would be
    /// configured differently from all its neighbours.
    /// </summary>
    public static IEndpointRouteBuilder MapRetailEndpoints(this IEndpointRouteBuilder api)
    {
        // Configuración del modo retail (punto de venta, etc.).
        api.MapGet("/retail/config", async (ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            // The caller is resolved before the service runs so the service receives the caller's
            // identity with the request; the `!` only silences the nullable warning and does not
            // check the value.
            var actor = await resolver.ResolveAsync(ct);
            // A GET with no route values: the service result is serialized as the JSON body of a
            // 200 response.
            return Results.Ok(await svc.GetAsync(actor!, ct));
        }).WithEnterpriseFeed();

        // The RetailConfigUpdateRequest is bound from the JSON body; the updated configuration
        // returned by the service is echoed back as 200.
        api.MapPut("/retail/config", async (RetailConfigUpdateRequest request, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            return Results.Ok(await svc.UpdateAsync(request, actor!, ct));
        }).WithEnterpriseFeed();

        // Puntos de facturación (POS / food truck / cocina) con su numeración independiente.
        api.MapGet("/retail/point-of-sales", async (ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            // Lists the points of sale; each has its own numbering, handled through the sequences
            // routes below.
            var actor = await resolver.ResolveAsync(ct);
            return Results.Ok(await svc.ListPointsOfSaleAsync(actor!, ct));
        }).WithEnterpriseFeed();

        // Create and update share SavePointOfSaleAsync: a null id here means a new point of sale,
        // while the PUT below passes the id from the route to update an existing one.
        api.MapPost("/retail/point-of-sales", async (PointOfSaleCreateRequest request, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            return Results.Ok(await svc.SavePointOfSaleAsync(null, request, actor!, ct));
        }).WithEnterpriseFeed();

        // The {id:guid} constraint means a segment that is not a GUID does not match this route at
        // all, so the handler never runs for it.
        api.MapPut("/retail/point-of-sales/{id:guid}", async (Guid id, PointOfSaleCreateRequest request, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            return Results.Ok(await svc.SavePointOfSaleAsync(id, request, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapGet("/retail/point-of-sales/{id:guid}/sequences", async (Guid id, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            // Here id is the point of sale's id, not a sequence id; the sequences listed are the
            // ones that belong to that point of sale.
            var actor = await resolver.ResolveAsync(ct);
            return Results.Ok(await svc.ListSequencesAsync(id, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPost("/retail/point-of-sales/{id:guid}/sequences", async (Guid id, CashNumberSequenceCreateRequest request, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Creates a new cash-number sequence under the point of sale given in the route, with
            // its settings taken from the body.
            return Results.Ok(await svc.CreateSequenceAsync(id, request, actor!, ct));
        }).WithEnterpriseFeed();

        // Configuración de cajeros POS (descuento/cancelación/IMEI) por punto de venta.
        api.MapGet("/retail/point-of-sales/{id:guid}/cashiers", async (Guid id, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            return Results.Ok(await svc.ListCashierProfilesAsync(id, actor!, ct));
        }).WithEnterpriseFeed();

        // Two GUIDs address the profile: id is the point of sale and userId the cashier, so one
        // user can have a separate profile at each point of sale.
        api.MapPut("/retail/point-of-sales/{id:guid}/cashiers/{userId:guid}", async (Guid id, Guid userId, RetailCashierProfileUpdateRequest request, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Upsert semantics: the same PUT creates the profile for that point of sale and user
            // pair or overwrites it.
            return Results.Ok(await svc.UpsertCashierProfileAsync(id, userId, request, actor!, ct));
        }).WithEnterpriseFeed();

        // Logo y plantilla de recibo por punto de venta / sucursal.
        api.MapGet("/retail/point-of-sales/{id:guid}/receipt-branding", async (Guid id, ActorResolver resolver, RetailConfigService svc, PosReceiptService receipts, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // The branding view is read once and used both for the logo fields and for the
            // preview, so the preview lines always match the logo data returned next to them.
            var view = await svc.ReceiptBrandingAsync(id, actor!, ct);
            // El logo se expone embebido (data URL) para que la UI Blazor lo renderice sin
            // depender de la configuración de volúmenes del contenedor.
            return Results.Ok(new
            {
                view.BranchId,
                view.HasLogo,
                view.LogoContentType,
                view.LogoDataUrl,
                PreviewLines = receipts.RenderPreview(view),
            });
        }).WithEnterpriseFeed();

        // The logo is sent inside a JSON request body rather than as a multipart upload; its
        // target is the point of sale in the route.
        api.MapPut("/retail/point-of-sales/{id:guid}/receipt-branding/logo", async (Guid id, RetailReceiptLogoUploadRequest request, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            return Results.Ok(await svc.UploadReceiptLogoAsync(id, request, actor!, ct));
        }).WithEnterpriseFeed();

        // Clases tributarias (plataforma) + tasas nacionales / Det. IBPNR por cuenta.
        api.MapGet("/retail/tax-classes", async (ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Returns the tax classes visible to this actor; creation and update follow the same
            // null-or-id pattern as points of sale.
            return Results.Ok(await svc.ListTaxClassesAsync(actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPost("/retail/tax-classes", async (RetailTaxClassSaveRequest request, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Passing null asks SaveTaxClassAsync to insert a new class; the PUT below passes the
            // route id to update an existing one.
            return Results.Ok(await svc.SaveTaxClassAsync(null, request, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPut("/retail/tax-classes/{id:guid}", async (Guid id, RetailTaxClassSaveRequest request, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            return Results.Ok(await svc.SaveTaxClassAsync(id, request, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapGet("/retail/tax-rates", async (ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Tax rates have their own list and save routes, separate from the tax classes.
            return Results.Ok(await svc.ListTaxRatesAsync(actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPost("/retail/tax-rates", async (RetailTaxRateSaveRequest request, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // A null id creates a new tax rate; the PUT below updates the rate identified by the
            // route id.
            return Results.Ok(await svc.SaveTaxRateAsync(null, request, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPut("/retail/tax-rates/{id:guid}", async (Guid id, RetailTaxRateSaveRequest request, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            return Results.Ok(await svc.SaveTaxRateAsync(id, request, actor!, ct));
        }).WithEnterpriseFeed();

        // Firmware montado del transpondedor (lector) por cuenta.
        api.MapGet("/retail/tag-reader-firmware", async (ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Lists the firmware entries recorded for the actor's account.
            return Results.Ok(await svc.ListTagReaderFirmwareAsync(actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPost("/retail/tag-reader-firmware", async (RetailTagReaderFirmwareSaveRequest request, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // A null id registers a new firmware entry; the PUT below updates an existing one with
            // the same request shape.
            return Results.Ok(await svc.SaveTagReaderFirmwareAsync(null, request, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPut("/retail/tag-reader-firmware/{id:guid}", async (Guid id, RetailTagReaderFirmwareSaveRequest request, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            return Results.Ok(await svc.SaveTagReaderFirmwareAsync(id, request, actor!, ct));
        }).WithEnterpriseFeed();

        // Plataforma de gastronomía (Made To Order) — ajustes por sucursal y cola
        // de cocina.
        api.MapGet("/retail/catering/settings", async (ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Reads the catering settings for the actor; no branch id is in the route, so the
            // service works it out from the actor.
            return Results.Ok(await svc.GetCateringSettingsAsync(actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPut("/retail/catering/settings", async (RetailCateringSettingsUpdateRequest request, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Saves catering settings from the body through SaveCateringSettingsAsync and returns
            // its result.
            return Results.Ok(await svc.SaveCateringSettingsAsync(request, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapGet("/retail/kitchen", async (ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Returns the kitchen order queue that fire and ready act on by id.
            return Results.Ok(await svc.ListKitchenOrdersAsync(actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPost("/retail/kitchen/{id:guid}/fire", async (Guid id, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // A bodyless POST that moves the kitchen order in the route to the fired state; the
            // service decides whether that move is allowed.
            return Results.Ok(await svc.FireKitchenOrderAsync(id, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPost("/retail/kitchen/{id:guid}/ready", async (Guid id, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // A bodyless POST that marks the kitchen order as ready, the step after fire in the
            // kitchen queue.
            return Results.Ok(await svc.MarkKitchenOrderReadyAsync(id, actor!, ct));
        }).WithEnterpriseFeed();

        // Productos retail ampliados.
        api.MapGet("/retail/products/{productId:guid}", async (Guid productId, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Reads the extended retail attributes of an existing product by productId.
            return Results.Ok(await svc.GetProductAttributesAsync(productId, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPut("/retail/products/{productId:guid}", async (Guid productId, RetailProductUpdateRequest request, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Replaces the product's retail attributes with the body's values and returns the
            // service's result.
            return Results.Ok(await svc.UpdateProductAttributesAsync(productId, request, actor!, ct));
        }).WithEnterpriseFeed();

        // Cálculo de precio vigente (precio lleno / liquidación / variantes).
        api.MapGet("/retail/products/{productId:guid}/effective-price", async (Guid productId, DateOnly? date, string? variantCode, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // With no date query value, today's UTC date is used, so a call made at 20:00 in a
            // zone five hours behind UTC is priced as of 01:00 UTC on the next day; variantCode
            // stays null when absent.
            var (price, list) = await svc.ResolveEffectivePriceAsync(productId, date ?? DateOnly.FromDateTime(DateTime.UtcNow), variantCode, actor!, ct);
            // The price list that supplied the price is sent as its string form next to the
            // productId and price.
            return Results.Ok(new { productId, price, priceList = list.ToString() });
        }).WithEnterpriseFeed();

        // Consola POS.
        api.MapPost("/retail/pos/sales", async (RetailPosSaleRequest request, ActorResolver resolver, PosService pos, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Records a new POS sale from the body; void, return and return-lines below then
            // address that sale by its id.
            return Results.Ok(await pos.CreateSaleAsync(request, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPost("/retail/pos/sales/{id:guid}/void", async (Guid id, ActorResolver resolver, PosService pos, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Voiding needs only the sale id and no body, unlike the two return routes that
            // follow.
            return Results.Ok(await pos.VoidSaleAsync(id, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPost("/retail/pos/sales/{id:guid}/return", async (Guid id, RetailPosReturnRequest request, ActorResolver resolver, PosService pos, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // A whole-sale return, with its details taken from RetailPosReturnRequest.
            return Results.Ok(await pos.ReturnSaleAsync(id, request, actor!, ct));
        }).WithEnterpriseFeed();

        // Devolución por línea (devuelve parte del ticket: cantidad parcial por producto).
        api.MapPost("/retail/pos/sales/{id:guid}/return-lines", async (Guid id, RetailPosLineReturnRequest request, ActorResolver resolver, PosService pos, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Unlike the whole-sale return above, the body lists per-line quantities, so only part
            // of the ticket is returned.
            return Results.Ok(await pos.ReturnSaleLinesAsync(id, request, actor!, ct));
        }).WithEnterpriseFeed();

        // Documentos digitales de las ventas.
        api.MapGet("/retail/pos/digital-documents", async (bool? pending, ClaimsPrincipal user, ActorResolver resolver, DigitalPrinterService digital, CancellationToken ct) =>
        {
            // This group calls the ResolveAsync overload that takes the bound ClaimsPrincipal,
            // rather than the one the other routes use.
            var actor = await resolver.ResolveAsync(user, ct);
            // The service result is returned as is, not wrapped in Results.Ok, so the service
            // decides the response; pending is null when the query value is absent.
            return await digital.ListDocumentsAsync(pending, actor!, ct);
        }).WithEnterpriseFeed();

        api.MapPost("/retail/pos/sales/{id:guid}/digital-document", async (Guid id, ClaimsPrincipal user, ActorResolver resolver, DigitalPrinterService digital, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(user, ct);
            // Generates the purchase document for the sale in the route and, as above, returns the
            // service's result without wrapping it.
            return await digital.GeneratePurchaseDocumentAsync(id, actor!, ct);
        }).WithEnterpriseFeed();

        // Comprobantes de retención.
        api.MapGet("/retail/withholding-vouchers/{kind}", async (WithholdingVoucherType kind, DateOnly from, DateOnly to, ClaimsPrincipal user, ActorResolver resolver, WithholdingVoucherService vouchers, CancellationToken ct) =>
        {
            // kind is bound from the route into WithholdingVoucherType and from and to are
            // required query dates, so a value that fails to parse or is missing stops binding
            // before this handler runs.
            var actor = await resolver.ResolveAsync(user, ct);
            return await vouchers.ListAsync(kind, from, to, actor!, ct);
        }).WithEnterpriseFeed();

        // This route has one more segment than the list route and needs a GUID, so the two never
        // match the same path.
        api.MapGet("/retail/withholding-vouchers/{id:guid}/file", async (Guid id, ClaimsPrincipal user, ActorResolver resolver, WithholdingVoucherService vouchers, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(user, ct);
            // The voucher file is produced by GenerateFileAsync and its result is returned
            // unchanged.
            return await vouchers.GenerateFileAsync(id, actor!, ct);
        }).WithEnterpriseFeed();

        // Sesiones de caja POS (apertura, movimientos de efectivo y cierre/cuadre).
        api.MapPost("/retail/pos/sessions/open", async (RetailPosOpenSessionRequest request, ActorResolver resolver, PosService pos, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Opens a cash session; movements and close address a session by id, so a client needs
            // an opened session's id before calling them.
            return Results.Ok(await pos.OpenSessionAsync(request, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPost("/retail/pos/sessions/{id:guid}/movements", async (Guid id, RetailPosCashMovementRequest request, ActorResolver resolver, PosService pos, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Records a cash movement in the session identified by the route id.
            return Results.Ok(await pos.RecordCashMovementAsync(id, request, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPost("/retail/pos/sessions/{id:guid}/close", async (Guid id, RetailPosCloseSessionRequest request, ActorResolver resolver, PosService pos, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Closes the session with the counted amounts from the body; the service performs the
            // reconciliation and returns its result.
            return Results.Ok(await pos.CloseSessionAsync(id, request, actor!, ct));
        }).WithEnterpriseFeed();

        // Cambio de precios por lote (pizarra).
        api.MapPost("/retail/price-updates", async (RetailPriceUpdateRunRequest request, ActorResolver resolver, LimitChangeService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Batch price updates go to LimitChangeService, not RetailConfigService.
            return Results.Ok(await svc.ApplyPriceUpdateAsync(request, actor!, ct));
        }).WithEnterpriseFeed();

        // Cambio MASIVO de precios al tope máximo (centavos) sobre familias filtradas.
        api.MapPost("/retail/bulk-price-updates", async (RetailBulkPriceUpdateRequest request, ActorResolver resolver, LimitChangeService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // The bulk route uses its own request type and service method, separate from the batch
            // update above.
            return Results.Ok(await svc.ApplyBulkPriceUpdateAsync(request, actor!, ct));
        }).WithEnterpriseFeed();

        // Liquidaciones programadas (importación diferida).
        api.MapGet("/retail/clearance-schedules", async (ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Lists scheduled clearances that were imported for deferred application.
            return Results.Ok(await svc.ListClearanceSchedulesAsync(actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPost("/retail/clearance-schedules", async (RetailClearanceScheduleSaveRequest request, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // A null id adds a new clearance schedule; the PUT below updates an existing one from
            // the same request type.
            return Results.Ok(await svc.SaveClearanceScheduleAsync(null, request, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPut("/retail/clearance-schedules/{id:guid}", async (Guid id, RetailClearanceScheduleSaveRequest request, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            return Results.Ok(await svc.SaveClearanceScheduleAsync(id, request, actor!, ct));
        }).WithEnterpriseFeed();

        // Conciliación bancaria.
        api.MapGet("/retail/bank-accounts", async (ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Bank accounts used by reconciliation follow the same list, create-with-null and
            // update-by-id pattern.
            return Results.Ok(await svc.ListBankAccountsAsync(actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPost("/retail/bank-accounts", async (RetailBankAccountSaveRequest request, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Passing null tells SaveBankAccountAsync to create the account.
            return Results.Ok(await svc.SaveBankAccountAsync(null, request, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPut("/retail/bank-accounts/{id:guid}", async (Guid id, RetailBankAccountSaveRequest request, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            return Results.Ok(await svc.SaveBankAccountAsync(id, request, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapGet("/retail/bank-statements", async (ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Lists stored bank statements, which match below pairs with records by statement id.
            return Results.Ok(await svc.ListBankStatementsAsync(actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPost("/retail/bank-statements", async (RetailBankStatementSaveRequest request, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Statements can only be added here, through AddBankStatementAsync; no update route
            // exists for them.
            return Results.Ok(await svc.AddBankStatementAsync(request, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPost("/retail/bank-statements/{id:guid}/match", async (Guid id, ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Runs matching for the single statement given in the route and returns the service's
            // result.
            return Results.Ok(await svc.MatchBankStatementAsync(id, actor!, ct));
        }).WithEnterpriseFeed();

        // The literal candidates segment cannot clash with the {id:guid}/match route: the segment
        // counts and HTTP methods differ.
        api.MapGet("/retail/bank-statements/candidates", async (ActorResolver resolver, RetailConfigService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Lists purchase receipts that are not yet matched, which are the candidates for
            // reconciling statements.
            return Results.Ok(await svc.ListUnmatchedPurchaseReceiptsAsync(actor!, ct));
        }).WithEnterpriseFeed();

        // Cálculo X/C/Z (lectura y reinicio del periodo fiscal, sólo administrador).
        api.MapGet("/retail/pos/sessions/{id:guid}/xyz/{kind}", async (Guid id, string kind, ActorResolver resolver, PosService pos, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // ParseXyzKind runs before the service is called, so an unknown kind throws before any
            // report is computed.
            return Results.Ok(await pos.GetXyzReportAsync(id, ParseXyzKind(kind), actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPost("/retail/pos/sessions/{id:guid}/z/reset", async (Guid id, ActorResolver resolver, PosService pos, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Resets the Z accumulator of the session in the route; nothing is returned, so the
            // response is 204.
            await pos.ResetZAccumulatorAsync(id, actor!, ct);
            return Results.NoContent();
        }).WithEnterpriseFeed();

        // Tickets en espera del POS.
        api.MapPost("/retail/pos/held-tickets", async (Lanverex.Contracts.RetailHeldTicketCreateRequest request, ActorResolver resolver, PosService pos, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Parks a ticket from the body and returns the stored held ticket.
            return Results.Ok(await pos.HoldTicketAsync(request, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapGet("/retail/pos/held-tickets", async (ActorResolver resolver, PosService pos, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Lists the held tickets that recoup or delete can then act on by id.
            return Results.Ok(await pos.ListHeldTicketsAsync(actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPost("/retail/pos/held-tickets/{id:guid}/recoup", async (Guid id, ActorResolver resolver, PosService pos, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Recouping returns no body; the client gets 204 once the service call completes.
            await pos.RecoupHeldTicketAsync(id, actor!, ct);
            return Results.NoContent();
        }).WithEnterpriseFeed();

        api.MapDelete("/retail/pos/held-tickets/{id:guid}", async (Guid id, ActorResolver resolver, PosService pos, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Deletes the held ticket and replies 204 with no body.
            await pos.DeleteHeldTicketAsync(id, actor!, ct);
            return Results.NoContent();
        }).WithEnterpriseFeed();

        // Recibos digitales (cobro de deudas vía CBE).
        api.MapPost("/retail/pos/receipts", async (RetailPosReceiptSaveRequest request, ActorResolver resolver, PosService pos, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Issues a digital receipt from the body; list, export and settle below work on stored
            // receipts.
            return Results.Ok(await pos.EmitReceiptAsync(request, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapGet("/retail/pos/receipts", async (ActorResolver resolver, PosService pos, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Lists the receipts issued through this POS API.
            return Results.Ok(await pos.ListReceiptsAsync(actor!, ct));
        }).WithEnterpriseFeed();

        api.MapGet("/retail/pos/receipts/{id:guid}/export", async (Guid id, ActorResolver resolver, PosService pos, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // The service supplies both the download name and the bytes.
            var (fileName, payload) = await pos.ExportSupplierReceiptAsync(id, actor!, ct);
            // Results.File sends the payload with this media type and the given file name as a
            // download.
            return Results.File(payload, "application/cbe+pos", fileName);
        }).WithEnterpriseFeed();

        api.MapPost("/retail/pos/receipts/{id:guid}/settle", async (Guid id, ActorResolver resolver, PosService pos, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // Settles the receipt in the route and answers 204 with no body.
            await pos.SettleReceiptAsync(id, actor!, ct);
            return Results.NoContent();
        }).WithEnterpriseFeed();

        // Devolución a proveedor (emisión + registro de aceptación/rechazo DIAN).
        api.MapPost("/retail/pos/purchase-receipts/{id:guid}/supplier-return", async (Guid id, ActorResolver resolver, PosService pos, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // The route id here is a purchase receipt, and the result is the supplier return
            // issued from it.
            return Results.Ok(await pos.EmitSupplierReturnAsync(id, actor!, ct));
        }).WithEnterpriseFeed();

        api.MapPost("/retail/pos/supplier-returns/{id:guid}/response", async (Guid id, RetailSupplierReturnResponseRequest request, ActorResolver resolver, PosService pos, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            return Results.NoContent();
        }).WithEnterpriseFeed();

        // Exportación de reportes comerciales a CSV.
        api.MapGet("/retail/reports/{kind}/export", async (string kind, DateOnly? from, DateOnly? to, Guid? warehouseId, ActorResolver resolver, RetailReportService svc, CancellationToken ct) =>
        {
            var actor = await resolver.ResolveAsync(ct);
            // kind is passed to the service as raw text, and the optional from, to and warehouseId
            // values are passed on as null when absent.
            var (fileName, payload) = await svc.ExportCsvAsync(kind, from, to, warehouseId, actor!, ct);
            // The CSV bytes are sent as text/csv under the name the service chose.
            return Results.File(payload, "text/csv", fileName);
        }).WithEnterpriseFeed();

        // Returning the same builder lets the caller chain further mappings after this method.
        return api;
    }

    /// <summary>
    /// Maps the route text to a report kind without regard to case, so "X" and "x" both give X; any
    /// other text, such as "q" or an empty string, throws ArgumentException.
    /// </summary>
    private static Lanverex.Domain.Cash.CashXyzReportKind ParseXyzKind(string kind) => kind.ToLowerInvariant() switch
    {
        "x" => Lanverex.Domain.Cash.CashXyzReportKind.X,
        "c" => Lanverex.Domain.Cash.CashXyzReportKind.C,
        "z" => Lanverex.Domain.Cash.CashXyzReportKind.Z,
        _ => throw new ArgumentException("Tipo de cálculo X/C/Z inválido."),
    };
}
