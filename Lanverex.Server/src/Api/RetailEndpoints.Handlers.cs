/*
 * Thin minimal-API handlers for the retail server, each binding route, query, body or form values
 * and delegating straight to one application service. Most handlers first turn the caller's
 * ClaimsPrincipal into an actor with ResolveActorAsync and pass that actor on. A few also check
 * permissions here with RequireAny or actor.Require before the service call. Create and update
 * pairs share one save method, with a null id meaning create and the route id meaning update.
 * Optional query values get their defaults with ?? before they reach the service, so services
 * never see null paging sizes or flags.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Fiscal;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

public static partial class RetailEndpoints
{
    /// <summary>
    /// Resolves no actor and passes no caller identity, so the service gets no user context for
    /// this read; the party-settings, tax-defaults, retention and category reads follow the same
    /// pattern.
    /// </summary>
    private static Task<IReadOnlyList<TaxRateDto>> GetTaxes(CatalogService service, CancellationToken ct)
        => service.GetTaxesAsync(ct);

    private static Task<PartySettingsDto> GetPartySettings(TaxSettingsService service, CancellationToken ct)
        => service.GetPartySettingsAsync(ct);

    /// <summary>
    /// The actor is awaited before the save starts, so if it cannot be resolved the exception stops
    /// the handler and SavePartySettingsAsync is never called.
    /// </summary>
    private static async Task<PartySettingsDto> SavePartySettings(PartySettingsDto request, ClaimsPrincipal user, ActorResolver actors, TaxSettingsService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.SavePartySettingsAsync(actor, request, ct);
    }

    private static Task<TaxDefaultsDto> GetTaxDefaults(TaxSettingsService service, CancellationToken ct)
        => service.GetTaxDefaultsAsync(ct);

    private static async Task<TaxDefaultsDto> SaveTaxDefaults(TaxDefaultsDto request, ClaimsPrincipal user, ActorResolver actors, TaxSettingsService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.SaveTaxDefaultsAsync(actor, request, ct);
    }

    private static Task<IReadOnlyList<RetentionDto>> GetRetentions(TaxSettingsService service, CancellationToken ct)
        => service.GetRetentionsAsync(ct);

    /// <summary>
    /// Passing null as the id tells SaveRetentionAsync to create a record; UpdateRetention below
    /// calls the same method with the route id instead.
    /// </summary>
    private static async Task<RetentionDto> CreateRetention(SaveRetentionRequest request, ClaimsPrincipal user, ActorResolver actors, TaxSettingsService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.SaveRetentionAsync(actor, null, request, ct);
    }

    private static async Task<RetentionDto> UpdateRetention(Guid id, SaveRetentionRequest request, ClaimsPrincipal user, ActorResolver actors, TaxSettingsService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.SaveRetentionAsync(actor, id, request, ct);
    }

    /// <summary>
    /// Tax rates follow the same create/update split as retentions: a null id here, and the route
    /// id in UpdateTax.
    /// </summary>
    private static async Task<TaxRateDto> CreateTax(SaveTaxRateRequest request, ClaimsPrincipal user, ActorResolver actors, CatalogService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.SaveTaxRateAsync(actor, null, request, ct);
    }

    private static async Task<TaxRateDto> UpdateTax(Guid id, SaveTaxRateRequest request, ClaimsPrincipal user, ActorResolver actors, CatalogService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.SaveTaxRateAsync(actor, id, request, ct);
    }

    private static Task<IReadOnlyList<CategoryDto>> GetCategories(CatalogService service, CancellationToken ct)
        => service.GetCategoriesAsync(ct);

    /// <summary>
    /// Categories use the same shared-save pattern, with null for a new category and the route id
    /// in UpdateCategory.
    /// </summary>
    private static async Task<CategoryDto> CreateCategory(SaveCategoryRequest request, ClaimsPrincipal user, ActorResolver actors, CatalogService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.SaveCategoryAsync(actor, null, request, ct);
    }

    private static async Task<CategoryDto> UpdateCategory(Guid id, SaveCategoryRequest request, ClaimsPrincipal user, ActorResolver actors, CatalogService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.SaveCategoryAsync(actor, id, request, ct);
    }

    /// <summary>
    /// [AsParameters] binds each property of ProductQuery as its own request parameter, such as a
    /// query-string value, rather than reading one object from the body.
    /// </summary>
    private static async Task<PagedResult<ProductDto>> QueryProducts([AsParameters] ProductQuery query, ClaimsPrincipal user, ActorResolver actors, CatalogService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.SearchAsync(actor, query, ct);
    }

    private static async Task<ProductDto> GetProduct(Guid id, ClaimsPrincipal user, ActorResolver actors, CatalogService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        // GetProductAsync takes the product id before the actor, unlike the save methods, which
        // take the actor first.
        return await service.GetProductAsync(id, actor, ct);
    }

    private static async Task<ProductDto> CreateProduct(SaveProductRequest request, ClaimsPrincipal user, ActorResolver actors, CatalogService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        // SaveProductAsync takes the request first, then the actor, then the id; null still means
        // create, and UpdateProduct passes the route id in the same position.
        return await service.SaveProductAsync(request, actor, null, ct);
    }

    private static async Task<ProductDto> UpdateProduct(Guid id, SaveProductRequest request, ClaimsPrincipal user, ActorResolver actors, CatalogService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.SaveProductAsync(request, actor, id, ct);
    }

    private static async Task<IResult> ExportProducts(string format, ClaimsPrincipal user, ActorResolver actors, CatalogService service, CancellationToken ct)
    {
        // Only "csv" (in any casing) selects CSV; any other value gives Excel. For example, "CSV"
        // yields a .csv file, while "pdf" or an empty string yields .xlsx.
        var excel = !string.Equals(format, "csv", StringComparison.OrdinalIgnoreCase);
        var actor = await ResolveActorAsync(user, actors, ct);
        // The same flag drives both the service's output format and the content type and extension
        // below, so the three always agree.
        var content = await service.ExportAsync(actor, excel, ct);
        var contentType = excel ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" : "text/csv";
        // The download name is "productos-", then the server's local date as yyyyMMdd, then the
        // extension chosen above.
        return Results.File(content, contentType, $"productos-{DateTime.Now:yyyyMMdd}.{(excel ? "xlsx" : "csv")}");
    }

    private static async Task<ImportResultDto> ImportProducts(IFormFile file, ClaimsPrincipal user, ActorResolver actors, CatalogService service, CancellationToken ct)
    {
        // 20L * 1024 * 1024 is 20,971,520 bytes, computed as long to match IFormFile.Length. The
        // test is strict, so a file of exactly that size passes. The check runs before the stream
        // is opened or the actor is resolved, so an oversized upload is rejected without being
        // read.
        if (file.Length > 20L * 1024 * 1024)
            throw new AppException(AppErrorKind.Validation, "import.too_large", "El archivo supera 20 MB.");

        // await using keeps the stream open for the whole awaited import and disposes it on
        // return. This includes the case where resolving the actor on the next line throws.
        await using var stream = file.OpenReadStream();
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.ImportAsync(actor, stream, file.FileName, ct);
    }

    /// <summary>
    /// Needs no actor. take defaults to 30 when omitted, while search, mode, category and register
    /// stay null if not given and are passed as they are.
    /// </summary>
    private static Task<IReadOnlyList<PosProductDto>> SearchPosProducts(string? search, int? take, Guid? categoryId, string? mode, Guid? registerId, CatalogService service, CancellationToken ct)
        => service.SearchAsync(search, mode, take ?? 30, categoryId, registerId, ct);

    /// <summary>
    /// This service method takes the cancellation token before the optional register id, unlike
    /// most calls here.
    /// </summary>
    private static Task<IReadOnlyList<PosProductDto>> FindPosProductByCode(string code, Guid? registerId, CatalogService service, CancellationToken ct)
        => service.FindPosProductByCodeAsync(code, ct, registerId);

    /// <summary>
    /// Quick-access items are read with only the optional register id and no actor.
    /// </summary>
    private static Task<IReadOnlyList<PosProductDto>> GetQuickAccess(Guid? registerId, CatalogService service, CancellationToken ct)
        => service.QuickAccessAsync(ct, registerId);

    private static async Task<PagedResult<StockDto>> GetStock(string? search, bool? onlyWithStock, int? skip, int? take, ClaimsPrincipal user, ActorResolver actors, InventoryService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        // RequireAny passes if the actor holds either permission, so view-only users can read
        // stock.
        RequireAny(actor, new[] { "inventory.view", "inventory.manage" });
        // The defaults are onlyWithStock false, skip 0 and take 100. The fourth argument is passed
        // as null.
        return await service.ListStockAsync(actor, search, null, onlyWithStock ?? false, skip ?? 0, take ?? 100, ct);
    }

    private static async Task<StockSummaryDto> GetStockSummary(Guid? warehouseId, ClaimsPrincipal user, ActorResolver actors, InventoryService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        // Same either-permission check as the stock list, with an optional warehouse id passed
        // through to the summary.
        RequireAny(actor, new[] { "inventory.view", "inventory.manage" });
        return await service.GetStockSummaryAsync(warehouseId, actor, ct);
    }

    private static async Task<PurchaseDto> RegisterPurchase(PurchaseRequest request, ClaimsPrincipal user, ActorResolver actors, InventoryService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.RegisterPurchaseAsync(actor, request, ct);
    }

    private static async Task<IReadOnlyList<PurchaseDto>> GetPurchases(int? take, DateOnly? from, DateOnly? to, string? search, ClaimsPrincipal user, ActorResolver actors, InventoryService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        // Listing purchases requires exactly "purchases.receive", and take defaults to 100. The
        // optional date range and search come after the token in this call.
        actor.Require("purchases.receive");
        return await service.GetPurchasesAsync(actor, take ?? 100, ct, from, to, search);
    }

    private static async Task<AdjustmentDto> RegisterAdjustment(AdjustmentRequest request, ClaimsPrincipal user, ActorResolver actors, InventoryService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.RegisterAdjustmentAsync(actor, request, ct);
    }

    private static async Task<IReadOnlyList<AdjustmentDto>> GetAdjustments(int? take, ClaimsPrincipal user, ActorResolver actors, InventoryService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        // Reading adjustments requires "inventory.manage" only, which is stricter than the stock
        // and kardex reads that also accept "inventory.view".
        actor.Require("inventory.manage");
        return await service.GetAdjustmentsAsync(actor, take ?? 100, ct);
    }

    private static async Task<IReadOnlyList<KardexEntryDto>> GetKardexEntries(Guid productId, int? take, ClaimsPrincipal user, ActorResolver actors, InventoryService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        RequireAny(actor, new[] { "inventory.view", "inventory.manage" });
        // This KardexAsync overload returns a flat entry list capped by take, which defaults to
        // 500 here.
        return await service.KardexAsync(actor, productId, take ?? 500, ct);
    }

    private static async Task<KardexDto> GetKardex(Guid productId, Guid? warehouseId, DateOnly? from, DateOnly? to, ClaimsPrincipal user, ActorResolver actors, InventoryService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        RequireAny(actor, new[] { "inventory.view", "inventory.manage" });
        // The other KardexAsync overload takes an optional warehouse and date range instead of a
        // row cap.
        return await service.KardexAsync(actor, productId, warehouseId, from, to, ct);
    }

    /// <summary>
    /// Needs no actor. Paging defaults to skip 0 and take 50.
    /// </summary>
    private static Task<PagedResult<CustomerDto>> QueryCustomers(string? search, int? skip, int? take, CustomerService service, CancellationToken ct)
        => service.QueryAsync(search, skip ?? 0, take ?? 50, ct);

    private static async Task<CustomerLookupDto> LookupCustomer(CustomerDocType docType, string number, CustomerService service, FiscalService fiscal, CancellationToken ct)
    {
        // A customer already stored locally wins: it is returned as the first value with no fiscal
        // lookup at all.
        var existing = await service.FindByDocumentAsync(docType, number, ct);
        if (existing is not null)
            return new CustomerLookupDto(existing, null);

        // The number is replaced with an empty string if null before the fiscal lookup.
        var info = await fiscal.LookupPartyAsync(docType, number ?? string.Empty, ct);
        // If the fiscal lookup finds party info, CustomerService.FromRut builds a candidate
        // customer from it as the second value. If nothing is found anywhere, both values are
        // null.
        return new CustomerLookupDto(null, info is null ? null : CustomerService.FromRut(docType, number, info));
    }

    private static async Task<CustomerDto> CreateCustomer(SaveCustomerRequest request, ClaimsPrincipal user, ActorResolver actors, CustomerService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        // Customers use the shared save pattern too: a null id creates, and UpdateCustomer passes
        // the route id.
        return await service.SaveAsync(actor, null, request, ct);
    }

    private static async Task<CustomerDto> UpdateCustomer(Guid id, SaveCustomerRequest request, ClaimsPrincipal user, ActorResolver actors, CustomerService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.SaveAsync(actor, id, request, ct);
    }

    private static async Task<IResult> SuppressCustomer(Guid id, ClaimsPrincipal user, ActorResolver actors, CustomerService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        // Nothing is returned from the service, so the handler answers 204 No Content with an
        // empty body.
        await service.SuppressAsync(actor, id, ct);
        return Results.NoContent();
    }

    private static async Task<ImportResultDto> ImportCustomers(IFormFile file, ClaimsPrincipal user, ActorResolver actors, CustomerService service, CancellationToken ct)
    {
        // Uses the same 20,971,520-byte limit, error code and message as the product import,
        // checked before anything is read.
        if (file.Length > 20L * 1024 * 1024)
            throw new AppException(AppErrorKind.Validation, "import.too_large", "El archivo supera 20 MB.");

        await using var stream = file.OpenReadStream();
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.ImportAsync(actor, stream, file.FileName, ct);
    }

    private static async Task<DigitalPrinterSettingsDto> GetDigitalPrinterSettings(ClaimsPrincipal user, ActorResolver actors, DigitalPrinterService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.GetSettingsAsync(actor, ct);
    }

    private static async Task<DigitalPrinterSettingsDto> SaveDigitalPrinterSettings(SaveDigitalPrinterSettingsRequest request, ClaimsPrincipal user, ActorResolver actors, DigitalPrinterService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.SaveSettingsAsync(actor, request, ct);
    }

    private static async Task<DigitalPrinterTestDto> TestDigitalPrinter(ClaimsPrincipal user, ActorResolver actors, DigitalPrinterService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.TestAsync(actor, ct);
    }

    private static async Task<IReadOnlyList<DigitalDocumentDto>> ListDigitalDocuments(bool? onlyProblems, ClaimsPrincipal user, ActorResolver actors, DigitalPrinterService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        // onlyProblems defaults to false, so the full document list is returned unless the caller
        // asks for problem documents only.
        return await service.ListAsync(actor, onlyProblems ?? false, ct);
    }

    private static async Task<DigitalDocumentDto> RetryDigitalDocument(Guid id, ClaimsPrincipal user, ActorResolver actors, DigitalPrinterService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        // The actor is resolved first, then RetryAsync is asked to retry the single document with
        // this id.
        return await service.RetryAsync(actor, id, ct);
    }

    /// <summary>
    /// from and to are non-nullable DateOnly values, so both must bind for the call to proceed;
    /// there is no default range.
    /// </summary>
    private static async Task<IReadOnlyList<WithholdingVoucherDto>> ListWithholdingVouchers(WithholdingVoucherType kind, DateOnly from, DateOnly to, ClaimsPrincipal user, ActorResolver actors, WithholdingVoucherService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.ListAsync(actor, kind, from, to, ct);
    }

    private static async Task<GeneratedFileDto> GetWithholdingVoucherPdf(Guid id, ClaimsPrincipal user, ActorResolver actors, WithholdingVoucherService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        // Returns a GeneratedFileDto object rather than a Results.File response, unlike the
        // product export.
        return await service.PdfAsync(actor, id, ct);
    }

    private static async Task<GeneratedFileDto> GetWithholdingVoucherFile(WithholdingVoucherType kind, DateOnly from, DateOnly to, ClaimsPrincipal user, ActorResolver actors, WithholdingVoucherService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        // Builds one file for a voucher kind and a required date range, using the same parameters
        // as the list handler.
        return await service.FileAsync(actor, kind, from, to, ct);
    }

    private static async Task<IReadOnlyList<ControlNumberRangeDto>> ListControlNumberRanges(ClaimsPrincipal user, ActorResolver actors, FreeFormService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.ListAsync(actor, ct);
    }

    private static async Task<ControlNumberRangeDto> CreateControlNumberRange(SaveControlNumberRangeRequest request, ClaimsPrincipal user, ActorResolver actors, FreeFormService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        // Control number ranges use the shared save pattern, with null for create and the route id
        // in the update handler below.
        return await service.SaveAsync(actor, null, request, ct);
    }

    private static async Task<ControlNumberRangeDto> UpdateControlNumberRange(Guid id, SaveControlNumberRangeRequest request, ClaimsPrincipal user, ActorResolver actors, FreeFormService service, CancellationToken ct)
    {
        var actor = await ResolveActorAsync(user, actors, ct);
        return await service.SaveAsync(actor, id, request, ct);
    }

    /// <summary>
    /// Needs no actor; pending items are looked up only by the register id from the route.
    /// </summary>
    private static Task<IReadOnlyList<FiscalDevicePendingDto>> GetFiscalDevicePending(Guid registerId, FiscalDeviceService service, CancellationToken ct)
        => service.PendingAsync(registerId, ct);

    /// <summary>
    /// Needs no actor; the fiscal document is looked up by the sale id alone.
    /// </summary>
    private static Task<FiscalDocumentDto> GetFiscalDocument(Guid saleId, FiscalDeviceService service, CancellationToken ct)
        => service.DocumentAsync(saleId, ct);
}
