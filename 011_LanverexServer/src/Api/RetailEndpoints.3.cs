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
public static class RetailEndpoints
{
    public static IEndpointRouteBuilder MapRetailApi(this IEndpointRouteBuilder app)
    {
        // Todos los endpoints de esta superficie exigen sesión válida. Un token ausente, expirado
        // o inválido se rechaza con 401 antes de ejecutar el lambda de cada endpoint.
        var group = app.MapGroup("api/v1").RequireAuthorization();

        // Configuración de impuestos (§5.1–5.2; el modelo retail se queda local).
        group.MapGet("/taxes", (CatalogService svc, CancellationToken ct)
            => svc.ListActiveTaxesAsync(ct)).RequirePermission(Access.Reference);
        group.MapGet("/settings/parties", (TaxSettingsService svc, CancellationToken ct)
            => svc.GetPartySettingsAsync(ct)).RequirePermission(Access.Reference);
        group.MapPut("/settings/parties", (PartySettingsDto dto, ClaimsPrincipal user, ActorResolver actorResolver,
            TaxSettingsService svc, CancellationToken ct)
            => svc.SavePartySettingsAsync(dto, actorResolver.BuildUstd(user), ct));
        group.MapGet("/settings/taxes", (TaxSettingsService svc, CancellationToken ct)
            => svc.GetTaxDefaultsAsync(ct)).RequirePermission(Access.Reference);
        group.MapPut("/settings/taxes", (TaxDefaultsDto dto, ClaimsPrincipal user, ActorResolver actorResolver,
            TaxSettingsService svc, CancellationToken ct)
            => svc.SaveTaxDefaultsAsync(dto, actorResolver.BuildUstd(user), ct));

        group.MapGet("/retentions", (TaxSettingsService svc, CancellationToken ct)
            => svc.ListActiveRetentionsAsync(ct)).RequirePermission(Access.Reference);
        group.MapPost("/retentions", (SaveRetentionRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            TaxSettingsService svc, CancellationToken ct)
            => svc.SaveRetentionAsync(null, dto, actorResolver.BuildUstd(user), ct));
        group.MapPut("/retentions/{id:guid}", (Guid id, SaveRetentionRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            TaxSettingsService svc, CancellationToken ct)
            => svc.SaveRetentionAsync(id, dto, actorResolver.BuildUstd(user), ct));
        group.MapPost("/taxes", (SaveTaxRateRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            CatalogService svc, CancellationToken ct)
            => svc.SaveTaxAsync(null, dto, actorResolver.BuildUstd(user), ct));
        group.MapPut("/taxes/{id:guid}", (Guid id, SaveTaxRateRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            CatalogService svc, CancellationToken ct)
            => svc.SaveTaxAsync(id, dto, actorResolver.BuildUstd(user), ct));

        // Catálogo local multi-empresa (§4).
        group.MapGet("/categories", (CatalogService svc, CancellationToken ct)
            => svc.ListCategoriesAsync(ct)).RequirePermission(Access.Reference);
        group.MapPost("/categories", (SaveCategoryRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            CatalogService svc, CancellationToken ct)
            => svc.SaveCategoryAsync(null, dto, actorResolver.BuildUstd(user), ct));
        group.MapPut("/categories/{id:guid}", (Guid id, SaveCategoryRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            CatalogService svc, CancellationToken ct)
            => svc.SaveCategoryAsync(id, dto, actorResolver.BuildUstd(user), ct));
        group.MapGet("/products", (ProductQuery query, ClaimsPrincipal user, ActorResolver actorResolver,
            CatalogService svc, CancellationToken ct)
            => svc.ListProductsAsync(query, actorResolver.BuildUstd(user).AllAccess, ct)).RequirePermission(Access.Reference);
        group.MapGet("/products/{id:guid}", (Guid id, ClaimsPrincipal user, ActorResolver actorResolver,
            CatalogService svc, CancellationToken ct)
            => svc.GetProductAsync(id, actorResolver.BuildUstd(user).AllAccess, ct)).RequirePermission(Access.Reference);
        group.MapPost("/products", (SaveProductRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            CatalogService svc, CancellationToken ct)
            => svc.SaveProductAsync(null, dto, actorResolver.BuildUstd(user), ct));
        group.MapPut("/products/{id:guid}", (Guid id, SaveProductRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            CatalogService svc, CancellationToken ct)
            => svc.SaveProductAsync(id, dto, actorResolver.BuildUstd(user), ct));
        group.MapGet("/products/export", (string? format, ClaimsPrincipal user, ActorResolver actorResolver,
            CatalogService svc, CancellationToken ct)
            => svc.ExportProductsAsync(format, actorResolver.BuildUstd(user), ct));
        group.MapPost("/products/import", (IFormFile file, ClaimsPrincipal user, ActorResolver actorResolver,
            CatalogService svc, CancellationToken ct)
            => svc.ImportProductsAsync(file, actorResolver.BuildUstd(user), ct)).DisableAntiforgery();

        // Búsqueda de productos desde el punto de venta.
        group.MapGet("/pos/products", (string? search, int? take, Guid? categoryId, string? sort, Guid? branchId,
            CatalogService svc, CancellationToken ct)
            => svc.SearchPosProductsAsync(search, take, categoryId, sort, branchId, ct)).RequirePermission(Access.Reference);
        group.MapGet("/pos/products/by-code", (string code, Guid? branchId, CatalogService svc, CancellationToken ct)
            => svc.FindPosProductsByCodeAsync(code, branchId, ct)).RequirePermission(Access.Reference);
        group.MapGet("/pos/products/quick", (Guid? branchId, CatalogService svc, CancellationToken ct)
            => svc.ListQuickPosProductsAsync(branchId, ct)).RequirePermission(Access.Reference);

        // §40.4: cadenas brutas del catálogo/inventario, paginadas en servidor.
        group.MapGet("/inventory/stock", (string? search, bool? lowOnly, int? page, int? pageSize,
            ClaimsPrincipal user, ActorResolver actorResolver, InventoryService svc, CancellationToken ct)
            => svc.ListStockAsync(search, lowOnly ?? false, page ?? 1, pageSize ?? 0, actorResolver.BuildUstd(user).AllAccess, ct));
        group.MapGet("/inventory/stock/summary", (System.Guid? branchId, ClaimsPrincipal user, ActorResolver actorResolver,
            InventoryService svc, CancellationToken ct)
            => svc.GetStockSummaryAsync(actorResolver.BuildUstd(user), branchId, ct));

        group.MapPost("/inventory/purchases", (PurchaseRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            InventoryService svc, CancellationToken ct)
            => svc.AddPurchaseAsync(dto, actorResolver.Build(user), ct));
        group.MapGet("/inventory/purchases", (int? days, DateOnly? from, DateOnly? to, string? search,
            ClaimsPrincipal user, ActorResolver actorResolver, InventoryService svc, CancellationToken ct)
            => svc.ListPurchasesAsync(days, from, to, search, actorResolver.BuildUstd(user).AllAccess, ct));

        group.MapPost("/inventory/adjustments", (AdjustmentRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            InventoryService svc, CancellationToken ct)
            => svc.AddAdjustmentAsync(dto, actorResolver.Build(user), ct));
        group.MapGet("/inventory/adjustments", (int? days, ClaimsPrincipal user, ActorResolver actorResolver,
            InventoryService svc, CancellationToken ct)
            => svc.ListAdjustmentsAsync(days, actorResolver.BuildUstd(user).AllAccess, ct));
        group.MapGet("/inventory/kardex/{productId:guid}", (Guid productId, int? take, ClaimsPrincipal user, ActorResolver actorResolver,
            InventoryService svc, CancellationToken ct)
            => svc.GetKardexAsync(productId, take ?? Concurrency.ReadLimits.MaxKardexRows, actorResolver.BuildUstd(user).AllAccess, ct));
        group.MapGet("/inventory/kardex", (Guid productId, Guid? branchId, DateOnly? from, DateOnly? to,
            ClaimsPrincipal user, ActorResolver actorResolver, InventoryService svc, CancellationToken ct)
            => svc.GetKardexDetailAsync(productId, branchId, from, to, actorResolver.BuildUstd(user).AllAccess, ct));

        // Clientes (§4.3/§19), paginación de servidor.
        group.MapGet("/customers", (string? search, int? page, int? pageSize,
            CustomerService svc, CancellationToken ct)
            => svc.SearchAsync(search, page ?? 1, pageSize ?? 0, ct))
            .RequirePermission(Access.Customers);
        group.MapGet("/customers/lookup", (CustomerDocType docType, string document, CustomerService svc,
            FiscalService fiscal, CancellationToken ct) => svc.LookupAsync(docType, document, fiscal, ct))
            .RequirePermission(Access.Customers);
        group.MapPost("/customers", (SaveCustomerRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            CustomerService svc, CancellationToken ct)
            => svc.CreateAsync(dto, actorResolver.Build(user), ct));
        group.MapPut("/customers/{id:guid}", (Guid id, SaveCustomerRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            CustomerService svc, CancellationToken ct)
            => svc.UpdateAsync(id, dto, actorResolver.Build(user), ct));
        // Olvidar cliente (Ley Orgánica de Protección de Datos Personales): por petición del propio
        // cliente se anonimiza; las ventas conservan el vínculo por Id (SERVICE_CONTRACT_01 §4.3).
        group.MapPost("/customers/{id:guid}/suppress", async (Guid id, ClaimsPrincipal user,
            ActorResolver actorResolver, CustomerService svc, CancellationToken ct) =>
            await svc.SuppressAsync(id, actorResolver.Build(user), ct) ? Results.Ok() : Results.NotFound());
        group.MapPost("/customers/import", (IFormFile file, ClaimsPrincipal user, ActorResolver actorResolver,
            CustomerService svc, CancellationToken ct)
            => svc.ImportExcelAsync(file, actorResolver.Build(user), ct)).DisableAntiforgery();

        // Impresora digital: datos estructurados firmados por el servidor; la app local solo
        // imprime.
        group.MapGet("/digital-printer/settings", (ClaimsPrincipal user, ActorResolver actorResolver,
            DigitalPrinterService svc, CancellationToken ct)
            => svc.GetSettingsAsync(actorResolver.BuildUstd(user).BranchId, ct));
        group.MapPut("/digital-printer/settings", (SaveDigitalPrinterSettingsRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, DigitalPrinterService svc, CancellationToken ct)
            => svc.SaveSettingsAsync(dto, actorResolver.BuildUstd(user).BranchId, ct));
        group.MapPost("/digital-printer/settings/test", (ClaimsPrincipal user, ActorResolver actorResolver,
            DigitalPrinterService svc, CancellationToken ct)
            => svc.TestAsync(actorResolver.BuildUstd(user), ct));
        group.MapGet("/digital-printer/documents", (bool? onlyFailed, ClaimsPrincipal user, ActorResolver actorResolver,
            DigitalPrinterService svc, CancellationToken ct)
            => svc.ListDocumentsAsync(actorResolver.BuildUstd(user).BranchId, onlyFailed == true, ct));
        group.MapPost("/digital-printer/documents/{id:guid}/retry", (Guid id, ClaimsPrincipal user,
            ActorResolver actorResolver, DigitalPrinterService svc, CancellationToken ct)
            => svc.RetryAsync(id, actorResolver.BuildUstd(user).BranchId, ct));

        group.MapGet("/withholding-vouchers", (WithholdingVoucherType type, DateOnly from, DateOnly to,
            ClaimsPrincipal user, ActorResolver actorResolver, WithholdingVoucherService svc, CancellationToken ct)
            => svc.ListAsync(type, from, to, actorResolver.BuildUstd(user).AllAccess, ct));
        group.MapGet("/withholding-vouchers/{id:guid}/pdf", (Guid id, ClaimsPrincipal user, ActorResolver actorResolver,
            WithholdingVoucherService svc, CancellationToken ct)
            => svc.GetPdfAsync(id, actorResolver.BuildUstd(user).AllAccess, ct));
        group.MapGet("/withholding-vouchers/file", (WithholdingVoucherType type, DateOnly from, DateOnly to,
            ClaimsPrincipal user, ActorResolver actorResolver, WithholdingVoucherService svc, CancellationToken ct)
            => svc.GetListingPdfAsync(type, actorResolver.BuildUstd(user).AllAccess, from, to, false, ct));

        // Talonarios de notas de venta no tributarias. NO son comprobantes fiscales.
        group.MapGet("/free-forms", (ClaimsPrincipal user, ActorResolver actorResolver,
            FreeFormService svc, CancellationToken ct)
            => svc.ListAsync(actorResolver.BuildUstd(user).AllAccess, ct));
        group.MapPost("/free-forms", (SaveControlNumberRangeRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, FreeFormService svc, CancellationToken ct)
            => svc.CreateAsync(dto, actorResolver.BuildUstd(user), ct));
        group.MapPut("/free-forms/{id:guid}", (Guid id, SaveControlNumberRangeRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, FreeFormService svc, CancellationToken ct)
            => svc.UpdateAsync(id, dto, actorResolver.BuildUstd(user), ct));

        group.MapGet("/fiscal-device/pending", (Guid branchId, FiscalDeviceService svc, CancellationToken ct)
            => svc.ListPendingAsync(branchId, ct)).RequirePermission(Access.Sell); // el cliente de la caja hace polling
        group.MapGet("/fiscal-device/{saleId:guid}/document", (Guid saleId, FiscalDeviceService svc, CancellationToken ct)
            => svc.GetDocumentAsync(saleId, ct)).RequirePermission(Access.Sell);
        group.MapPost("/fiscal-device/{saleId:guid}/confirm", (Guid saleId, ConfirmFiscalDeviceRequest request,
            FiscalDeviceService svc, CancellationToken ct) => svc.ConfirmAsync(saleId, request, ct))
            .RequirePermission(Access.Sell);
        group.MapPost("/fiscal-device/{saleId:guid}/fail", (Guid saleId, FailFiscalDeviceRequest dto,
            FiscalDeviceService svc, CancellationToken ct) => svc.FailAsync(saleId, dto, ct))
            .RequirePermission(Access.Sell);

        // Ciclo de venta POS / cajeros / cierre de día (SERVICE_CONTRACT_RETAIL_01 §16, §36).
        group.MapGet("/pos/context", (Guid? branchId, ClaimsPrincipal user, ActorResolver actorResolver,
            CashService svc, CancellationToken ct)
            => svc.GetPosContextAsync(actorResolver.Build(user), branchId, ct)).RequirePermission(Access.Sell);
        group.MapPost("/pos/device-register", (ChooseDeviceRegisterRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, DeviceRegisterService svc, CancellationToken ct)
            => svc.ChooseAsync(dto, actorResolver.BuildUstd(user), ct)).RequirePermission(Access.Sell);
        group.MapPost("/cash/sessions", (OpenSessionRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            CashService svc, CancellationToken ct)
            => svc.OpenSessionAsync(dto, actorResolver.BuildUstd(user), ct)).RequireSellingLicense();
        // Histórico de turnos (Fase 4).
        group.MapGet("/cash/sessions", (int? limit, ClaimsPrincipal user, ActorResolver actorResolver,
            CashService svc, CancellationToken ct)
            => svc.ListSessionsAsync(actorResolver.BuildUstd(user), limit, ct));
        group.MapPost("/cash/sessions/{id:guid}/movements", (Guid id, CashMovementRequest dto,
            ClaimsPrincipal user, ActorResolver actorResolver, CashService svc, CancellationToken ct)
            => svc.AddMovementAsync(id, dto, actorResolver.BuildUstd(user), ct));
        group.MapPost("/cash/sessions/{id:guid}/drawer", (Guid id, OpenDrawerRequest dto,
            ClaimsPrincipal user, ActorResolver actorResolver, CashService svc, CancellationToken ct)
            => svc.OpenDrawerAsync(id, dto, actorResolver.BuildUstd(user), ct));
        group.MapGet("/cash/sessions/{id:guid}/movements", (Guid id, ClaimsPrincipal user,
            ActorResolver actorResolver, CashService svc, CancellationToken ct)
            => svc.GetMovementsAsync(id, actorResolver.BuildUstd(user), ct));
        group.MapGet("/cash/concepts", (ClaimsPrincipal user, ActorResolver actorResolver,
            CashService svc, CancellationToken ct)
            => svc.ListConceptsAsync(actorResolver.BuildUstd(user).AllAccess, onlyActive: true, ct));
        // Catálogo completo (activos e inactivos) para la administración.
        group.MapGet("/cash/concepts/all", (ClaimsPrincipal user, ActorResolver actorResolver,
            CashService svc, CancellationToken ct)
            => svc.ListConceptsAsync(actorResolver.BuildUstd(user).AllAccess, onlyActive: false, ct));
        group.MapPost("/cash/concepts", (SaveCashConceptRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, CashService svc, CancellationToken ct)
            => svc.SaveConceptAsync(null, dto, actorResolver.BuildUstd(user), ct));
        group.MapPut("/cash/concepts/{id:guid}", (Guid id, SaveCashConceptRequest dto,
            ClaimsPrincipal user, ActorResolver actorResolver, CashService svc, CancellationToken ct)
            => svc.SaveConceptAsync(id, dto, actorResolver.BuildUstd(user), ct));
        group.MapPost("/cash/sessions/{id:guid}/movements/{movementId:guid}/void",
            (Guid id, Guid movementId, VoidCashMovementRequest dto, ClaimsPrincipal user,
             ActorResolver actorResolver, CashService svc, CancellationToken ct)
            => svc.VoidMovementAsync(id, movementId, dto, actorResolver.BuildUstd(user), ct));
        group.MapGet("/cash/registers/status", (ClaimsPrincipal user, ActorResolver actorResolver,
            CashService svc, CancellationToken ct)
            => svc.GetRegisterStatusesAsync(actorResolver.Build(user), ct));

        // Búsqueda/reapertura de cierres (Fase F): filtro por fecha, empresa/sucursal y estado.
        group.MapGet("/cash/sessions/search", (DateOnly? from, DateOnly? to, Guid? branchId, bool? hasDifference,
            bool? descuadre, string? responsible, int? limit, Guid? registerId, ClaimsPrincipal user,
            ActorResolver actorResolver, CashService svc, CancellationToken ct)
            => svc.SearchSessionsAsync(from, to, branchId, hasDifference, descuadre, responsible, limit,
                registerId, actorResolver.BuildUstd(user), ct));
        group.MapGet("/cash/sessions/{id:guid}/report", (Guid id, ClaimsPrincipal user, ActorResolver actorResolver,
            CashService svc, CancellationToken ct) => svc.GetReportAsync(id, actorResolver.BuildUstd(user), ct));
        group.MapPost("/cash/sessions/{id:guid}/close", (Guid id, CloseSessionRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, CashService svc, CancellationToken ct)
            => svc.CloseSessionAsync(id, dto, actorResolver.BuildUstd(user), ct));
        group.MapGet("/cash/sessions/{id:guid}/print", (Guid id, ClaimsPrincipal user, ActorResolver actorResolver,
            PrintService svc, CancellationToken ct) => svc.GetCashReportPrintAsync(id, actorResolver.BuildUstd(user), ct)); // doc impresión §22.8
        group.MapGet("/cash/sessions/{id:guid}/count/print", (Guid id, ClaimsPrincipal user, ActorResolver actorResolver,
            PrintService svc, CancellationToken ct) => svc.GetTurnCountPrintAsync(id, actorResolver.BuildUstd(user), ct));

        // Punto de venta: número en vivo, borradores/cobro, ventas (§7.1/§7.2/§36 orden OPCIONES FINALES).
        group.MapGet("/pos/next-number", (Guid registerId, bool? preview, bool? consume,
            ClaimsPrincipal user, ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => svc.GetNextNumberAsync(actorResolver.BuildUstd(user), registerId, preview == true, consume == true, ct));
        group.MapPost("/pos/draft", (Guid registerId, ClaimsPrincipal user, ActorResolver actorResolver,
            PosService svc, CancellationToken ct) => svc.CreateDraftAsync(actorResolver.BuildUstd(user), registerId, ct)).RequireSellingLicense();
        group.MapPost("/pos/draft/{id:guid}/items", (Guid id, AddItemRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => svc.AddItemAsync(actorResolver.BuildUstd(user), id, dto, ct)).RequireSellingLicense();
        group.MapPatch("/pos/draft/{id:guid}/lines/{lineId:guid}", (Guid id, Guid lineId, UpdateLineRequest dto,
            ClaimsPrincipal user, ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => svc.UpdateLineAsync(actorResolver.BuildUstd(user), id, lineId, dto, ct));
        group.MapDelete("/pos/draft/{id:guid}/lines/{lineId:guid}", (Guid id, Guid lineId, Guid? registerId,
            ClaimsPrincipal user, ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => svc.RemoveLineAsync(actorResolver.BuildUstd(user), id, lineId, registerId, ct));
        group.MapPut("/pos/draft/{id:guid}/discount", (Guid id, TotalDiscountRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => svc.ApplyTotalDiscountAsync(actorResolver.BuildUstd(user), id, dto, ct));
        group.MapPut("/pos/draft/{id:guid}/coupon", (Guid id, ApplyCouponRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => svc.ApplyCouponAsync(actorResolver.BuildUstd(user), id, dto, ct));

        // Descuentos / promociones: reglas datos-dirigidas.
        group.MapGet("/promotions/rules", (RestaurantAdminService svc, CancellationToken ct)
            => svc.ListRulesAsync(ct)).RequirePermission(Access.Reference);
        group.MapPost("/promotions/rules", (SavePriceRuleRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, RestaurantAdminService svc, CancellationToken ct)
            => svc.SaveRuleAsync(null, dto, actorResolver.BuildUstd(user), ct));
        group.MapPut("/promotions/rules/{id:guid}", (Guid id, SavePriceRuleRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, RestaurantAdminService svc, CancellationToken ct)
            => svc.SaveRuleAsync(id, dto, actorResolver.BuildUstd(user), ct));

        // Descuentos / cupones (Fase B).
        group.MapGet("/promotions/coupons", (ClaimsPrincipal user, ActorResolver actorResolver,
            CouponService svc, CancellationToken ct)
            => svc.ListCouponsAsync(actorResolver.BuildUstd(user).AllAccess, ct));
        group.MapPost("/promotions/coupons", (SaveCouponRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, CouponService svc, CancellationToken ct)
            => svc.SaveCouponAsync(null, dto, actorResolver.BuildUstd(user), ct));
        group.MapPut("/promotions/coupons/{id:guid}", (Guid id, SaveCouponRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, CouponService svc, CancellationToken ct)
            => svc.SaveCouponAsync(id, dto, actorResolver.BuildUstd(user), ct));

        // Vendedores y venta en moneda extranjera (SERVICE_CONTRACT_RETAIL_01 §16.5/§16.6).
        group.MapGet("/sellers", (ClaimsPrincipal user, ActorResolver actorResolver,
            SellerService svc, CancellationToken ct)
            => svc.ListAsync(actorResolver.BuildUstd(user).AllAccess, ct));
        group.MapPost("/sellers", (SaveSellerRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            SellerService svc, CancellationToken ct)
            => svc.SaveAsync(null, dto, actorResolver.BuildUstd(user), ct));
        group.MapPut("/sellers/{id:guid}", (Guid id, SaveSellerRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, SellerService svc, CancellationToken ct)
            => svc.SaveAsync(id, dto, actorResolver.BuildUstd(user), ct));
        group.MapGet("/sellers/goals", (int year, int month, ClaimsPrincipal user, ActorResolver actorResolver,
            SellerService svc, CancellationToken ct)
            => svc.GetGoalsAsync(year, month, actorResolver.BuildUstd(user).AllAccess, ct));
        group.MapPut("/sellers/goals", (SaveSellerGoalsRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            SellerService svc, CancellationToken ct)
            => svc.SaveGoalsAsync(dto, actorResolver.BuildUstd(user), ct));

        group.MapGet("/currencies", (ClaimsPrincipal user, ActorResolver actorResolver,
            ExchangeRateService svc, CancellationToken ct)
            => svc.GetOverviewAsync(actorResolver.BuildUstd(user).AllAccess, ct));
        group.MapPost("/currencies", (SaveCurrencyRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            ExchangeRateService svc, CancellationToken ct)
            => svc.SaveCurrencyAsync(null, dto, actorResolver.BuildUstd(user), ct));
        group.MapPut("/currencies/{id:guid}", (Guid id, SaveCurrencyRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, ExchangeRateService svc, CancellationToken ct)
            => svc.SaveCurrencyAsync(id, dto, actorResolver.BuildUstd(user), ct));
        group.MapPut("/currencies/settings", (CurrencySettingsDto dto, ClaimsPrincipal user, ActorResolver actorResolver,
            ExchangeRateService svc, CancellationToken ct)
            => svc.SaveSettingsAsync(dto, actorResolver.BuildUstd(user), ct));
        group.MapPost("/currencies/rate-types", (SaveExchangeRateTypeRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, ExchangeRateService svc, CancellationToken ct)
            => svc.CreateRateTypeAsync(dto, actorResolver.BuildUstd(user), ct));
        group.MapPut("/currencies/rate-types/{id:guid}", (Guid id, SaveExchangeRateTypeRequest dto,
            ClaimsPrincipal user, ActorResolver actorResolver, ExchangeRateService svc, CancellationToken ct)
            => svc.UpdateRateTypeAsync(id, dto, actorResolver.BuildUstd(user), ct));
        group.MapPost("/currencies/rates", (SetExchangeRateRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, ExchangeRateService svc, CancellationToken ct)
            => svc.SetRateAsync(dto, actorResolver.BuildUstd(user), ct));
        group.MapGet("/currencies/rate-types/{id:guid}/history", (Guid id, ClaimsPrincipal user,
            ActorResolver actorResolver, ExchangeRateService svc, CancellationToken ct)
            => svc.GetHistoryAsync(id, actorResolver.BuildUstd(user).AllAccess, ct));
        group.MapPost("/currencies/proposals/{id:guid}/apply", (Guid id, ClaimsPrincipal user,
            ActorResolver actorResolver, ExchangeRateService svc, CancellationToken ct)
            => svc.ApplyProposalAsync(id, actorResolver.BuildUstd(user), ct));
        group.MapPost("/currencies/proposals/{id:guid}/ignore", (Guid id, ClaimsPrincipal user,
            ActorResolver actorResolver, ExchangeRateService svc, CancellationToken ct)
            => svc.IgnoreProposalAsync(id, actorResolver.BuildUstd(user), ct));
        group.MapGet("/pos/rates", (ClaimsPrincipal user, ActorResolver actorResolver,
            ExchangeRateService svc, CancellationToken ct)
            => svc.GetPosRatesAsync(actorResolver.BuildUstd(user).BranchId, ct));
        group.MapGet("/pos/sellers", (Guid? branchId, ClaimsPrincipal user, ActorResolver actorResolver,
            SellerService svc, CancellationToken ct)
            => svc.GetPosSellersAsync(actorResolver.BuildUstd(user), branchId, ct));
        group.MapPut("/pos/draft/{id:guid}/customer", (Guid id, SetCustomerRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => svc.SetCustomerAsync(actorResolver.BuildUstd(user), id, dto, ct));
        group.MapPut("/pos/draft/{id:guid}/price-list", (Guid id, SetPriceListRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => svc.SetPriceListAsync(actorResolver.BuildUstd(user), id, dto, ct));
        group.MapGet("/pos/price-lists", (Guid? branchId, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => svc.ListPriceListsAsync(actorResolver.BuildUstd(user), branchId, ct));
        group.MapGet("/pos/draft/{id:guid}/lines/{lineId:guid}/list-prices", (Guid id, Guid lineId,
            ClaimsPrincipal user, ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => svc.GetListPricesAsync(actorResolver.BuildUstd(user), id, lineId, ct));
        group.MapPost("/pos/draft/{id:guid}/hold", (Guid id, HoldRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => svc.HoldAsync(actorResolver.BuildUstd(user), id, dto, ct));
        group.MapDelete("/pos/draft/{id:guid}", (Guid id, Guid? registerId, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => svc.DiscardAsync(actorResolver.BuildUstd(user), id, registerId, ct));
        // Requiere cupo: clona una venta Retenida como Draft propio en SU caja (cola de públicos).
        group.MapPost("/pos/draft/{id:guid}/take", (Guid id, Guid registerId, Guid? sessionId,
            ClaimsPrincipal user, ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => svc.TakeHeldAsync(actorResolver.BuildUstd(user), id, registerId, sessionId, ct)).RequireSellingLicense();
        group.MapGet("/cash/sessions/{id:guid}/open-drafts", (Guid id, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => svc.ListOpenDraftsAsync(id, actorResolver.BuildUstd(user), ct));
        group.MapGet("/pos/held", (ClaimsPrincipal user, ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => svc.ListHeldAsync(actorResolver.BuildUstd(user), ct));
        // Resume requiere cupo (levanta una retenida para cobrarla, §16.1).
        group.MapPost("/pos/held/{id:guid}/resume", (Guid id, Guid registerId, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => svc.ResumeAsync(actorResolver.BuildUstd(user), id, registerId, ct)).RequireSellingLicense();
        group.MapPost("/pos/draft/{id:guid}/checkout", async (Guid id, CheckoutRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, FiscalService fiscal, DigitalPrinterService digitalPrinter,
            CancellationToken ct) =>
        {
            var auth = actorResolver.BuildUstd(user);
            var sale = await svc.CheckoutAsync(auth, id, dto, ct);
            // Best-effort: las notas de venta no tributarias y una licencia que no incluye
            // impresora fiscal no participan del flujo fiscal.
            try
            {
                if (sale.Kind != EDocKind.NonTaxable)
                {
                    await fiscal.BeginDeviceRoutingAsync(auth, sale.Id, ct);
                }
            }
            catch (LicenseFeatureBlockedException)
            {
                // Sin cupo de impresora fiscal la venta cierra sin cadena fiscal.
            }

            // La impresora digital corre en paralelo y no depende de la licencia de impresora fiscal.
            _ = sale.Status == SaleStatus.Confirmed
                ? digitalPrinter.NotifyClientAsync(auth.TenantId, ct)
                : digitalPrinter.EnqueueAndNotifyAsync(sale.Id, ct);
            return sale;
        }).RequireSellingLicense();

        // Apertura manual del cajón de dinero (Fase 5 §16.1); auditada por el servicio.
        group.MapPost("/pos/drawer", (OpenDrawerRequest dto, ClaimsPrincipal user,
            ActorResolver actorResolver, PosService svc, CancellationToken ct)
            => svc.OpenDrawerAsync(dto, actorResolver.BuildUstd(user), ct));

        // Historial/reimpresión de ventas (Fase 4 §16.1): lista liviana y detalle bajo demanda.
        group.MapGet("/sales", (DateOnly? from, DateOnly? to, string? search, int? page, int? pageSize,
            SaleType? type, bool? posted, EDocKind? eDocKind, Guid? registerId, string? sequencePrefix,
            Guid? sellerId, Guid? customerId, ClaimsPrincipal user, ActorResolver actorResolver,
            PosService svc, CancellationToken ct)
            => svc.ListSalesAsync(from, to, search, page ?? 1, pageSize ?? 0,
                type, posted, eDocKind, registerId, sequencePrefix, sellerId, customerId,
                actorResolver.BuildUstd(user), ct)).RequirePermission(Access.SalesRead);
        group.MapGet("/sales/{id:guid}", async (Guid id, ClaimsPrincipal user, ActorResolver actorResolver,
            PosService svc, CancellationToken ct)
            => svc.IsSaleVisibleToCaller(id, actorResolver.BuildUstd(user))
                ? await svc.GetSaleAsync(id, ct) : null).RequirePermission(Access.SalesRead);
        group.MapGet("/sales/number/{number}", (string number, PosService svc, CancellationToken ct)
            => svc.FindSaleByNumberAsync(number, ct)).RequirePermission(Access.SalesRead);
        group.MapPost("/sales/returns", (ReturnRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            PosService svc, FiscalService fiscal, DigitalPrinterService digitalPrinter, CancellationToken ct) =>
        {
            var auth = actorResolver.BuildUstd(user);
            return svc.CreateReturnAsync(dto, auth, ct)
                .ContinueWith(t =>
                {
                    var credit = t.Result;
                    var queueReturn = async () =>
                    {
                        try
                        {
                            if (credit.Kind != EDocKind.NonTaxable)
                            {
                                await fiscal.BeginDeviceRoutingAsync(auth, credit.Id, CancellationToken.None);
                            }
                        }
                        catch (LicenseFeatureBlockedException)
                        {
                            // La venta original quedó cerrada sin documento fiscal; también
                            // su nota de crédito queda solo documentada.
                        }
                        await digitalPrinter.EnqueueAndNotifyAsync(credit.Id, CancellationToken.None);
                    };
                    return queueReturn().ContinueWith(_ => credit, CancellationToken.None);
                }, ct).Unwrap();
        });
        group.MapGet("/sales/{id:guid}/print", (Guid id, bool? reprint, Guid? correlationId,
            ClaimsPrincipal user, ActorResolver actorResolver, PosService posSvc, PrintService printSvc, CancellationToken ct)
            => posSvc.IsSaleVisibleToCaller(id, actorResolver.BuildUstd(user))
                ? printSvc.GetSalePrintAsync(id, reprint == true, correlationId, ct) : Task.FromResult<Lanverex.Contracts.PrintDocumentDto?>(null))
            .RequirePermission(Access.SalesRead);

        // Reportes: series diarias y comparativos (§8.2). El scoping vive en el servicio.
        group.MapGet("/reports/sales", (DateOnly from, DateOnly to, SalesGrouping? groupBy,
            Guid? sellerId, Guid? customerId, Guid? branchId, ClaimsPrincipal user, ActorResolver actorResolver,
            ReportService svc, CancellationToken ct)
            => svc.GetSalesReportAsync(from, to, groupBy ?? SalesGrouping.Day, sellerId, customerId, branchId,
                actorResolver.BuildUstd(user), ct));
        group.MapGet("/reports/taxes", (DateOnly from, DateOnly to, bool? includeInactive,
            ClaimsPrincipal user, ActorResolver actorResolver, ReportService svc, CancellationToken ct)
            => svc.GetTaxReportAsync(from, to, includeInactive == true, actorResolver.BuildUstd(user), ct));
        group.MapGet("/reports/dashboard", (ClaimsPrincipal user, ActorResolver actorResolver,
            ReportService svc, CancellationToken ct)
            => svc.GetDashboardAsync(actorResolver.Build(user), ct));
        // Reportes de productos/inventario (§4/§39.9).
        group.MapGet("/reports/best-sellers", (DateOnly from, DateOnly to, int? topN, Guid? categoryId,
            Guid? branchId, Guid? customerId, ClaimsPrincipal user, ActorResolver actorResolver,
            ProductReportService svc, CancellationToken ct) => svc.BestSellersAsync(from, to, topN, categoryId, branchId, customerId, actorResolver.BuildUstd(user), ct));
        group.MapGet("/reports/profit", (DateOnly from, DateOnly to, Guid? categoryId,
            Guid? branchId, Guid? customerId, ClaimsPrincipal user, ActorResolver actorResolver,
            ProductReportService svc, CancellationToken ct) => svc.ProfitAsync(from, to, categoryId, branchId, customerId, actorResolver.BuildUstd(user), ct));
        group.MapGet("/reports/no-rotation", (int? days, ClaimsPrincipal user, ActorResolver actorResolver,
            ProductReportService svc, CancellationToken ct) => svc.NoRotationAsync(days, actorResolver.BuildUstd(user), ct));
        group.MapGet("/reports/dish-cost", (DateOnly from, DateOnly to, ClaimsPrincipal user,
            ActorResolver actorResolver, ProductReportService svc, CancellationToken ct) => svc.DishCostAsync(from, to, actorResolver.BuildUstd(user), ct));
        group.MapGet("/reports/liquor", (DateOnly from, DateOnly to, ClaimsPrincipal user,
            ActorResolver actorResolver, ProductReportService svc, CancellationToken ct) => svc.LiquorAsync(from, to, actorResolver.BuildUstd(user), ct));
        group.MapGet("/reports/kitchen-times", (DateOnly from, DateOnly to, ClaimsPrincipal user,
            ActorResolver actorResolver, ProductReportService svc, CancellationToken ct) => svc.KitchenTimesAsync(from, to, actorResolver.BuildUstd(user), ct));
        group.MapGet("/products/{id:guid}/recipe-cost", (Guid id, ClaimsPrincipal user, ActorResolver actorResolver,
            ProductReportService svc, CancellationToken ct) => svc.RecipeCostAsync(id, actorResolver.BuildUstd(user), ct));

        // Exportación descargable (PDF en A4 / XLSX) de los reportes y su vista previa (§8.4).
        group.MapPost("/reports/export", (ExportRequest dto, ClaimsPrincipal user, ActorResolver actorResolver,
            ReportService svc, CancellationToken ct)
            => svc.ExportAsync(dto, actorResolver.Build(user), ct)).RequirePermission(Access.Export);

        // Configuración empresarial (§5.1).
        group.MapGet("/settings/business", (SettingsService svc, CancellationToken ct)
            => svc.GetBusinessAsync(ct)).RequirePermission(Access.Reference);
        group.MapPut("/settings/business", (BusinessSettingsDto dto, ClaimsPrincipal user, ActorResolver actorResolver,
            SettingsService svc, CancellationToken ct)
            => svc.SaveBusinessAsync(dto, actorResolver.BuildUstd(user), ct));

        return app;
    }
}
