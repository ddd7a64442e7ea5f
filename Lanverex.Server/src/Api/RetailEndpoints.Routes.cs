/*
 * Registers the retail routes on a single authorized api/v1 group: taxes and retentions, catalog
 * and POS product search, inventory, customers, digital printer, withholding vouchers,
 * control-number ranges, the fiscal-device loop, cash sessions, the POS draft and checkout cycle,
 * promotions, sellers, currencies, sales history, reports and business settings. Handlers are
 * named method groups or inline lambdas, and most lambdas resolve the caller to an actor through
 * ActorResolver and pass it first to a service. Some routes add RequirePermission with an Access
 * value. Those that open a shift, create or add to a draft, take over or resume a held sale, or
 * check out add RequireSellingLicense.
 */
using System.Security.Claims;
using Lanverex.Application.Fiscal;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Application.Restaurant;
using Lanverex.Domain.Enums;
using Lanverex.Server.Auth;
using Lanverex.Server.Licensing;

namespace Lanverex.Server.Api;

/// <summary>Superficie de control Retail: tarifa e impuestos (taxonomía local).</summary>
public static partial class RetailEndpoints
{
    /// <summary>
    /// Returns the builder it was given, so the call chains. Every route below hangs off the one
    /// group created next.
    /// </summary>
    public static IEndpointRouteBuilder MapRetailApi(this IEndpointRouteBuilder app)
    {
        // Todos los endpoints de esta superficie exigen sesión válida. Un token ausente, expirado
        // o inválido se rechaza con 401 antes de ejecutar el lambda de cada endpoint.
        var group = app.MapGroup("api/v1").RequireAuthorization();

        // Configuración de impuestos (el modelo retail se queda local).
        group.MapGet("/taxes", GetTaxes).RequirePermission(Access.Reference);
        // Reads of reference data carry Access.Reference. The PUT beside each read has no
        // RequirePermission on its route, so the route table itself asks only for a session.
        group.MapGet("/settings/parties", GetPartySettings).RequirePermission(Access.Reference);
        group.MapPut("/settings/parties", SavePartySettings);
        group.MapGet("/settings/taxes", GetTaxDefaults).RequirePermission(Access.Reference);
        group.MapPut("/settings/taxes", SaveTaxDefaults);

        // Retentions and taxes follow one pattern: list under Access.Reference, create by POST,
        // update by PUT with the id from the route.
        group.MapGet("/retentions", GetRetentions).RequirePermission(Access.Reference);
        group.MapPost("/retentions", CreateRetention);
        group.MapPut("/retentions/{id:guid}", UpdateRetention);
        group.MapPost("/taxes", CreateTax);
        group.MapPut("/taxes/{id:guid}", UpdateTax);

        // Catálogo local multi-empresa.
        group.MapGet("/categories", GetCategories).RequirePermission(Access.Reference);
        group.MapPost("/categories", CreateCategory);
        group.MapPut("/categories/{id:guid}", UpdateCategory);
        // Products: the paged query and the single read need Access.Reference. Create, update,
        // export and import carry no route permission.
        group.MapGet("/products", QueryProducts).RequirePermission(Access.Reference);
        group.MapGet("/products/{id:guid}", GetProduct).RequirePermission(Access.Reference);
        group.MapPost("/products", CreateProduct);
        group.MapPut("/products/{id:guid}", UpdateProduct);
        // "export" cannot satisfy the {id:guid} constraint, so this path never reaches GetProduct.
        group.MapGet("/products/export", ExportProducts);
        // Imports arrive as a form upload. DisableAntiforgery lets this form-bound endpoint accept
        // posts without an antiforgery token.
        group.MapPost("/products/import", ImportProducts).DisableAntiforgery();

        // Búsqueda de productos desde el punto de venta.
        group.MapGet("/pos/products", SearchPosProducts).RequirePermission(Access.Reference);
        // Code lookup and the quick-access list share the POS search's Access.Reference
        // requirement.
        group.MapGet("/pos/products/by-code", FindPosProductByCode).RequirePermission(Access.Reference);
        group.MapGet("/pos/products/quick", GetQuickAccess).RequirePermission(Access.Reference);

        // Cadenas brutas del catálogo/inventario, paginadas en servidor.
        group.MapGet("/inventory/stock", GetStock);
        // Stock, its summary, purchases, adjustments and the kardex routes set no permission at
        // the route level.
        group.MapGet("/inventory/stock/summary", GetStockSummary);

        // Purchases are registered by POST and listed by GET on the same path.
        group.MapPost("/inventory/purchases", RegisterPurchase);
        group.MapGet("/inventory/purchases", GetPurchases);

        group.MapPost("/inventory/adjustments", RegisterAdjustment);
        group.MapGet("/inventory/adjustments", GetAdjustments);
        // The kardex has a per-product form, with the product id in the route, and a general form
        // at /inventory/kardex. The router tells them apart by the extra segment.
        group.MapGet("/inventory/kardex/{productId:guid}", GetKardexEntries);
        group.MapGet("/inventory/kardex", GetKardex);

        // Clientes, paginación de servidor.
        group.MapGet("/customers", QueryCustomers)
            .RequirePermission(Access.Customers);
        // Lookup sits beside the paged query and shares Access.Customers. Create, update, suppress
        // and import carry no route permission.
        group.MapGet("/customers/lookup", LookupCustomer)
            .RequirePermission(Access.Customers);
        group.MapPost("/customers", CreateCustomer);
        group.MapPut("/customers/{id:guid}", UpdateCustomer);
        // Olvidar cliente (Ley Orgánica de Protección de Datos Personales): por petición del propio
        // cliente se anonimiza; las ventas conservan el vínculo por Id.
        group.MapPost("/customers/{id:guid}/suppress", SuppressCustomer);
        // Customer import, like product import, is a form upload with antiforgery validation
        // turned off.
        group.MapPost("/customers/import", ImportCustomers).DisableAntiforgery();

        // Impresora digital: datos estructurados firmados por el servidor; la app local solo
        // imprime.
        group.MapGet("/digital-printer/settings", GetDigitalPrinterSettings);
        // Saving and testing are separate calls: the PUT stores the settings, and the test POST is
        // its own route.
        group.MapPut("/digital-printer/settings", SaveDigitalPrinterSettings);
        group.MapPost("/digital-printer/settings/test", TestDigitalPrinter);
        // Listed documents are retried one at a time, by id from the route.
        group.MapGet("/digital-printer/documents", ListDigitalDocuments);
        group.MapPost("/digital-printer/documents/{id:guid}/retry", RetryDigitalDocument);

        // Withholding vouchers offer a list, a PDF per voucher id, and a file route with no id in
        // its path.
        group.MapGet("/withholding-vouchers", ListWithholdingVouchers);
        group.MapGet("/withholding-vouchers/{id:guid}/pdf", GetWithholdingVoucherPdf);
        group.MapGet("/withholding-vouchers/file", GetWithholdingVoucherFile);

        // Talonarios de notas de venta no tributarias. NO son comprobantes fiscales.
        group.MapGet("/free-forms", ListControlNumberRanges);
        // Ranges are created by POST and edited by PUT, with the range id from the route.
        group.MapPost("/free-forms", CreateControlNumberRange);
        group.MapPut("/free-forms/{id:guid}", UpdateControlNumberRange);

        // Placed under Access.Sell so any selling session can poll for sales waiting on the fiscal
        // device.
        group.MapGet("/fiscal-device/pending", GetFiscalDevicePending).RequirePermission(Access.Sell); // el cliente de la caja hace polling
        // Returns the device document for one sale, keyed by the sale id in the route.
        group.MapGet("/fiscal-device/{saleId:guid}/document", GetFiscalDocument).RequirePermission(Access.Sell);
        // Confirm and fail close the device round trip. Each returns the service's task directly,
        // taking the sale id from the route and the outcome from the body.
        group.MapPost("/fiscal-device/{saleId:guid}/confirm", (Guid saleId, ConfirmFiscalDeviceRequest request,
            FiscalDeviceService svc, CancellationToken ct) => svc.ConfirmAsync(saleId, request, ct))
            .RequirePermission(Access.Sell);
        group.MapPost("/fiscal-device/{saleId:guid}/fail", (Guid saleId, FailFiscalDeviceRequest dto,
            FiscalDeviceService svc, CancellationToken ct) => svc.FailAsync(saleId, dto, ct))
            .RequirePermission(Access.Sell);

        // Ciclo de venta POS / cajeros / cierre de día.
        group.MapGet("/pos/context", async (Guid? registerId, ClaimsPrincipal user, ActorResolver actorResolver,
            CashService svc, CancellationToken ct)
            => await svc.GetPosContextAsync(await actorResolver.ResolveAsync(user, ct), registerId, ct)).RequirePermission(Access.Sell);
        // Choosing a register for this device needs Access.Sell, like the POS context read above
        // it.
        group.MapPost("/pos/device-register", async (ChooseDeviceRegisterRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, DeviceRegisterService svc, CancellationToken ct)
            => await svc.ChooseAsync(await actorResolver.ResolveAsync(user, ct), dto, ct)).RequirePermission(Access.Sell);
        // Opening a shift is gated by RequireSellingLicense; the other cash routes are not.
        group.MapPost("/cash/sessions", async (OpenSessionRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            CashService svc, CancellationToken ct)
            => await svc.OpenAsync(await actorResolver.ResolveAsync(user, ct), dto, ct)).RequireSellingLicense();
        // Histórico de turnos.
        group.MapGet("/cash/sessions", async (int? take, ClaimsPrincipal user, ActorResolver actorResolver,
            CashService svc, CancellationToken ct)
            => await svc.GetSessionsAsync(await actorResolver.ResolveAsync(user, ct), take ?? 50, ct));
        // Movements are added to, and listed for, the session named in the route.
        group.MapPost("/cash/sessions/{id:guid}/movements", async (Guid id, CashMovementRequest dto,
            ClaimsPrincipal user, ActorResolver actorResolver, CashService svc, CancellationToken ct)
            => await svc.AddMovementAsync(await actorResolver.ResolveAsync(user, ct), id, dto, ct));
        // OpenDrawerToCountAsync returns nothing to the client, so the route answers 204 once it
        // completes.
        group.MapPost("/cash/sessions/{id:guid}/drawer", async (Guid id, OpenDrawerRequest dto,
            ClaimsPrincipal user, ActorResolver actorResolver, CashService svc, CancellationToken ct)
            => { await svc.OpenDrawerToCountAsync(await actorResolver.ResolveAsync(user, ct), id, dto, ct); return Results.NoContent(); });
        group.MapGet("/cash/sessions/{id:guid}/movements", async (Guid id, ClaimsPrincipal user,
            ActorResolver actorResolver, CashService svc, CancellationToken ct)
            => await svc.GetMovementsAsync(await actorResolver.ResolveAsync(user, ct), id, ct));
        group.MapGet("/cash/concepts", async (ClaimsPrincipal user, ActorResolver actorResolver,
            CashService svc, CancellationToken ct)
            => await svc.GetActiveConceptsAsync(await actorResolver.ResolveAsync(user, ct), ct));
        // Catálogo completo (activos e inactivos) para la administración.
        group.MapGet("/cash/concepts/all", async (ClaimsPrincipal user, ActorResolver actorResolver,
            CashService svc, CancellationToken ct)
            => await svc.GetConceptsAsync(await actorResolver.ResolveAsync(user, ct), ct));
        // Create and update share SaveConceptAsync: a null id means create, and the route id means
        // update. The same null-or-id pattern repeats below for price rules, coupons, sellers,
        // currencies and rate types.
        group.MapPost("/cash/concepts", async (SaveCashConceptRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, CashService svc, CancellationToken ct)
            => await svc.SaveConceptAsync(await actorResolver.ResolveAsync(user, ct), null, dto, ct));
        group.MapPut("/cash/concepts/{id:guid}", async (Guid id, SaveCashConceptRequest dto,
            ClaimsPrincipal user, ActorResolver actorResolver, CashService svc, CancellationToken ct)
            => await svc.SaveConceptAsync(await actorResolver.ResolveAsync(user, ct), id, dto, ct));
        // Both the session id and the movement id come from the route; the rest of the void comes
        // in the body.
        group.MapPost("/cash/sessions/{id:guid}/movements/{movementId:guid}/void",
            async (Guid id, Guid movementId, VoidCashMovementRequest dto, ClaimsPrincipal user,
             ActorResolver actorResolver, CashService svc, CancellationToken ct)
            => await svc.VoidMovementAsync(await actorResolver.ResolveAsync(user, ct), id, movementId, dto, ct));
        // Status of every register for the caller's actor, with no id in the route.
        group.MapGet("/cash/registers/status", async (ClaimsPrincipal user, ActorResolver actorResolver,
            CashService svc, CancellationToken ct)
            => await svc.GetRegisterStatusAsync(await actorResolver.ResolveAsync(user, ct), ct));

        // Búsqueda/reapertura de cierres: filtro por fecha, empresa/sucursal y estado.
        group.MapGet("/cash/sessions/search", async ([AsParameters] CashSessionsQuery query, ClaimsPrincipal user,
            ActorResolver actorResolver, CashService svc, CancellationToken ct)
            => await svc.ListSessionsAsync(await actorResolver.ResolveAsync(user, ct), query, ct));
        // Report, close and both print routes take the session id from the route. The print routes
        // go through PrintService rather than CashService.
        group.MapGet("/cash/sessions/{id:guid}/report", async (Guid id, ClaimsPrincipal user, ActorResolver actorResolver,
            CashService svc, CancellationToken ct) => await svc.ReportAsync(await actorResolver.ResolveAsync(user, ct), id, ct));
        group.MapPost("/cash/sessions/{id:guid}/close", async (Guid id, CloseSessionRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, CashService svc, CancellationToken ct)
            => await svc.CloseAsync(await actorResolver.ResolveAsync(user, ct), id, dto, ct));
        group.MapGet("/cash/sessions/{id:guid}/print", async (Guid id, ClaimsPrincipal user, ActorResolver actorResolver,
            PrintService svc, CancellationToken ct) => await svc.CashReportAsync(await actorResolver.ResolveAsync(user, ct), id, ct));
        // The count print is a separate document from the session print above it.
        group.MapGet("/cash/sessions/{id:guid}/count/print", async (Guid id, ClaimsPrincipal user, ActorResolver actorResolver,
            PrintService svc, CancellationToken ct) => await svc.CashCountAsync(await actorResolver.ResolveAsync(user, ct), id, ct));

        // Punto de venta: número en vivo, borradores/cobro, ventas.
        group.MapGet("/pos/next-number", async (Guid registerId, bool? electronic, bool? asInvoice,
            ClaimsPrincipal user, ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => await svc.PeekSaleNumberAsync(await actorResolver.ResolveAsync(user, ct), registerId, electronic == true, asInvoice == true, ct));
        // Returns the register's open draft or creates one. It needs the selling license, as
        // adding items does, while line edits, line removal and discounts do not.
        group.MapPost("/pos/draft", async (Guid registerId, ClaimsPrincipal user, ActorResolver actorResolver,
            PosService svc, CancellationToken ct) => await svc.GetOrCreateDraftAsync(await actorResolver.ResolveAsync(user, ct), registerId, ct)).RequireSellingLicense();
        group.MapPost("/pos/draft/{id:guid}/items", async (Guid id, AddItemRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => await svc.AddItemAsync(await actorResolver.ResolveAsync(user, ct), id, dto, ct)).RequireSellingLicense();
        group.MapPatch("/pos/draft/{id:guid}/lines/{lineId:guid}", async (Guid id, Guid lineId, UpdateLineRequest dto,
            ClaimsPrincipal user, ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => await svc.UpdateLineAsync(await actorResolver.ResolveAsync(user, ct), id, lineId, dto, ct));
        // authorizationId is optional and comes from the query string, since this DELETE has no
        // body. It is passed on as given, null included.
        group.MapDelete("/pos/draft/{id:guid}/lines/{lineId:guid}", async (Guid id, Guid lineId, Guid? authorizationId,
            ClaimsPrincipal user, ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => await svc.RemoveLineAsync(await actorResolver.ResolveAsync(user, ct), id, lineId, authorizationId, ct));
        group.MapPut("/pos/draft/{id:guid}/discount", async (Guid id, TotalDiscountRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => await svc.ApplyTotalDiscountAsync(await actorResolver.ResolveAsync(user, ct), id, dto, ct));
        // Only the coupon code is taken from the body, and the service gets it as a plain value.
        group.MapPut("/pos/draft/{id:guid}/coupon", async (Guid id, ApplyCouponRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => await svc.SetCouponAsync(await actorResolver.ResolveAsync(user, ct), id, dto.Code, ct));

        // Descuentos / promociones: reglas datos-dirigidas.
        group.MapGet("/promotions/rules", (RestaurantAdminService svc, CancellationToken ct)
            => svc.GetPriceRulesAsync(ct)).RequirePermission(Access.Reference);
        group.MapPost("/promotions/rules", async (SavePriceRuleRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, RestaurantAdminService svc, CancellationToken ct)
            => await svc.SavePriceRuleAsync(await actorResolver.ResolveAsync(user, ct), null, dto, ct));
        group.MapPut("/promotions/rules/{id:guid}", async (Guid id, SavePriceRuleRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, RestaurantAdminService svc, CancellationToken ct)
            => await svc.SavePriceRuleAsync(await actorResolver.ResolveAsync(user, ct), id, dto, ct));

        // Descuentos / cupones.
        group.MapGet("/promotions/coupons", async (ClaimsPrincipal user, ActorResolver actorResolver,
            CouponService svc, CancellationToken ct)
            => await svc.GetAsync(await actorResolver.ResolveAsync(user, ct), ct));
        group.MapPost("/promotions/coupons", async (SaveCouponRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, CouponService svc, CancellationToken ct)
            => await svc.SaveAsync(await actorResolver.ResolveAsync(user, ct), null, dto, ct));
        group.MapPut("/promotions/coupons/{id:guid}", async (Guid id, SaveCouponRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, CouponService svc, CancellationToken ct)
            => await svc.SaveAsync(await actorResolver.ResolveAsync(user, ct), id, dto, ct));

        // Vendedores y venta en moneda extranjera.
        group.MapGet("/sellers", async (ClaimsPrincipal user, ActorResolver actorResolver,
            SellerService svc, CancellationToken ct)
            => await svc.GetAsync(await actorResolver.ResolveAsync(user, ct), ct));
        group.MapPost("/sellers", async (SaveSellerRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            SellerService svc, CancellationToken ct)
            => await svc.SaveAsync(await actorResolver.ResolveAsync(user, ct), null, dto, ct));
        group.MapPut("/sellers/{id:guid}", async (Guid id, SaveSellerRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, SellerService svc, CancellationToken ct)
            => await svc.SaveAsync(await actorResolver.ResolveAsync(user, ct), id, dto, ct));
        // year and month are required query ints. A request without either is rejected with 400
        // before the handler runs.
        group.MapGet("/sellers/goals", async (int year, int month, ClaimsPrincipal user, ActorResolver actorResolver,
            SellerService svc, CancellationToken ct)
            => await svc.GetGoalsAsync(await actorResolver.ResolveAsync(user, ct), year, month, ct));
        // Goals are saved in one PUT body, with no id in the route.
        group.MapPut("/sellers/goals", async (SaveSellerGoalsRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            SellerService svc, CancellationToken ct)
            => await svc.SaveGoalsAsync(await actorResolver.ResolveAsync(user, ct), dto, ct));

        group.MapGet("/currencies", async (ClaimsPrincipal user, ActorResolver actorResolver,
            ExchangeRateService svc, CancellationToken ct)
            => await svc.GetAsync(await actorResolver.ResolveAsync(user, ct), ct));
        group.MapPost("/currencies", async (SaveCurrencyRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            ExchangeRateService svc, CancellationToken ct)
            => await svc.SaveCurrencyAsync(await actorResolver.ResolveAsync(user, ct), null, dto, ct));
        group.MapPut("/currencies/{id:guid}", async (Guid id, SaveCurrencyRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, ExchangeRateService svc, CancellationToken ct)
            => await svc.SaveCurrencyAsync(await actorResolver.ResolveAsync(user, ct), id, dto, ct));
        // /currencies/settings is a literal segment, and the update route beside it needs
        // {id:guid}, so the two cannot collide.
        group.MapPut("/currencies/settings", async (CurrencySettingsDto dto, ClaimsPrincipal user, ActorResolver actorResolver,
            ExchangeRateService svc, CancellationToken ct)
            => await svc.SaveSettingsAsync(await actorResolver.ResolveAsync(user, ct), dto, ct));
        group.MapPost("/currencies/rate-types", async (SaveExchangeRateTypeRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, ExchangeRateService svc, CancellationToken ct)
            => await svc.SaveRateTypeAsync(await actorResolver.ResolveAsync(user, ct), null, dto, ct));
        group.MapPut("/currencies/rate-types/{id:guid}", async (Guid id, SaveExchangeRateTypeRequest dto,
            ClaimsPrincipal user, ActorResolver actorResolver, ExchangeRateService svc, CancellationToken ct)
            => await svc.SaveRateTypeAsync(await actorResolver.ResolveAsync(user, ct), id, dto, ct));
        // Setting a rate has no route id; the whole target is in the body.
        group.MapPost("/currencies/rates", async (SetExchangeRateRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, ExchangeRateService svc, CancellationToken ct)
            => await svc.SetRateAsync(await actorResolver.ResolveAsync(user, ct), dto, ct));
        group.MapGet("/currencies/rate-types/{id:guid}/history", async (Guid id, ClaimsPrincipal user,
            ActorResolver actorResolver, ExchangeRateService svc, CancellationToken ct)
            => await svc.HistoryAsync(await actorResolver.ResolveAsync(user, ct), id, ct));
        // Apply and ignore share ResolveProposalAsync and differ only in the bool: true to apply,
        // false to ignore.
        group.MapPost("/currencies/proposals/{id:guid}/apply", async (Guid id, ClaimsPrincipal user,
            ActorResolver actorResolver, ExchangeRateService svc, CancellationToken ct)
            => await svc.ResolveProposalAsync(await actorResolver.ResolveAsync(user, ct), id, true, ct));
        group.MapPost("/currencies/proposals/{id:guid}/ignore", async (Guid id, ClaimsPrincipal user,
            ActorResolver actorResolver, ExchangeRateService svc, CancellationToken ct)
            => await svc.ResolveProposalAsync(await actorResolver.ResolveAsync(user, ct), id, false, ct));
        // Rates and sellers for the POS screen. registerId on the sellers route is optional and
        // passed as null when absent.
        group.MapGet("/pos/rates", async (ClaimsPrincipal user, ActorResolver actorResolver,
            ExchangeRateService svc, CancellationToken ct)
            => await svc.PosRatesAsync(await actorResolver.ResolveAsync(user, ct), ct));
        group.MapGet("/pos/sellers", async (Guid? registerId, ClaimsPrincipal user, ActorResolver actorResolver,
            SellerService svc, CancellationToken ct)
            => await svc.GetForPosAsync(await actorResolver.ResolveAsync(user, ct), registerId, ct));
        group.MapPut("/pos/draft/{id:guid}/customer", async (Guid id, SetCustomerRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => await svc.SetCustomerAsync(await actorResolver.ResolveAsync(user, ct), id, dto, ct));
        group.MapPut("/pos/draft/{id:guid}/price-list", async (Guid id, SetPriceListRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => await svc.SetPriceListAsync(await actorResolver.ResolveAsync(user, ct), id, dto, ct));
        // registerId is optional here too and reaches the service as null when omitted.
        group.MapGet("/pos/price-lists", async (Guid? registerId, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => await svc.PosPriceListsAsync(await actorResolver.ResolveAsync(user, ct), registerId, ct));
        // The list prices for one line of a draft, addressed by both the draft id and the line id.
        group.MapGet("/pos/draft/{id:guid}/lines/{lineId:guid}/list-prices", async (Guid id, Guid lineId,
            ClaimsPrincipal user, ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => await svc.LineListPricesAsync(await actorResolver.ResolveAsync(user, ct), id, lineId, ct));
        // Holding a draft takes a HoldRequest body. Held drafts are listed by /pos/held and picked
        // up again through the take or resume routes.
        group.MapPost("/pos/draft/{id:guid}/hold", async (Guid id, HoldRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => await svc.HoldAsync(await actorResolver.ResolveAsync(user, ct), id, dto, ct));
        // Cancelling a whole draft mirrors line removal: an optional authorizationId from the
        // query, passed as given.
        group.MapDelete("/pos/draft/{id:guid}", async (Guid id, Guid? authorizationId, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => await svc.CancelAsync(await actorResolver.ResolveAsync(user, ct), id, authorizationId, ct));
        // Requiere cupo: clona una venta Retenida como Draft propio en SU caja (cola de públicos).
        group.MapPost("/pos/draft/{id:guid}/take", async (Guid id, Guid registerId, Guid? authorizationId,
            ClaimsPrincipal user, ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => await svc.TakeOverAsync(await actorResolver.ResolveAsync(user, ct), id, registerId, ct, authorizationId)).RequireSellingLicense();
        // ListDraftsAsync takes the session id before the actor, the reverse of the argument order
        // the other services use.
        group.MapGet("/cash/sessions/{id:guid}/open-drafts", async (Guid id, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => await svc.ListDraftsAsync(id, await actorResolver.ResolveAsync(user, ct), ct));
        group.MapGet("/pos/held", async (ClaimsPrincipal user, ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => await svc.ListHeldDraftsAsync(await actorResolver.ResolveAsync(user, ct), ct));
        // Resume requiere cupo (levanta una retenida para cobrarla).
        group.MapPost("/pos/held/{id:guid}/resume", async (Guid id, Guid registerId, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => await svc.ResumeAsync(await actorResolver.ResolveAsync(user, ct), id, registerId, ct)).RequireSellingLicense();
        // CheckoutAsync closes the sale before anything is transmitted. An exception from either
        // transmission reaches the client after the sale already exists.
        group.MapPost("/pos/draft/{id:guid}/checkout", async (Guid id, CheckoutRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, FiscalService fiscal, DigitalPrinterService digitalPrinter,
            CancellationToken ct) =>
        {
            var sale = await svc.CheckoutAsync(await actorResolver.ResolveAsync(user, ct), id, dto, ct);
            // The digital printer and the electronic invoice are sent at once, for the sale and for
            // the return an exchange produced; the sale is read again to carry their state.
            await digitalPrinter.TransmitForSalesAsync([sale.Id, sale.ExchangeReturnId], ct);
            // A sale with no electronic kind and no exchange return is returned as first read. For
            // example, a plain non-electronic sale skips the fiscal call and the re-read, while an
            // exchange that produced a return id goes through both.
            if (sale.ElectronicKind is null && sale.ExchangeReturnId is null) return sale;
            // The list can hold a null ExchangeReturnId when only the sale is electronic; both ids
            // go to the fiscal service as they are.
            await fiscal.TransmitForSalesAsync([sale.Id, sale.ExchangeReturnId], ct);
            // The sale is read again so the response carries the transmission state set by the
            // sends above.
            return await svc.GetSaleAsync(sale.Id, ct);
        }).RequireSellingLicense();

        // Apertura manual del cajón de dinero; auditada por el servicio.
        group.MapPost("/pos/drawer", async (OpenDrawerRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => await svc.OpenDrawerAsync(await actorResolver.ResolveAsync(user, ct), dto, ct));

        // Historial/reimpresión de ventas: lista liviana y detalle bajo demanda.
        group.MapGet("/sales", async ([AsParameters] SalesQuery query, ClaimsPrincipal user, ActorResolver actorResolver,
            PosService svc, CancellationToken ct)
            => await svc.ListSalesAsync(await actorResolver.ResolveAsync(user, ct), query, ct)).RequirePermission(Access.SalesRead);
        // Single-sale reads by id or by number resolve no actor; Access.SalesRead on the route is
        // the check applied here.
        group.MapGet("/sales/{id:guid}", (Guid id, PosService svc, CancellationToken ct) => svc.GetSaleAsync(id, ct)).RequirePermission(Access.SalesRead);
        group.MapGet("/sales/number/{number}", (string number, PosService svc, CancellationToken ct)
            => svc.GetSaleByNumberAsync(number, ct)).RequirePermission(Access.SalesRead);
        // Returns have no route permission and no selling-license gate. The credit note is
        // produced first and then sent.
        group.MapPost("/sales/returns", async (ReturnRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            PosService svc, FiscalService fiscal, DigitalPrinterService digitalPrinter, CancellationToken ct) =>
        {
            var credit = await svc.ReturnAsync(await actorResolver.ResolveAsync(user, ct), dto, ct);
            // The credit note is sent like the sale: digital printer first, then the electronic document.
            await digitalPrinter.TransmitForSalesAsync([credit.Id], ct);
            // A credit note without an electronic kind is returned as produced, skipping the
            // fiscal send and the re-read.
            if (credit.ElectronicKind is null) return credit;
            await fiscal.TransmitForSalesAsync([credit.Id], ct);
            return await svc.GetSaleAsync(credit.Id, ct);
        });
        // drawer defaults to false and authorizationId is optional; both come from the query
        // string.
        group.MapGet("/sales/{id:guid}/print", async (Guid id, bool? drawer, Guid? authorizationId,
            ClaimsPrincipal user, ActorResolver actorResolver, PosService posSvc, PrintService printSvc, CancellationToken ct) =>
        {
            // The sale is verified for this actor before any ticket is built. If verification
            // throws, nothing is printed.
            await posSvc.VerifySaleAsync(await actorResolver.ResolveAsync(user, ct), id, false, authorizationId, ct);
            return await printSvc.SaleTicketAsync(id, drawer ?? false, ct);
        })
            .RequirePermission(Access.SalesRead);

        // Reportes: series diarias y comparativos. El scoping vive en el servicio.
        group.MapGet("/reports/sales", async (DateOnly from, DateOnly to, SalesGrouping? grouping,
            [AsParameters] SalesScope scope, ClaimsPrincipal user, ActorResolver actorResolver,
            ReportService svc, CancellationToken ct)
            => await svc.SalesAsync(await actorResolver.ResolveAsync(user, ct), from, to, grouping ?? SalesGrouping.Day, ct, scope));
        // electronic stays nullable and reaches TaxesAsync as null when omitted, whereas
        // next-number turns a missing flag into false.
        group.MapGet("/reports/taxes", async (DateOnly from, DateOnly to, bool? electronic,
            ClaimsPrincipal user, ActorResolver actorResolver, ReportService svc, CancellationToken ct)
            => await svc.TaxesAsync(await actorResolver.ResolveAsync(user, ct), from, to, electronic, ct));
        group.MapGet("/reports/dashboard", async (ClaimsPrincipal user, ActorResolver actorResolver,
            ReportService svc, CancellationToken ct)
            => await svc.DashboardAsync(await actorResolver.ResolveAsync(user, ct), ct));
        // Reportes de productos/inventario.
        group.MapGet("/reports/best-sellers", async (DateOnly from, DateOnly to, int top, [AsParameters] SalesScope scope,
            ClaimsPrincipal user, ActorResolver actorResolver,
            ProductReportService svc, CancellationToken ct) => await svc.BestSellersAsync(await actorResolver.ResolveAsync(user, ct), from, to, top, ct, scope));
        // Sales-based product reports take the same SalesScope query object as the sales report.
        group.MapGet("/reports/profit", async (DateOnly from, DateOnly to, [AsParameters] SalesScope scope,
            ClaimsPrincipal user, ActorResolver actorResolver,
            ProductReportService svc, CancellationToken ct) => await svc.ProfitAsync(await actorResolver.ResolveAsync(user, ct), from, to, ct, scope));
        // days is a required query int, so a missing value yields 400.
        group.MapGet("/reports/no-rotation", async (int days, ClaimsPrincipal user, ActorResolver actorResolver,
            ProductReportService svc, CancellationToken ct) => await svc.NoRotationAsync(await actorResolver.ResolveAsync(user, ct), days, ct));
        // Dish cost, liquor and kitchen times take only the date range, with no SalesScope.
        group.MapGet("/reports/dish-cost", async (DateOnly from, DateOnly to, ClaimsPrincipal user,
            ActorResolver actorResolver, ProductReportService svc, CancellationToken ct) => await svc.DishCostAsync(await actorResolver.ResolveAsync(user, ct), from, to, ct));
        group.MapGet("/reports/liquor", async (DateOnly from, DateOnly to, ClaimsPrincipal user,
            ActorResolver actorResolver, ProductReportService svc, CancellationToken ct) => await svc.LiquorAsync(await actorResolver.ResolveAsync(user, ct), from, to, ct));
        group.MapGet("/reports/kitchen-times", async (DateOnly from, DateOnly to, ClaimsPrincipal user,
            ActorResolver actorResolver, ProductReportService svc, CancellationToken ct) => await svc.KitchenTimesAsync(await actorResolver.ResolveAsync(user, ct), from, to, ct));
        // Recipe cost is per product and sits under /products, but it is served by
        // ProductReportService.
        group.MapGet("/products/{id:guid}/recipe-cost", async (Guid id, ClaimsPrincipal user, ActorResolver actorResolver,
            ProductReportService svc, CancellationToken ct) => await svc.RecipeCostAsync(await actorResolver.ResolveAsync(user, ct), id, ct));

        // Exportación descargable (PDF en A4 / XLSX) de los reportes y su vista previa.
        group.MapPost("/reports/export", async (ExportRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            ReportService svc, CancellationToken ct) =>
        {
            // The service returns the bytes, content type and file name together, and they go
            // straight into the file result.
            var (content, contentType, fileName) = await svc.ExportAsync(await actorResolver.ResolveAsync(user, ct), dto, ct);
            // Results.File with a file name answers as a download, with a Content-Disposition
            // attachment header.
            return Results.File(content, contentType, fileName);
        }).RequirePermission(Access.Export);

        // Configuración empresarial.
        group.MapGet("/settings/business", (SettingsService svc, CancellationToken ct)
            => svc.GetAsync(ct)).RequirePermission(Access.Reference);
        // Saving business settings resolves the actor, while the read above needs only
        // Access.Reference.
        group.MapPut("/settings/business", async (BusinessSettingsDto dto, ClaimsPrincipal user, ActorResolver actorResolver,
            SettingsService svc, CancellationToken ct)
            => await svc.SaveAsync(await actorResolver.ResolveAsync(user, ct), dto, ct));

        // Returns the original builder, not the group.
        return app;
    }
}
