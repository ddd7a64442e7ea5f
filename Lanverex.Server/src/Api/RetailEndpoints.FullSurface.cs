/*
 * Registers the authenticated retail HTTP API under a single "/api" route group and returns the
 * same builder so startup can keep chaining mappings. Each handler is a thin lambda. The framework
 * binds route, query and body values and injects the services; most handlers also turn the
 * caller's ClaimsPrincipal into an actor with ActorResolver.Resolve and forward everything to one
 * service call, whose return value becomes the JSON body. Create and update share one service
 * method per resource: POST passes null as the id and PUT passes the route id. Checkout and
 * returns run a document-emission step after the sale is stored, and the receipt route emits a
 * digital copy only the first time.
 */
using System.Runtime.CompilerServices;
using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Components;
using Lanverex.Application.Fiscal;
using Lanverex.Contracts;
using Lanverex.Application.Platform;
using Lanverex.Application.Retail;
using Lanverex.Application.Restaurant;
using Lanverex.Infrastructure;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

/// <summary>
/// Retail REST surface (catalog, POS, inventory, sales). Siempre corre sobre el DB de la party
/// autenticada (JWT multi-tenant) — sin cabecera ni single-owner. El actor del cliente
/// autenticado se resuelve a FK de users (auto-provision user+membership por email).
/// </summary>
public static partial class RetailEndpoints
{
    /// <summary>
    /// Every route hangs off the group g, so it shares the "/api" prefix and the group's
    /// authorization and antiforgery settings. The method adds no state of its own and hands back
    /// app unchanged, which lets the caller chain more mappings.
    /// </summary>
    public static IEndpointRouteBuilder MapRetailEndpoints(this IEndpointRouteBuilder app)
    {
        // RequireAuthorization() with no policy puts the default policy on every endpoint below.
        // The policies added later, such as AnySession or Admin, stack on top of it, so a request
        // must satisfy the default policy and the endpoint's own policy.
        var g = app.MapGroup("/api")
            .RequireAuthorization()
            .DisableAntiforgery(); // API WASM con JWT Bearer (no cookie auth): sin uso de antiforgery.

        // ====================== Impuestos ======================
        // -------- Retenciones nómina (empleados) ---------------------------------
        var retention = g.MapGroup("/settings/retention").RequireAuthorization(AppPolicies.AnySession);
        // The read passes no actor to the service. The handler applies no per-user filter of its
        // own, and the list depends only on the request's scope and the service.
        retention.MapGet("", async (TaxSettingsService s, CancellationToken ct) => await s.ListRetentionCatalogAsync(ct))
            .Produces<IReadOnlyList<RetentionDto>>().WithTags("Settings");
        // A POST hands null as the id, which the shared upsert treats as a create; the PUT below
        // hands the route id for an update. Writes in this group need only AnySession, whereas the
        // "/settings/taxes" PUT further down needs Admin.
        retention.MapPost("", async (SaveRetentionRequest req, ClaimsPrincipal c, ActorResolver a, TaxSettingsService s, CancellationToken ct) =>
            await s.UpsertRetentionAsync(null, req, a.Resolve(c), ct)).Produces<RetentionDto>().WithTags("Settings");
        // The {id:guid} constraint means a segment that is not a Guid, such as "abc", matches no
        // route at all. The client therefore gets 404 and never reaches the handler with a bad id.
        retention.MapPut("{id:guid}", async (Guid id, SaveRetentionRequest req, ClaimsPrincipal c, ActorResolver a, TaxSettingsService s, CancellationToken ct) =>
            await s.UpsertRetentionAsync(id, req, a.Resolve(c), ct)).Produces<RetentionDto>().WithTags("Settings");

        // -------- Tasas de impuesto ----------------------------------------------
        var taxrates = g.MapGroup("/taxrates").RequireAuthorization(AppPolicies.AnySession);
        // Like the retention list, this read takes no ClaimsPrincipal, so no actor reaches
        // ListTaxRatesAsync.
        taxrates.MapGet("", async (CatalogService s, CancellationToken ct) => await s.ListTaxRatesAsync(ct))
            .Produces<IReadOnlyList<TaxRateDto>>().WithTags("Catalog");
        // Create and update of tax rates go through UpsertTaxRateAsync, null for new and the route
        // id for existing. Any validation of rates therefore sits in one place for both verbs.
        taxrates.MapPost("", async (SaveTaxRateRequest req, ClaimsPrincipal c, ActorResolver a, CatalogService s, CancellationToken ct) =>
            await s.UpsertTaxRateAsync(null, req, a.Resolve(c), ct)).Produces<TaxRateDto>().WithTags("Catalog");
        taxrates.MapPut("{id:guid}", async (Guid id, SaveTaxRateRequest req, ClaimsPrincipal c, ActorResolver a, CatalogService s, CancellationToken ct) =>
            await s.UpsertTaxRateAsync(id, req, a.Resolve(c), ct)).Produces<TaxRateDto>().WithTags("Catalog");

        // -------- Impuestos por defecto (empresa) --------------------------------
        g.MapGet("/settings/taxes", async (TaxSettingsService s, CancellationToken ct) => await s.GetTaxesAsync(ct))
            .RequireAuthorization(AppPolicies.AnySession).Produces<PartySettingsDto>().WithTags("Settings");
        // This PUT replaces the group-level choice with Admin, while the GET just above accepts
        // AnySession. Any session can read the company tax settings, but only an Admin can
        // overwrite them with the whole DTO from the body.
        g.MapPut("/settings/taxes", async (PartySettingsDto d, ClaimsPrincipal c, ActorResolver a, TaxSettingsService s, CancellationToken ct) =>
            await s.SaveTaxesAsync(d, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.Admin).Produces<PartySettingsDto>().WithTags("Settings");
        // The tax defaults follow the same split as "/settings/taxes": an AnySession read here and
        // an Admin-only write below.
        g.MapGet("/settings/tax-defaults", async (TaxSettingsService s, CancellationToken ct) => await s.GetTaxDefaultsAsync(ct))
            .RequireAuthorization(AppPolicies.AnySession).Produces<TaxDefaultsDto>().WithTags("Settings");
        // The body DTO type is also the response type, so a client can send back what it read and
        // receive the stored result.
        g.MapPut("/settings/tax-defaults", async (TaxDefaultsDto d, ClaimsPrincipal c, ActorResolver a, TaxSettingsService s, CancellationToken ct) =>
            await s.SaveTaxDefaultsAsync(d, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.Admin).Produces<TaxDefaultsDto>().WithTags("Settings");

        // ====================== Catálogo ======================
        // -------- Categorías ------------------------------------------------------
        var cats = g.MapGroup("/categories").RequireAuthorization(AppPolicies.AnySession);
        // Categories sit under their own group with AnySession, so all three handlers inherit that
        // policy without repeating it.
        cats.MapGet("", async (CatalogService s, CancellationToken ct) => await s.ListCategoriesAsync(ct))
            .Produces<IReadOnlyList<CategoryDto>>().WithTags("Catalog");
        // The null id marks a create for UpsertCategoryAsync, and the PUT below supplies the
        // existing id.
        cats.MapPost("", async (SaveCategoryRequest req, ClaimsPrincipal c, ActorResolver a, CatalogService s, CancellationToken ct) =>
            await s.UpsertCategoryAsync(null, req, a.Resolve(c), ct)).Produces<CategoryDto>().WithTags("Catalog");
        cats.MapPut("{id:guid}", async (Guid id, SaveCategoryRequest req, ClaimsPrincipal c, ActorResolver a, CatalogService s, CancellationToken ct) =>
            await s.UpsertCategoryAsync(id, req, a.Resolve(c), ct)).Produces<CategoryDto>().WithTags("Catalog");

        // -------- Productos -------------------------------------------------------
        var products = g.MapGroup("/products").RequireAuthorization(AppPolicies.AnySession);
        // The search hands the whole ProductQuery and the actor to the service, and paging is done
        // there. The response is a PagedResult, not a bare list.
        products.MapGet("", async (ProductQuery query, ClaimsPrincipal c, ActorResolver a, CatalogService s, CancellationToken ct) =>
            await s.SearchProductsAsync(query, a.Resolve(c), ct)).Produces<PagedResult<ProductDto>>().WithTags("Catalog");
        // The route id is constrained to a Guid, which keeps it from overlapping with the
        // "/export" and "/import" paths under the same group.
        products.MapGet("{id:guid}", async (Guid id, ClaimsPrincipal c, ActorResolver a, CatalogService s, CancellationToken ct) =>
            await s.GetProductAsync(id, a.Resolve(c), ct)).Produces<ProductDto>().WithTags("Catalog");
        // Products follow the shared upsert pattern: POST with null creates and PUT with the route
        // id updates.
        products.MapPost("", async (SaveProductRequest req, ClaimsPrincipal c, ActorResolver a, CatalogService s, CancellationToken ct) =>
            await s.UpsertProductAsync(null, req, a.Resolve(c), ct)).Produces<ProductDto>().WithTags("Catalog");
        products.MapPut("{id:guid}", async (Guid id, SaveProductRequest req, ClaimsPrincipal c, ActorResolver a, CatalogService s, CancellationToken ct) =>
            await s.UpsertProductAsync(id, req, a.Resolve(c), ct)).Produces<ProductDto>().WithTags("Catalog");
        // "/export" is a literal segment, while the sibling "{id:guid}" route needs a Guid. A GET
        // to "/api/products/export" can only match this handler.
        products.MapGet("/export", async (string? format, ClaimsPrincipal c, ActorResolver a, CatalogService s, CancellationToken ct) =>
        {
            // The service receives format exactly as given, null included, and returns both the
            // file content and the download name. The content type, however, is decided on the
            // next line.
            var (content, name) = await s.ExportProductsAsync(format, a.Resolve(c), ct);
            // Only "xlsx" in any letter case, such as "XLSX", selects the spreadsheet content
            // type. A null format, "csv" or any other value falls to text/csv. If the service
            // gains a new format, this comparison must be kept in step or the header will say
            // text/csv.
            var isXlsx = string.Equals(format, "xlsx", StringComparison.OrdinalIgnoreCase);
            // Passing name as the download name makes the framework send the content as a file
            // attachment with that file name.
            return Results.File(content,
                isXlsx ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" : "text/csv", name);
        }).Produces(StatusCodes.Status200OK).WithTags("Catalog");
        // The IFormFile is bound from a multipart form upload. The endpoint returns the service's
        // ImportResultDto as JSON rather than a file.
        products.MapPost("/import", async (IFormFile file, ClaimsPrincipal c, ActorResolver a, CatalogService s, CancellationToken ct) =>
        {
            // await using closes the upload stream when the lambda exits. ImportProductsAsync must
            // finish reading the stream before it returns, because anything that keeps the stream
            // for later would find it closed.
            await using var stream = file.OpenReadStream();
            // The client-supplied FileName is passed through unchanged, alongside the stream and
            // the actor.
            return await s.ImportProductsAsync(stream, file.FileName, a.Resolve(c), ct);
        }).DisableAntiforgery()
            .Produces<ImportResultDto>().WithTags("Catalog");
        // Every filter is optional and passed through as is, including a null take. Unlike most
        // lists here, this handler applies no default and resolves no actor.
        g.MapGet("/pos/products/search", async (string? q, int? take, Guid? categoryId, string? sku, Guid? warehouseId, CatalogService s, CancellationToken ct) =>
            await s.PosSearchAsync(q, take, categoryId, sku, warehouseId, ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<IReadOnlyList<PosProductDto>>().WithTags("Catalog");
        // No route constraint applies, so any non-empty segment, such as a barcode, is admitted.
        // The value reaches the service as the raw string, not as a parsed Guid.
        g.MapGet("/pos/products/{id}/stock", async (string id, Guid? warehouseId, CatalogService s, CancellationToken ct) =>
            await s.PosStockByBarcodeAsync(id, warehouseId, ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<IReadOnlyList<PosProductDto>>().WithTags("Catalog");
        // The bestseller call fixes take at 18 and days at 30, so the client can only choose the
        // price list. Changing either number changes what every POS shows.
        g.MapGet("/pos/products/bestsellers", async (Guid? priceListId, CatalogService s, CancellationToken ct) =>
            await s.PosBestSellersAsync(priceListId, take: 18, days: 30, ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<IReadOnlyList<PosProductDto>>().WithTags("Catalog");

        // ====================== Inventario ======================
        g.MapGet("/inventory/stock", async (string? q, bool? onlyLow, int? page, int? pageSize, ClaimsPrincipal c, ActorResolver a, InventoryService s, CancellationToken ct) =>
            await s.ListStockAsync(q, onlyLow, page ?? 1, pageSize ?? 50, a.Resolve(c), ct))
            .RequireAuthorization(AppPolicies.AnySession).Produces<PagedResult<StockDto>>().WithTags("Inventory");
        // warehouseId is optional; a null value reaches GetSummaryAsync as null and is handled by
        // the service.
        g.MapGet("/inventory/summary", async (Guid? warehouseId, ClaimsPrincipal c, ActorResolver a, InventoryService s, CancellationToken ct) =>
            await s.GetSummaryAsync(warehouseId, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<StockSummaryDto>().WithTags("Inventory");

        // POST and GET share the "/inventory/purchase" path, and the HTTP verb decides which
        // handler runs: this one records a purchase from the body.
        g.MapPost("/inventory/purchase", async (PurchaseRequest req, ClaimsPrincipal c, ActorResolver a, InventoryService s, CancellationToken ct) =>
            await s.PurchaseAsync(req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<PurchaseDto>().WithTags("Inventory");
        // take falls back to 50 when absent. from and to are optional DateOnly values parsed from
        // the query string, and supplier is an optional text filter passed through.
        g.MapGet("/inventory/purchase", async (int? take, DateOnly? from, DateOnly? to, string? supplier, ClaimsPrincipal c, ActorResolver a, InventoryService s, CancellationToken ct) =>
            await s.ListPurchasesAsync(take ?? 50, from, to, supplier, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<IReadOnlyList<PurchaseDto>>().WithTags("Inventory");
        // The adjustment request and the actor go straight to AdjustAsync, which returns the
        // stored AdjustmentDto.
        g.MapPost("/inventory/adjust", async (AdjustmentRequest req, ClaimsPrincipal c, ActorResolver a, InventoryService s, CancellationToken ct) =>
            await s.AdjustAsync(req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<AdjustmentDto>().WithTags("Inventory");
        // A missing take becomes 50, the same default as the purchase list.
        g.MapGet("/inventory/adjustments", async (int? take, ClaimsPrincipal c, ActorResolver a, InventoryService s, CancellationToken ct) =>
            await s.ListAdjustmentsAsync(take ?? 50, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<IReadOnlyList<AdjustmentDto>>().WithTags("Inventory");
        // The older kardex route returns a flat list capped by take, which defaults to 100. The
        // reports route below returns a KardexDto instead.
        g.MapGet("/inventory/kardex/{productId:guid}", async (Guid productId, int? take, ClaimsPrincipal c, ActorResolver a, InventoryService s, CancellationToken ct) =>
            await s.GetKardexLegacyAsync(productId, take ?? 100, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<IReadOnlyList<KardexEntryDto>>().WithTags("Inventory");
        // This kardex takes an optional warehouse and an optional date window, and it has no take
        // limit in the handler.
        g.MapGet("/reports/kardex/{productId:guid}", async (Guid productId, Guid? warehouseId, DateOnly? from, DateOnly? to, ClaimsPrincipal c, ActorResolver a, InventoryService s, CancellationToken ct) =>
            await s.GetKardexAsync(productId, warehouseId, from, to, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<KardexDto>().WithTags("Reports");

        // ====================== Clientes ======================
        g.MapGet("/customers", async (string? q, int? page, int? pageSize, CustomerService s, CancellationToken ct) =>
            await s.SearchAsync(q, page ?? 1, pageSize ?? 20, ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<PagedResult<CustomerDto>>().WithTags("Customers");
        // type and value are non-nullable, so a request missing either fails binding with 400
        // before the handler runs. FiscalService is injected here and passed to the lookup as an
        // argument.
        g.MapGet("/customers/lookup", async (CustomerDocType type, string value, CustomerService s, FiscalService fs, CancellationToken ct) =>
            await s.LookupByDocumentAsync(type, value, fs, ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<CustomerLookupDto>().WithTags("Customers");
        // Customers use the same upsert split: POST with a null id and PUT with the route id.
        g.MapPost("/customers", async (SaveCustomerRequest req, ClaimsPrincipal c, ActorResolver a, CustomerService s, CancellationToken ct) =>
            await s.UpsertAsync(null, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<CustomerDto>().WithTags("Customers");
        // The Guid constraint on {id} keeps this PUT apart from "/customers/import" and
        // "/customers/lookup".
        g.MapPut("/customers/{id:guid}", async (Guid id, SaveCustomerRequest req, ClaimsPrincipal c, ActorResolver a, CustomerService s, CancellationToken ct) =>
            await s.UpsertAsync(id, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<CustomerDto>().WithTags("Customers");
        // Delete returns no body: 204 is sent only once DeleteAsync completes.
        g.MapDelete("/customers/{id:guid}", async (Guid id, ClaimsPrincipal c, ActorResolver a, CustomerService s, CancellationToken ct) =>
        {
            // If DeleteAsync throws, the NoContent line is never reached, and the exception
            // decides the response instead of 204.
            await s.DeleteAsync(id, a.Resolve(c), ct);
            // Results.NoContent matches the Produces(204) metadata declared for this route.
            return Results.NoContent();
        }).RequireAuthorization(AppPolicies.AnySession).Produces(StatusCodes.Status204NoContent).WithTags("Customers");
        // CSV import uses the same stream pattern as the product import. The stream is closed when
        // the lambda exits, so ImportCsvAsync must consume it fully first.
        g.MapPost("/customers/import", async (IFormFile file, ClaimsPrincipal c, ActorResolver a, CustomerService s, CancellationToken ct) =>
        {
            await using var stream = file.OpenReadStream();
            return await s.ImportCsvAsync(stream, file.FileName, a.Resolve(c), ct);
        }).RequireAuthorization(AppPolicies.AnySession).DisableAntiforgery()
            .Produces<ImportResultDto>().WithTags("Customers");

        // ====================== Impresión digital (notas de compra) ======================
        g.MapGet("/settings/digital-printer", async (ClaimsPrincipal c, ActorResolver a, DigitalPrinterService s, CancellationToken ct) =>
            await s.GetSettingsAsync(a.Resolve(c), ct))
            .RequireAuthorization(AppPolicies.Admin).Produces<DigitalPrinterSettingsDto>().WithTags("Settings");
        // The printer settings reads, writes and the test call all require Admin, while listing
        // and marking documents below need only AnySession.
        g.MapPut("/settings/digital-printer", async (SaveDigitalPrinterSettingsRequest req, ClaimsPrincipal c, ActorResolver a, DigitalPrinterService s, CancellationToken ct) =>
            await s.SaveSettingsAsync(req, a.Resolve(c), ct))
            .RequireAuthorization(AppPolicies.Admin).Produces<DigitalPrinterSettingsDto>().WithTags("Settings");
        // The test call takes no body; only the actor reaches TestAsync, and its
        // DigitalPrinterTestDto is returned.
        g.MapPost("/settings/digital-printer/test", async (ClaimsPrincipal c, ActorResolver a, DigitalPrinterService s, CancellationToken ct) =>
            await s.TestAsync(a.Resolve(c), ct))
            .RequireAuthorization(AppPolicies.Admin).Produces<DigitalPrinterTestDto>().WithTags("Settings");
        // pending is optional; a null value is passed as null, so the service decides what an
        // absent filter means.
        g.MapGet("/digital-docs", async (bool? pending, ClaimsPrincipal c, ActorResolver a, DigitalPrinterService s, CancellationToken ct) =>
            await s.ListDocumentsAsync(pending, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<IReadOnlyList<DigitalDocumentDto>>().WithTags("DigitalDocs");
        // Marking a document printed is a POST on the document's Guid, and the updated
        // DigitalDocumentDto comes back.
        g.MapPost("/digital-docs/{id:guid}/printed", async (Guid id, ClaimsPrincipal c, ActorResolver a, DigitalPrinterService s, CancellationToken ct) =>
            await s.MarkPrintedAsync(id, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<DigitalDocumentDto>().WithTags("DigitalDocs");

        // ============== Comprobantes de retención (electronic productive tool) ==============
        g.MapGet("/withholding-vouchers", async (WithholdingVoucherType type, DateOnly from, DateOnly to, ClaimsPrincipal c, ActorResolver a, WithholdingVoucherService s, CancellationToken ct) =>
            await s.ListAsync(type, from, to, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<IReadOnlyList<WithholdingVoucherDto>>().WithTags("Fiscal");
        // The XML is returned as a GeneratedFileDto in the JSON body rather than streamed with
        // Results.File.
        g.MapPost("/withholding-vouchers/{id:guid}/xml", async (Guid id, ClaimsPrincipal c, ActorResolver a, WithholdingVoucherService s, CancellationToken ct) =>
            await s.BuildXmlAsync(id, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<GeneratedFileDto>().WithTags("Fiscal");
        // The zip is built from the same type and date window as the list above. from and to are
        // non-nullable, so both are required query values.
        g.MapPost("/withholding-vouchers/zip", async (WithholdingVoucherType type, DateOnly from, DateOnly to, ClaimsPrincipal c, ActorResolver a, WithholdingVoucherService s, CancellationToken ct) =>
            await s.ZipAsync(type, from, to, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<GeneratedFileDto>().WithTags("Fiscal");

        // ============== Compras libres (electronic productive tool) ==============
        g.MapGet("/free-form/ranges", async (ClaimsPrincipal c, ActorResolver a, FreeFormService s, CancellationToken ct) =>
            await s.ListRangesAsync(a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<IReadOnlyList<ControlNumberRangeDto>>().WithTags("Fiscal");
        // Control-number ranges share one upsert: null for a new range, the route id for an
        // existing one.
        g.MapPost("/free-form/ranges", async (SaveControlNumberRangeRequest req, ClaimsPrincipal c, ActorResolver a, FreeFormService s, CancellationToken ct) =>
            await s.UpsertRangeAsync(null, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<ControlNumberRangeDto>().WithTags("Fiscal");
        // Like the create, the update needs only AnySession.
        g.MapPut("/free-form/ranges/{id:guid}", async (Guid id, SaveControlNumberRangeRequest req, ClaimsPrincipal c, ActorResolver a, FreeFormService s, CancellationToken ct) =>
            await s.UpsertRangeAsync(id, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<ControlNumberRangeDto>().WithTags("Fiscal");

        // ============== Fiscal device polling (offline POS → bridge over LAN) ==============
        g.MapGet("/fiscal-devices/{deviceId:guid}/pending", async (Guid deviceId, FiscalDeviceService s, CancellationToken ct) =>
            await s.ListPendingAsync(deviceId, ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<IReadOnlyList<FiscalDevicePendingDto>>().WithTags("Fiscal");
        // The fiscal-device routes take no ClaimsPrincipal, so the services act on the device or
        // document id alone.
        g.MapGet("/fiscal-devices/documents/{id:guid}", async (Guid id, FiscalDeviceService s, CancellationToken ct) =>
            await s.GetDocumentAsync(id, ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<FiscalDocumentDto>().WithTags("Fiscal");
        // Confirm and fail answer with 204 and no body once the service call finishes.
        g.MapPost("/fiscal-devices/documents/{id:guid}/confirm", async (Guid id, ConfirmFiscalDeviceRequest req, FiscalDeviceService s, CancellationToken ct) =>
        {
            // The request body is handed over as is, and the response stays 204 whatever the
            // service records.
            await s.ConfirmAsync(id, req, ct);
            return Results.NoContent();
        }).RequireAuthorization(AppPolicies.AnySession).Produces(StatusCodes.Status204NoContent).WithTags("Fiscal");
        // Fail mirrors confirm, with its own request type and the same no-body reply.
        g.MapPost("/fiscal-devices/documents/{id:guid}/fail", async (Guid id, FailFiscalDeviceRequest req, FiscalDeviceService s, CancellationToken ct) =>
        {
            // An exception from FailAsync skips the NoContent line and reaches the client instead
            // of 204.
            await s.FailAsync(id, req, ct);
            return Results.NoContent();
        }).RequireAuthorization(AppPolicies.AnySession).Produces(StatusCodes.Status204NoContent).WithTags("Fiscal");

        // ====================== POS (ventas) ======================
        g.MapGet("/pos/context", async (Guid? registerId, ClaimsPrincipal c, ActorResolver a, CashService s, CancellationToken ct) =>
            await s.GetPosContextAsync(a.Resolve(c), registerId, ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<PosContextDto>().WithTags("POS").WithSummary("puntos + sesión + asignación del cajero + bodega por defecto + establecimiento");
        // The chosen register comes back as a RegisterDto. Whether a choice is allowed is up to
        // DeviceRegisterService, which receives the request and the actor.
        g.MapPost("/pos/register/select", async (ChooseDeviceRegisterRequest req, ClaimsPrincipal c, ActorResolver a, DeviceRegisterService s, CancellationToken ct) =>
            await s.ChooseAsync(req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<RegisterDto>().WithTags("POS").WithSummary("el cajero escoge un punto (el cliente no puede inventarlo ni cambiar el asignado)");

        // ====================== Caja (POS) ======================
        g.MapPost("/pos/sessions/open", async (OpenSessionRequest req, ClaimsPrincipal c, ActorResolver a, CashService s, CancellationToken ct) =>
            await s.OpenSessionAsync(req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<CashSessionDto>().WithTags("POS");
        // take defaults to 50 when the query omits it.
        g.MapGet("/pos/sessions", async (int? take, ClaimsPrincipal c, ActorResolver a, CashService s, CancellationToken ct) =>
            await s.ListSessionsAsync(take ?? 50, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<IReadOnlyList<CashSessionDto>>().WithTags("POS");
        // The session id comes from the route and the movement details from the body. Both go to
        // CreateMovementAsync together with the actor.
        g.MapPost("/pos/sessions/{sessionId:guid}/movements", async (Guid sessionId, CashMovementRequest req, ClaimsPrincipal c, ActorResolver a, CashService s, CancellationToken ct) =>
            await s.CreateMovementAsync(sessionId, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<CashMovementDto>().WithTags("POS");
        // This drawer route is scoped to a cash session and goes through CashService. The
        // "/pos/print/open-drawer" route further down goes through PosService without a session
        // id.
        g.MapPost("/pos/sessions/{sessionId:guid}/drawer", async (Guid sessionId, OpenDrawerRequest req, ClaimsPrincipal c, ActorResolver a, CashService s, CancellationToken ct) =>
            await s.OpenDrawerAsync(sessionId, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<Microsoft.AspNetCore.Http.IResult>().WithTags("Hardware").WithSummary("Abre el cajón por el pulso RJ11 del POS térmico (caché local o ESC enviado por el cliente), no-op tolerante si no hay.");
        // The movements of one session come back as a single CashMovementsDto, not a list.
        g.MapGet("/pos/sessions/{sessionId:guid}/movements", async (Guid sessionId, ClaimsPrincipal c, ActorResolver a, CashService s, CancellationToken ct) =>
            await s.ListMovementsAsync(sessionId, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<CashMovementsDto>().WithTags("POS");

        // -------- Conceptos de caja --------
        g.MapGet("/pos/concepts", async (ClaimsPrincipal c, ActorResolver a, CashService s, CancellationToken ct) =>
            await s.ListConceptsAsync(a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<IReadOnlyList<CashConceptDto>>().WithTags("POS");
        // "/concepts/all" and "/concepts" call different service methods: ListAllConceptsAsync and
        // ListConceptsAsync.
        g.MapGet("/pos/concepts/all", async (ClaimsPrincipal c, ActorResolver a, CashService s, CancellationToken ct) =>
            await s.ListAllConceptsAsync(a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<IReadOnlyList<CashConceptDto>>().WithTags("POS");
        // Concepts follow the upsert split: POST with null and PUT with the route id.
        g.MapPost("/pos/concepts", async (SaveCashConceptRequest req, ClaimsPrincipal c, ActorResolver a, CashService s, CancellationToken ct) =>
            await s.UpsertConceptAsync(null, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<CashConceptDto>().WithTags("POS");
        // The {id:guid} constraint keeps "/pos/concepts/all" from ever reaching this PUT.
        g.MapPut("/pos/concepts/{id:guid}", async (Guid id, SaveCashConceptRequest req, ClaimsPrincipal c, ActorResolver a, CashService s, CancellationToken ct) =>
            await s.UpsertConceptAsync(id, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<CashConceptDto>().WithTags("POS");

        // -------- Anular movimiento de caja --------
        g.MapPost("/pos/sessions/{sessionId:guid}/movements/{movementId:guid}/void", async (Guid sessionId, Guid movementId, VoidCashMovementRequest req, ClaimsPrincipal c, ActorResolver a, CashService s, CancellationToken ct) =>
            await s.VoidMovementAsync(sessionId, movementId, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<CashMovementDto>().WithTags("POS");

        // -------- Estado de turnos por punto --------
        g.MapGet("/pos/registers/status", async (ClaimsPrincipal c, ActorResolver a, CashService s, CancellationToken ct) =>
            await s.ListRegisterStatusAsync(a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<IReadOnlyList<RegisterStatusDto>>().WithTags("POS");

        // -------- Historial de cierres (reporte X) --------
        g.MapGet("/pos/sessions/history", async (DateOnly? from, DateOnly? to, Guid? cashierId, bool? closedShifts, bool? withDifference, string? q, int? take, Guid? registerId, ClaimsPrincipal c, ActorResolver a, CashService s, CancellationToken ct) =>
            await s.ListSessionHistoryAsync(from, to, cashierId, registerId, closedShifts, withDifference, q, take ?? 50, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<IReadOnlyList<CashSessionRowDto>>().WithTags("POS");
        // "history" is a literal segment and {id} must be a Guid, so "/pos/sessions/history" and
        // "/pos/sessions/{id}/report" never collide.
        g.MapGet("/pos/sessions/{id:guid}/report", async (Guid id, ClaimsPrincipal c, ActorResolver a, CashService s, CancellationToken ct) =>
            await s.GetSessionReportAsync(id, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<CashReportDto>().WithTags("POS");
        // Closing returns the same CashReportDto type as the report GET above, so the client gets
        // the closing figures in the close response.
        g.MapPost("/pos/sessions/{id:guid}/close", async (Guid id, CloseSessionRequest req, ClaimsPrincipal c, ActorResolver a, CashService s, CancellationToken ct) =>
            await s.CloseSessionAsync(id, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<CashReportDto>().WithTags("POS").WithSummary("Cierre de caja (x_turns_close)");

        // -------- Impresión térmica 80mm (facturas + cierre de caja) --------
        g.MapGet("/pos/sales/{id:guid}/print", async (Guid id, ClaimsPrincipal c, ActorResolver a, PrintService s, CancellationToken ct) =>
            await s.GetSalePrintAsync(id, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<PrintDocumentDto>().WithTags("POS").WithSummary("Documento térmico 80mm de la factura para el cliente de escritorio.");
        // Both print routes return a PrintDocumentDto for the desktop client. This one is keyed by
        // the session id, the one above by the sale id.
        g.MapGet("/pos/sessions/{id:guid}/close-print", async (Guid id, ClaimsPrincipal c, ActorResolver a, PrintService s, CancellationToken ct) =>
            await s.GetCloseReceiptPrintAsync(id, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<PrintDocumentDto>().WithTags("POS").WithSummary("Documento térmico 80mm del cierre de caja para el cliente de escritorio.");

        // -------- Facturas en borrador --------
        g.MapGet("/pos/next-number", async (Guid sessionId, bool? heldOnly, bool? ticket, ClaimsPrincipal c, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.PreviewNextNumberAsync(sessionId, heldOnly ?? false, ticket, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<NextNumberDto>().WithTags("POS").WithSummary("Número correlativo leal a la pantalla de venta (suma el rango del punto). heldOnly => YA EN ESPERA (pos_held_order).");
        // sessionId is a required Guid from the query string, not the body. Omitting it fails
        // binding with 400.
        g.MapPost("/pos/drafts", async (Guid sessionId, ClaimsPrincipal c, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.CreateDraftAsync(sessionId, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<DraftDto>().WithTags("POS");
        // Every draft edit returns the whole updated DraftDto, so the client can redraw the draft
        // from each response.
        g.MapPost("/pos/drafts/{id:guid}/lines", async (Guid id, AddItemRequest req, ClaimsPrincipal c, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.AddItemAsync(id, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<DraftDto>().WithTags("POS");
        // The draft id and the line id both come from the route and are Guid-constrained.
        g.MapPut("/pos/drafts/{id:guid}/lines/{lineId:guid}", async (Guid id, Guid lineId, UpdateLineRequest req, ClaimsPrincipal c, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.UpdateLineAsync(id, lineId, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<DraftDto>().WithTags("POS");
        // approvedBy is an optional query value. A null value reaches RemoveLineAsync as null, and
        // the service decides whether removal needs it.
        g.MapDelete("/pos/drafts/{id:guid}/lines/{lineId:guid}", async (Guid id, Guid lineId, Guid? approvedBy, ClaimsPrincipal c, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.RemoveLineAsync(id, lineId, approvedBy, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<DraftDto>().WithTags("POS");
        // The discount for the whole draft arrives in the body and goes to SetTotalDiscountAsync
        // together with the actor.
        g.MapPut("/pos/drafts/{id:guid}/discount", async (Guid id, TotalDiscountRequest req, ClaimsPrincipal c, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.SetTotalDiscountAsync(id, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<DraftDto>().WithTags("POS");
        // Applying a coupon is a PUT on the draft that returns the updated draft.
        g.MapPut("/pos/drafts/{id:guid}/coupon", async (Guid id, ApplyCouponRequest req, ClaimsPrincipal c, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.ApplyCouponAsync(id, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<DraftDto>().WithTags("POS");

        // -------- Reglas de promoción (restaurante) --------
        g.MapGet("/pos/price-rules", async (RestaurantAdminService s, CancellationToken ct) => await s.ListPriceRulesAsync(ct)).RequireAuthorization(AppPolicies.AnySession).Produces<IReadOnlyList<PriceRuleDto>>().WithTags("POS");
        // Price rules are handled by RestaurantAdminService, not PosService, and follow the
        // null/route-id upsert split.
        g.MapPost("/pos/price-rules", async (SavePriceRuleRequest req, ClaimsPrincipal c, ActorResolver a, RestaurantAdminService s, CancellationToken ct) => await s.UpsertPriceRuleAsync(null, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<PriceRuleDto>().WithTags("POS");
        // The update uses the same request type as the create.
        g.MapPut("/pos/price-rules/{id:guid}", async (Guid id, SavePriceRuleRequest req, ClaimsPrincipal c, ActorResolver a, RestaurantAdminService s, CancellationToken ct) => await s.UpsertPriceRuleAsync(id, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<PriceRuleDto>().WithTags("POS");

        // -------- Cupones (catálogo) --------
        g.MapGet("/pos/coupons", async (ClaimsPrincipal c, ActorResolver a, CouponService s, CancellationToken ct) => await s.ListAsync(a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<IReadOnlyList<CouponDto>>().WithTags("POS");
        // Coupons follow the upsert split; both verbs need only AnySession.
        g.MapPost("/pos/coupons", async (SaveCouponRequest req, ClaimsPrincipal c, ActorResolver a, CouponService s, CancellationToken ct) => await s.UpsertAsync(null, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<CouponDto>().WithTags("POS");
        // The {id:guid} constraint separates this PUT from the POST on the bare path.
        g.MapPut("/pos/coupons/{id:guid}", async (Guid id, SaveCouponRequest req, ClaimsPrincipal c, ActorResolver a, CouponService s, CancellationToken ct) => await s.UpsertAsync(id, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<CouponDto>().WithTags("POS");

        // -------- Vendedores comisionables --------
        g.MapGet("/pos/sellers", async (ClaimsPrincipal c, ActorResolver a, SellerService s, CancellationToken ct) => await s.ListAsync(a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<IReadOnlyList<SellerDto>>().WithTags("POS");
        // Sellers share one upsert, with null for a create.
        g.MapPost("/pos/sellers", async (SaveSellerRequest req, ClaimsPrincipal c, ActorResolver a, SellerService s, CancellationToken ct) => await s.UpsertAsync(null, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<SellerDto>().WithTags("POS");
        // "/pos/sellers/goals" below has a PUT too. Because "goals" is not a Guid, it never
        // matches this {id:guid} route.
        g.MapPut("/pos/sellers/{id:guid}", async (Guid id, SaveSellerRequest req, ClaimsPrincipal c, ActorResolver a, SellerService s, CancellationToken ct) => await s.UpsertAsync(id, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<SellerDto>().WithTags("POS");

        // -------- Metas de vendedores para comisiones --------
        g.MapGet("/pos/sellers/goals", async (int year, int month, ClaimsPrincipal c, ActorResolver a, SellerService s, CancellationToken ct) => await s.GetGoalsAsync(year, month, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<SellerGoalsDto>().WithTags("POS");
        // Goals are read per year and month from two required integer query values on the GET, and
        // saved whole from the body here.
        g.MapPut("/pos/sellers/goals", async (SaveSellerGoalsRequest req, ClaimsPrincipal c, ActorResolver a, SellerService s, CancellationToken ct) => await s.SaveGoalsAsync(req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<SellerGoalsDto>().WithTags("POS");
        // The currency list returns a CurrenciesOverviewDto, the same type that the settings,
        // make-reference and make-local calls return.
        g.MapGet("/pos/currencies", async (ClaimsPrincipal c, ActorResolver a, ExchangeRateService s, CancellationToken ct) => await s.ListCurrenciesAsync(a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<CurrenciesOverviewDto>().WithTags("POS");
        // Currencies use the shared upsert: POST with null and PUT with the route id, both
        // returning a single CurrencyDto.
        g.MapPost("/pos/currencies", async (SaveCurrencyRequest req, ClaimsPrincipal c, ActorResolver a, ExchangeRateService s, CancellationToken ct) => await s.UpsertCurrencyAsync(null, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<CurrencyDto>().WithTags("POS");
        // Only a Guid matches {id} here.
        g.MapPut("/pos/currencies/{id:guid}", async (Guid id, SaveCurrencyRequest req, ClaimsPrincipal c, ActorResolver a, ExchangeRateService s, CancellationToken ct) => await s.UpsertCurrencyAsync(id, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<CurrencyDto>().WithTags("POS");
        // The Guid constraint on the neighbouring "/pos/currencies/{id:guid}" PUT keeps a PUT to
        // "/pos/currencies/settings" on this handler, which returns the full overview rather than
        // one currency.
        g.MapPut("/pos/currencies/settings", async (CurrencySettingsDto req, ClaimsPrincipal c, ActorResolver a, ExchangeRateService s, CancellationToken ct) => await s.SaveSettingsAsync(req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<CurrenciesOverviewDto>().WithTags("POS");
        // Exchange-rate types follow the upsert split with their own request type.
        g.MapPost("/pos/exchange-rate-types", async (SaveExchangeRateTypeRequest req, ClaimsPrincipal c, ActorResolver a, ExchangeRateService s, CancellationToken ct) => await s.UpsertExchangeRateTypeAsync(null, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<ExchangeRateTypeDto>().WithTags("POS");
        g.MapPut("/pos/exchange-rate-types/{id:guid}", async (Guid id, SaveExchangeRateTypeRequest req, ClaimsPrincipal c, ActorResolver a, ExchangeRateService s, CancellationToken ct) => await s.UpsertExchangeRateTypeAsync(id, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<ExchangeRateTypeDto>().WithTags("POS");
        // Setting a rate returns an ExchangeRateTypeDto, the owning type, not the single rate.
        g.MapPut("/pos/exchange-rates", async (SetExchangeRateRequest req, ClaimsPrincipal c, ActorResolver a, ExchangeRateService s, CancellationToken ct) => await s.SetRateAsync(req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<ExchangeRateTypeDto>().WithTags("POS");
        // The rate history of one currency comes back as a list of ExchangeRateDto.
        g.MapGet("/pos/currencies/{id:guid}/history", async (Guid id, ClaimsPrincipal c, ActorResolver a, ExchangeRateService s, CancellationToken ct) => await s.RateHistoryAsync(id, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<IReadOnlyList<ExchangeRateDto>>().WithTags("POS");
        // Making a currency the reference returns the whole overview, so the client sees every
        // currency's new role in one reply.
        g.MapPost("/pos/currencies/{id:guid}/make-reference", async (Guid id, ClaimsPrincipal c, ActorResolver a, ExchangeRateService s, CancellationToken ct) => await s.MakeReferenceAsync(id, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<CurrenciesOverviewDto>().WithTags("POS");
        // make-local likewise returns the full overview rather than the single currency.
        g.MapPost("/pos/currencies/{id:guid}/make-local", async (Guid id, ClaimsPrincipal c, ActorResolver a, ExchangeRateService s, CancellationToken ct) => await s.MakeLocalAsync(id, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<CurrenciesOverviewDto>().WithTags("POS");

        // Tasas del POS y el cálculo multimoneda se calcularán ofline en el frontend usando el catálogo de cambios.
        g.MapGet("/pos/currencies/rates", async (ClaimsPrincipal c, ActorResolver a, ExchangeRateService s, CancellationToken ct) => await s.GetPosRatesAsync(a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<PosRatesDto>().WithTags("POS");
        // branchId is optional and handed on as null when absent. Note that the actor comes before
        // branchId in this call.
        g.MapGet("/pos/sellers/active", async (Guid? branchId, ClaimsPrincipal c, ActorResolver a, SellerService s, CancellationToken ct) => await s.ListActiveAsync(a.Resolve(c), branchId, ct)).RequireAuthorization(AppPolicies.AnySession).Produces<PosSellersDto>().WithTags("POS");
        // Setting the customer replaces the draft's customer with what the body carries and
        // returns the updated draft.
        g.MapPut("/pos/drafts/{id:guid}/customer", async (Guid id, SetCustomerRequest req, ClaimsPrincipal c, ActorResolver a, PosService s, CancellationToken ct) => await s.SetCustomerAsync(id, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<DraftDto>().WithTags("POS");
        // Setting the price list returns the updated draft.
        g.MapPut("/pos/drafts/{id:guid}/price-list", async (Guid id, SetPriceListRequest req, ClaimsPrincipal c, ActorResolver a, PosService s, CancellationToken ct) => await s.SetPriceListAsync(id, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<DraftDto>().WithTags("POS");

        // sessionId is optional for listing the lists but required for their lines on the next
        // route.
        g.MapGet("/pos/price-lists", async (Guid? sessionId, ClaimsPrincipal c, ActorResolver a, PosService s, CancellationToken ct) => await s.ListPosPriceListsAsync(sessionId, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<IReadOnlyList<PosPriceListDto>>().WithTags("POS");
        // The lines route needs both the list id from the route and a sessionId from the query; a
        // missing sessionId fails binding with 400.
        g.MapGet("/pos/price-lists/{id:guid}/lines", async (Guid id, Guid sessionId, ClaimsPrincipal c, ActorResolver a, PosService s, CancellationToken ct) => await s.ListPosPriceListLinesAsync(id, sessionId, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<IReadOnlyList<ListPriceDto>>().WithTags("POS");
        // Holding a draft takes a HoldRequest body and returns the draft in its new state.
        g.MapPost("/pos/drafts/{id:guid}/hold", async (Guid id, HoldRequest req, ClaimsPrincipal c, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.HoldAsync(id, req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<DraftDto>().WithTags("POS");
        // Resume takes an optional registerId from the query string, passed on as null when
        // absent.
        g.MapPost("/pos/drafts/{id:guid}/resume", async (Guid id, Guid? registerId, ClaimsPrincipal c, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.ResumeAsync(id, registerId, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<DraftDto>().WithTags("POS");
        // cashRegisterId is a required query Guid and sessionId an optional one, so a transfer can
        // name a register without naming a session.
        g.MapPost("/pos/drafts/{id:guid}/transfer", async (Guid id, Guid cashRegisterId, Guid? sessionId, ClaimsPrincipal c, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.TransferAsync(id, cashRegisterId, sessionId, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession).Produces<DraftDto>().WithTags("POS");
        // The open drafts are listed per session, and the sessionId query value is required.
        g.MapGet("/pos/drafts/open", async (Guid sessionId, ClaimsPrincipal c, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.ListOpenDraftsAsync(sessionId, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<IReadOnlyList<OpenDraftDto>>().WithTags("POS");
        // Cuentas abiertas visibles desde cualquier punto (pillazo entre cajeros); capturar = transferir.
        g.MapGet("/pos/drafts/held", async (ClaimsPrincipal c, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.ListHeldDraftsAsync(a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<IReadOnlyList<HeldDraftDto>>().WithTags("POS");
        // Capture needs the id of the target session as a required query value, and it returns the
        // captured draft.
        g.MapPost("/pos/drafts/{id:guid}/capture", async (Guid id, Guid sessionId, ClaimsPrincipal c, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.CaptureAsync(id, sessionId, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<DraftDto>().WithTags("POS");

        // -------- Cobro / venta (catálogo .1) --------
        g.MapPost("/pos/drafts/{id:guid}/checkout", async (Guid id, CheckoutRequest req, ClaimsPrincipal c, ActorResolver a, PosService s,
            FiscalService fiscal, DigitalPrinterService printer, CancellationToken ct) =>
        {
            // CheckoutAsync stores the sale first. If it throws, the emission step below never
            // runs and nothing is returned.
            var sale = await s.CheckoutAsync(id, req, a.Resolve(c), ct);
            // Emission runs only after a successful checkout and receives only the printer service
            // and ct, not the sale.
            await TryEmitDocumentAsync(printer, ct);
            // The response is the sale as CheckoutAsync returned it; the emission step does not
            // refresh it.
            return sale;
        }).RequireAuthorization(AppPolicies.AnySession).Produces<SaleDto>().WithTags("POS");
        // -------- Apertura de cajón (RJ11 del POS térmico) --------
        g.MapPost("/pos/print/open-drawer", async (OpenDrawerRequest req, ClaimsPrincipal c, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.OpenDrawerAsync(req, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<Microsoft.AspNetCore.Http.IResult>().WithTags("POS").WithSummary("Abre el cajón por el pulso del POS térmico (caché local).");
        // ====================== Ventas / notas de entrega (φ) ======================
        g.MapGet("/sales", async (DateOnly? from, DateOnly? to, string? q, int? page, int? pageSize, SaleType? saleType, bool? notAuthorized,
            EDocKind? kind, Guid? customerId, string? contingency, Guid? branchId, Guid? cashRegisterId, ClaimsPrincipal c, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.ListSalesAsync(from, to, q, page ?? 1, pageSize ?? 50, saleType, notAuthorized, kind, customerId, contingency, branchId, cashRegisterId, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<PagedResult<SaleSummaryDto>>().WithTags("Sales");
        // Fetching one sale takes no ClaimsPrincipal, so GetSaleAsync is called with the id alone.
        g.MapGet("/sales/{id:guid}", async (Guid id, PosService s, CancellationToken ct) =>
            await s.GetSaleAsync(id, ct)).RequireAuthorization(AppPolicies.AnySession).Produces<SaleDto>().WithTags("Sales");
        // deviceId has no route constraint and reaches the service as the raw string.
        g.MapGet("/sales/for-device/{deviceId}", async (string deviceId, PosService s, CancellationToken ct) =>
            await s.GetSaleByDeviceIdAsync(deviceId, ct)).RequireAuthorization(AppPolicies.AnySession).Produces<SaleDto>().WithTags("Sales");
        // Returns follow the checkout order: store the return, then run the same emission step.
        g.MapPost("/pos/returns", async (ReturnRequest req, ClaimsPrincipal c, ActorResolver a, PosService s, FiscalService fiscal, DigitalPrinterService printer, CancellationToken ct) =>
        {
            // If CreateReturnAsync throws, no emission happens.
            var ret = await s.CreateReturnAsync(req, a.Resolve(c), ct);
            // Emission gets the same inputs as after checkout: the printer service and ct only.
            await TryEmitDocumentAsync(printer, ct);
            return ret;
        }).RequireAuthorization(AppPolicies.AnySession).Produces<SaleDto>().WithTags("Sales");

        // -------- Documento mínimo (ticket / factura / devolución) --------
        g.MapGet("/sales/{id:guid}/receipt", async (Guid id, bool? ticket, Guid? billingSettingsId, ClaimsPrincipal c, ActorResolver a, PosService pos, PrintService print, CancellationToken ct) =>
        {
            // The actor is resolved once and reused by all four service calls below, so they all
            // see the same identity.
            var identity = a.Resolve(c);
            // The kind is resolved before the document is built. ticket is nullable, so the
            // service decides what an absent value means.
            var kind = await pos.ResolveReceiptKindAsync(id, ticket, identity, ct);
            // billingSettingsId is optional and goes to the print service as is.
            var doc = await print.GetReceiptPrintAsync(id, kind, billingSettingsId, identity, ct);
            // Al reimprimir por puerto NO se re-emite el digital (TryEmitDocumentAsync marca
            // Printed=false y rompería la confirmación de la cita). Eso pasaría en offline:
            // Enviar a impresora cae en "Volver a imprimir". Reabrir el HTML en el cliente de
            // escritorio es aparte y sí abre un documento nuevo.
            var reprint = await pos.IsReceiptIssued(id, identity, ct);
            // When the receipt is already issued, the document goes back unchanged. Otherwise a
            // copy is made with a with-expression, with Digital set to the emission result.
            // CancellationToken.None means a client disconnect that cancels ct cannot stop the
            // emission halfway.
            return reprint
                ? doc
                : doc with { Digital = await pos.EmitDigitalForSaleAsync(id, identity, CancellationToken.None) };
        }).RequireAuthorization(AppPolicies.AnySession)
            .Produces<PrintDocumentDto>().WithTags("Sales").WithSummary("Documento ruteado (ticket por defecto, factura A5 solo con ticket=false). CERO efecto fiscal: lee información ya autorizada del MISMO punto (AllowedIssuanceOnly).");

        // ====================== Reportes a doce meses ======================
        g.MapGet("/reports/sales", async (DateOnly from, DateOnly to, SalesGrouping? grouping, Guid? worksiteId, Guid? cashRegisterId,
            Guid? sellerId, ClaimsPrincipal c, ActorResolver a, ReportService s, CancellationToken ct) =>
            await s.GetSalesReportAsync(from, to, grouping ?? SalesGrouping.Day, worksiteId, cashRegisterId, sellerId, a.Resolve(c), ct))
            .RequireAuthorization(AppPolicies.AnySession).Produces<SalesReportDto>().WithTags("Reports")
            .WithSummary("Resumen, series y tabla de ventas en [from,to] (máx ~13 meses), agrupadas día/semana/mes. El cajero tiene el reporte POR ÉL MISMO forzado; worksiteId es edificio o hab.");
        // includeVoided is nullable and passed through, so the service chooses the behaviour when
        // the query omits it.
        g.MapGet("/reports/tax", async (DateOnly from, DateOnly to, bool? includeVoided, ClaimsPrincipal c, ActorResolver a, ReportService s, CancellationToken ct) =>
            await s.GetTaxReportAsync(from, to, includeVoided, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<TaxReportDto>().WithTags("Reports")
            .WithSummary("Reporte tributario del período [from,to] (máx ~13 meses): totales del libro de ventas y sus DESGLOSES por documento (factura/nota/nota de venta —fiscal y NO fiscal—), forma de pago, tasa IVA y establecimiento.");
        // The dashboard takes no filters; only the actor reaches GetDashboardAsync.
        g.MapGet("/reports/dashboard", async (ClaimsPrincipal c, ActorResolver a, ReportService s, CancellationToken ct) =>
            await s.GetDashboardAsync(a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<DashboardDto>().WithTags("Reports")
            .WithSummary("Dashboard en vivo: encuestación de caja abierta, cancha+ventas de hoy, flujo de la caja y ventas por hora leal a teléfonos (el cajero ve sólo lo suyo).");
        // top defaults to 10. The optional worksite, register and seller filters are passed
        // through as null when absent.
        g.MapGet("/reports/best-sellers", async (DateOnly from, DateOnly to, int? top, Guid? worksiteId, Guid? cashRegisterId, Guid? sellerId,
            ClaimsPrincipal c, ActorResolver a, ProductReportService s, CancellationToken ct) =>
            await s.BestSellersAsync(from, to, top ?? 10, worksiteId, cashRegisterId, sellerId, a.Resolve(c), ct))
            .RequireAuthorization(AppPolicies.AnySession).Produces<BestSellersDto>().WithTags("Reports");
        // The profit report takes optional category, worksite and register filters along with the
        // required from and to.
        g.MapGet("/reports/profit", async (DateOnly from, DateOnly to, Guid? categoryId, Guid? worksiteId, Guid? cashRegisterId,
            ClaimsPrincipal c, ActorResolver a, ProductReportService s, CancellationToken ct) =>
            await s.ProfitAsync(from, to, categoryId, worksiteId, cashRegisterId, a.Resolve(c), ct))
            .RequireAuthorization(AppPolicies.AnySession).Produces<ProfitReportDto>().WithTags("Reports");
        // days defaults to 30 when the query omits it.
        g.MapGet("/reports/inventory-rotation", async (int? days, ClaimsPrincipal c, ActorResolver a, ProductReportService s, CancellationToken ct) =>
            await s.InventoryRotationAsync(days ?? 30, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<InventoryRotationDto>().WithTags("Reports");
        // The report needs from and to; both are non-nullable, so each must appear in the query
        // string.
        g.MapGet("/reports/dish-cost", async (DateOnly from, DateOnly to, ClaimsPrincipal c, ActorResolver a, ProductReportService s, CancellationToken ct) =>
            await s.DishCostAsync(from, to, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<DishCostReportDto>().WithTags("Reports").WithSummary("Costo vs precio por RECETA del restaurante (unidad de producción detallada, Dwe): costo de cada preparación derivado de sus insumos; sin costo explícito, del último kardex de compra (FIFO) — Ingreso, Costo CMV, Margen$ y Margen% por plato. Los productos de venta detallada directa no se incluyen.");
        // The liquor report takes the same required date window as the dish-cost report.
        g.MapGet("/reports/liquor", async (DateOnly from, DateOnly to, ClaimsPrincipal c, ActorResolver a, ProductReportService s, CancellationToken ct) =>
            await s.LiquorAsync(from, to, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<LiquorReportDto>().WithTags("Reports").WithSummary("Reporte de licores (venta detallada del restaurante): botellas vendidas, ingreso, costo estimado (último costo FIFO) y margen por producto.");
        // Kitchen times use the same required from and to as the neighbouring reports.
        g.MapGet("/reports/kitchen-times", async (DateOnly from, DateOnly to, ClaimsPrincipal c, ActorResolver a, ProductReportService s, CancellationToken ct) =>
            await s.KitchenTimesAsync(from, to, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<KitchenTimesDto>().WithTags("Reports").WithSummary("Tiempos de cocina del restaurante: minutos entre marcar 'Preparando' y 'Listo' por item de la KDS (promedio, máximo y cuantos se han despachado).");
        // The recipe cost is keyed by one product Guid in the route and takes no date window.
        g.MapGet("/reports/recipe-cost/{productId:guid}", async (Guid productId, ClaimsPrincipal c, ActorResolver a, ProductReportService s, CancellationToken ct) =>
            await s.RecipeCostAsync(productId, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.AnySession)
            .Produces<RecipeCostDto>().WithTags("Reports").WithSummary("Escandallo de costos: explosiona la receta de un producto (insumos → elaborados de varios niveles) y devuelve el costo total estimado por componente, para rentabilidad restaurante.");
        // [AsParameters] binds each ExportRequest property from the request separately. The export
        // result's Content, ContentType and Name become the file response.
        g.MapGet("/reports/export", async ([AsParameters] ExportRequest req, ClaimsPrincipal c, ActorResolver a, ReportService s, CancellationToken ct) =>
            (await s.ExportReportAsync(req, a.Resolve(c), ct)) is var ex
                ? Results.File(ex.Content, ex.ContentType, ex.Name)
                : Results.Problem("Tipo de reporte no soportado.", statusCode: StatusCodes.Status400BadRequest))
            .RequireAuthorization(AppPolicies.AnySession).Produces(StatusCodes.Status200OK).WithTags("Reports");

        // ====================== Settings (perfil del negocio) ======================
        g.MapGet("/settings/business", async (SettingsService s, CancellationToken ct) => await s.GetBusinessAsync(ct))
            .RequireAuthorization(AppPolicies.AnySession).Produces<BusinessSettingsDto>().WithTags("Settings");
        // The business profile follows the tax-settings split: any session may read it, but only
        // an Admin may replace it.
        g.MapPut("/settings/business", async (BusinessSettingsDto d, ClaimsPrincipal c, ActorResolver a, SettingsService s, CancellationToken ct) =>
            await s.SaveBusinessAsync(d, a.Resolve(c), ct)).RequireAuthorization(AppPolicies.Admin).Produces<BusinessSettingsDto>().WithTags("Settings");

        // app is returned, not g, so chained calls go on at the root builder rather than inside
        // "/api".
        return app;
    }
}
