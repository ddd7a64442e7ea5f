/*
 * Maps the retail HTTP API with minimal-API handlers. Each handler binds route, query and body
 * values, resolves the calling Actor through ActorResolver when the service takes one, and passes
 * them to a single application service. Routes on the api/v1 group share its authorization and may
 * add RequirePermission or RequireSellingLicense. Image, customer-display and playlist reads are
 * mapped on the root builder with full paths. Uploads are size-checked before they reach a
 * service, and purchases, adjustments and payments go through OperationKeys.RunOnceAsync. The
 * display PUT and GET share CustomerDisplayStore, and every served image gets its content type
 * from ImageType.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Common;
using Lanverex.Domain.Modules;
using Lanverex.Server.Auth;
using Lanverex.Server.Licensing;

namespace Lanverex.Server.Api;

/// <summary>
/// API v1: catálogo completo, sucursales/almacenes, precios, compras,
/// traslados, conteos, presupuestos, apartados, crédito, recibos, regalo,
/// mensajería, labels y configuración.
/// </summary>
public static class RetailCompleteEndpoints
{
    /// <summary>
    /// Registers the retail API. Most routes hang off the authorized api/v1 group, and a few GETs
    /// for images, display state and playlists are mapped on app with the full path.
    /// </summary>
    public static IEndpointRouteBuilder MapRetailCompleteApi(this IEndpointRouteBuilder app)
    {
        // Every route on this group needs an authenticated user. Routes without RequirePermission
        // get no further check from this file.
        var api = app.MapGroup("api/v1").RequireAuthorization();

        // Borrado seguro — fuera del grupo requerido
        DeletionEndpoints.MapDeletionApi(app);

        // Devoluciones de compra e informes — rutas propias
        PurchaseReturnEndpoints.MapPurchaseReturnApi(app);
        // Like the two calls above, this receives the root builder rather than the api group. Its
        // routes therefore do not inherit the group's RequireAuthorization, and any requirement
        // they have is attached inside that method.
        BusinessReportEndpoints.MapBusinessReportApi(app);

        // ============ Sucursales y almacenes ============
        api.MapGet("branches", async (bool? mine, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, SiteScope sites, CancellationToken ct) =>
        {
            // The full branch list is loaded before mine is looked at, so both answers start from
            // the same data and the narrowing happens in memory.
            var all = await s.GetBranchesAsync(ct);
            // A missing or false "mine" returns every branch without resolving the actor. Only
            // mine=true filters by the actor's site scope.
            if (mine != true) return all;
            // SiteScope.ForAsync builds the scope for the resolved actor. This is the only path in
            // this handler that needs an actor.
            var site = await sites.ForAsync(await a.ResolveAsync(u, ct), ct);
            // Where keeps the service's order. If the scope allows none of the branches, the
            // response is an empty list rather than an error.
            return all.Where(b => site.AllowsBranch(b.Id)).ToList();
        }).RequirePermission(Access.Reference);
        // The POST and the PUT below both call SaveBranchAsync and differ only in the id argument:
        // null here, the route id there. Warehouses, registers, price lists, payment methods,
        // suppliers, purchase orders, held documents, stock policies, brands and units repeat this
        // pairing.
        api.MapPost("branches", async (SaveBranchRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
            await s.SaveBranchAsync(await a.ResolveAsync(u, ct), null, r, ct));
        // The {id:guid} constraint is checked during routing, so a segment that is not a GUID
        // finds no match and gets 404 instead of reaching the handler.
        api.MapPut("branches/{id:guid}", async (Guid id, SaveBranchRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
            await s.SaveBranchAsync(await a.ResolveAsync(u, ct), id, r, ct));
        api.MapGet("warehouses", async (bool? mine, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, SiteScope sites, CancellationToken ct) =>
        {
            // As with branches, every warehouse is fetched first, and the list is narrowed
            // afterwards only when asked.
            var all = await s.GetWarehousesAsync(ct);
            // Same rule as branches: only mine=true narrows the list, using AllowsWarehouse.
            if (mine != true) return all;
            var site = await sites.ForAsync(await a.ResolveAsync(u, ct), ct);
            // Each warehouse is tested by its own id, so the filtered list keeps the service's
            // order. It can be empty when the scope allows no warehouse.
            return all.Where(w => site.AllowsWarehouse(w.Id)).ToList();
        }).RequirePermission(Access.Reference);
        api.MapPost("warehouses", async (SaveWarehouseRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
            await s.SaveWarehouseAsync(await a.ResolveAsync(u, ct), null, r, ct));
        api.MapPut("warehouses/{id:guid}", async (Guid id, SaveWarehouseRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
            await s.SaveWarehouseAsync(await a.ResolveAsync(u, ct), id, r, ct));

        // ============ Cajas y listas de precios ============
        api.MapGet("registers", async (StoreService s, CancellationToken ct) => await s.GetRegistersAsync(ct)).RequirePermission(Access.Reference);
        // At routing level, register writes only need the group's authenticated user. The resolved
        // actor travels with the request into SaveRegisterAsync.
        api.MapPost("registers", async (SaveRegisterRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
            await s.SaveRegisterAsync(await a.ResolveAsync(u, ct), null, r, ct));
        api.MapPut("registers/{id:guid}", async (Guid id, SaveRegisterRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
            await s.SaveRegisterAsync(await a.ResolveAsync(u, ct), id, r, ct));

        // Reading price lists needs Access.Reference. The list saves below take the actor instead
        // of a routing permission.
        api.MapGet("price-lists", async (StoreService s, CancellationToken ct) => await s.GetPriceListsAsync(ct)).RequirePermission(Access.Reference);
        api.MapPost("price-lists", async (SavePriceListRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
            await s.SavePriceListAsync(await a.ResolveAsync(u, ct), null, r, ct));
        api.MapPut("price-lists/{id:guid}", async (Guid id, SavePriceListRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
            await s.SavePriceListAsync(await a.ResolveAsync(u, ct), id, r, ct));
        // Presentation prices go through their own PUT and are keyed by the list id from the
        // route.
        api.MapPut("price-lists/{id:guid}/presentation-prices", async (Guid id, PresentationListPriceDto r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
            await s.SetPresentationListPriceAsync(await a.ResolveAsync(u, ct), id, r, ct));
        // search is optional and a missing value reaches the service as null. The list id comes
        // from the route.
        api.MapGet("price-lists/{id:guid}/items", async (Guid id, string? search, StoreService s, CancellationToken ct) => await s.GetPriceListItemsAsync(id, search, ct))
            .RequirePermission(Access.Reference);
        // The list id comes from the route and the product and price from the body. The service
        // result is not returned.
        api.MapPut("price-lists/{id:guid}/items", async (Guid id, SetListPriceRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
        {
            await s.SetListPriceAsync(await a.ResolveAsync(u, ct), id, r, ct);
            // Setting a list price returns 204 with no body, unlike the other saves, which return
            // the service result.
            return Results.NoContent();
        });
        // The literal "product" segment keeps this route apart from price-lists/{id:guid}/items.
        // Here the GUID is a product id, and the answer is that product's prices across lists.
        api.MapGet("price-lists/product/{id:guid}", async (Guid id, StoreService s, CancellationToken ct) => await s.GetProductListPricesAsync(id, ct))
            .RequirePermission(Access.Reference);

        // ============ Métodos de cobro ============
        api.MapGet("payment-methods", async (bool? includeInactive, StoreService s, CancellationToken ct) => await s.GetPaymentMethodsAsync(includeInactive == true, ct))
            .RequirePermission(Access.Reference);
        // Creates a payment method. The PUT below passes the route id to the same
        // SavePaymentMethodAsync.
        api.MapPost("payment-methods", async (SavePaymentMethodRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
            await s.SavePaymentMethodAsync(await a.ResolveAsync(u, ct), null, r, ct));
        api.MapPut("payment-methods/{id:guid}", async (Guid id, SavePaymentMethodRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
            await s.SavePaymentMethodAsync(await a.ResolveAsync(u, ct), id, r, ct));

        // Imagen del método de cobro
        app.MapGet("api/v1/payment-methods/{id:guid}/image", async (Guid id, StoreService s, CancellationToken ct) =>
        {
            // This route is mapped on the root builder, so it answers outside the group's
            // authorization, and ExcludeFromDescription keeps it out of API descriptions.
            // Results.File streams the file from the returned path.
            var p = await s.PaymentMethodImagePathAsync(id, ct);
            // A missing image path gives 404. The content type is chosen from the file's
            // extension.
            return p == null ? Results.NotFound() : Results.File(p, ImageType(p));
        }).ExcludeFromDescription();
        // Binding IFormFile makes this a form endpoint. DisableAntiforgery at the end turns off
        // the antiforgery token check that minimal APIs otherwise apply to form binding.
        api.MapPost("payment-methods/{id:guid}/image", async (Guid id, IFormFile file, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
        {
            // The limit is checked on the file already bound from the form. It bounds what reaches
            // the service, not how much the request may carry. 1 MB is 1,048,576 bytes.
            if (file.Length > 1 * 1024 * 1024) throw new AppException(AppErrorKind.Validation, "image.too_large", "El logo supera 1 MB.");
            // await using disposes the upload stream when the handler returns. The service
            // therefore has to finish reading it before its task completes.
            await using var stream = file.OpenReadStream();
            // The size check above runs before the actor is resolved, so an oversized file is
            // rejected without an actor lookup.
            return await s.SetPaymentMethodImageAsync(await a.ResolveAsync(u, ct), id, stream, file.FileName, ct);
        }).DisableAntiforgery();
        // Deletes the logo image. The QR delete below differs only in qr: true.
        api.MapDelete("payment-methods/{id:guid}/image", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
            await s.DeletePaymentMethodImageAsync(await a.ResolveAsync(u, ct), id, ct));
        // QR estático del método de cobro
        app.MapGet("api/v1/payment-methods/{id:guid}/qr", async (Guid id, StoreService s, CancellationToken ct) =>
        {
            // The trailing true selects the QR image; the same lookup without it returns the logo.
            var p = await s.PaymentMethodImagePathAsync(id, ct, true);
            // Like the logo GET, a missing QR gives 404 and the content type comes from the stored
            // file's extension.
            return p == null ? Results.NotFound() : Results.File(p, ImageType(p));
        }).ExcludeFromDescription();
        // Same form handling and antiforgery opt-out as the logo upload above, with a larger size
        // limit.
        api.MapPost("payment-methods/{id:guid}/qr", async (Guid id, IFormFile file, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
        {
            // QR images may be twice the logo size, 2 MB = 2,097,152 bytes. Both go through
            // SetPaymentMethodImageAsync, and qr: true selects which image is stored.
            if (file.Length > 2 * 1024 * 1024) throw new AppException(AppErrorKind.Validation, "image.too_large", "El QR supera 2 MB.");
            await using var stream = file.OpenReadStream();
            return await s.SetPaymentMethodImageAsync(await a.ResolveAsync(u, ct), id, stream, file.FileName, ct, qr: true);
        }).DisableAntiforgery();
        // qr: true makes the delete target the QR image and leave the logo in place.
        api.MapDelete("payment-methods/{id:guid}/qr", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
            await s.DeletePaymentMethodImageAsync(await a.ResolveAsync(u, ct), id, ct, qr: true));

        // Logo de la empresa
        app.MapGet("api/v1/settings/business/logo", async (SettingsService s, CancellationToken ct) =>
        {
            // The business logo is read outside the authorized group, through the root builder.
            var p = await s.LogoPathAsync(ct);
            // A .svg logo is served as image/svg+xml, and any unknown extension falls back to
            // image/jpeg in ImageType.
            return p == null ? Results.NotFound() : Results.File(p, ImageType(p));
        }).ExcludeFromDescription();
        // This upload reports oversize as "logo.too_large". The payment-method and product uploads
        // report "image.too_large", so clients that key on the code see different codes for the
        // same kind of failure.
        api.MapPost("settings/business/logo", async (IFormFile file, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, SettingsService s, CancellationToken ct) =>
        {
            // The limit matches the payment-method logo: 1 × 1024 × 1024 = 1,048,576 bytes. A file
            // of exactly that size is accepted, because the check is strictly greater-than.
            if (file.Length > 1 * 1024 * 1024) throw new AppException(AppErrorKind.Validation, "logo.too_large", "El logo supera 1 MB.");
            await using var stream = file.OpenReadStream();
            return await s.SetLogoAsync(await a.ResolveAsync(u, ct), stream, file.FileName, ct);
        }).DisableAntiforgery();
        // Deleting the logo returns whatever DeleteLogoAsync returns, not a fixed 204.
        api.MapDelete("settings/business/logo", async (System.Security.Claims.ClaimsPrincipal u, ActorResolver a, SettingsService s, CancellationToken ct) =>
            await s.DeleteLogoAsync(await a.ResolveAsync(u, ct), ct));

        // ============ Asistente de implementación ============
        api.MapGet("onboarding", async (OnboardingService s, CancellationToken ct) => await s.GetAsync(ct)).RequirePermission(Access.Reference);

        // ============ Configuración de tienda ============
        api.MapGet("settings/retail", async (SettingsService s, CancellationToken ct) => await s.GetRetailAsync(ct)).RequirePermission(Access.Reference);
        // Saves the whole retail settings DTO. The display-messages GET further down reads
        // CustomerDisplayMessages from the same settings.
        api.MapPut("settings/retail", async (RetailSettingsDto r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, SettingsService s, CancellationToken ct) =>
            await s.SaveRetailAsync(await a.ResolveAsync(u, ct), r, ct));
        // Only the group's authenticated user is checked at routing. LicenseService is injected
        // beside SettingsService so the handler can read the license before saving.
        api.MapPut("settings/restaurant-mode", async (SetRestaurantModeRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, SettingsService s, LicenseService licenses, CancellationToken ct) =>
        {
            // The module license is read here and passed to the service, which receives both the
            // requested flag and whether Restaurant is licensed. The license status is returned so
            // the caller sees the state after the change.
            var licensed = LicenseService.EnabledModules(licenses.Payload).Contains(ModuleKind.Restaurant);
            // Both the requested flag and the license result go to the service. For example,
            // Enabled = true with no Restaurant module reaches the service with licensed = false.
            await s.SetRestaurantAsync(await a.ResolveAsync(u, ct), r.Enabled, licensed, ct);
            // The response is the license status, not the saved settings. Clients should read the
            // module state from it after toggling.
            return licenses.Status();
        });

        // ============ Kits, variantes e imágenes de producto ============
        api.MapPut("products/{id:guid}/kit", async (Guid id, KitRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct) =>
            await s.SetKitAsync(await a.ResolveAsync(u, ct), id, r, ct));
        // Removes the kit definition from the product given in the route.
        api.MapDelete("products/{id:guid}/kit", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct) =>
            await s.RemoveKitAsync(await a.ResolveAsync(u, ct), id, ct));
        // Lists the product's variants and needs Access.Reference. The matrix PUT below replaces
        // them through SetVariantMatrixAsync.
        api.MapGet("products/{id:guid}/variants", async (Guid id, CatalogService s, CancellationToken ct) => await s.GetVariantsAsync(id, ct))
            .RequirePermission(Access.Reference);
        api.MapPut("products/{id:guid}/variants", async (Guid id, VariantMatrixRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct) =>
            await s.SetVariantMatrixAsync(await a.ResolveAsync(u, ct), id, r, ct));
        // Here the route id is a variant id, not a product id. One variant is updated without
        // sending the whole matrix.
        api.MapPut("variants/{id:guid}", async (Guid id, UpdateVariantRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct) =>
            await s.UpdateVariantAsync(await a.ResolveAsync(u, ct), id, r, ct));
        // Same upload pattern as payment-method images, but CatalogService stores the image
        // against the product.
        api.MapPost("products/{id:guid}/image", async (Guid id, IFormFile file, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct) =>
        {
            // Product images allow 3 MB = 3,145,728 bytes.
            if (file.Length > 3 * 1024 * 1024) throw new AppException(AppErrorKind.Validation, "image.too_large", "La imagen supera 3 MB.");
            await using var stream = file.OpenReadStream();
            return await s.SetImageAsync(await a.ResolveAsync(u, ct), id, stream, file.FileName, ct);
        }).DisableAntiforgery();
        // Deletes the product image. The GET below then answers 404 once the service reports no
        // path.
        api.MapDelete("products/{id:guid}/image", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct) =>
            await s.DeleteImageAsync(await a.ResolveAsync(u, ct), id, ct));
        // Mapped on the root builder and hidden from descriptions, like the other image reads, so
        // product images load without the group's authorization.
        app.MapGet("api/v1/products/{id:guid}/image", async (Guid id, CatalogService s, CancellationToken ct) =>
        {
            var p = await s.ImagePathAsync(id, ct);
            // A missing path gives 404. Otherwise the stored file is served with a type chosen by
            // ImageType.
            return p == null ? Results.NotFound() : Results.File(p, ImageType(p));
        }).ExcludeFromDescription();

        // ============ Punto de venta ============
        api.MapPut("pos/draft/{id:guid}/lines/{lineId:guid}/serials", async (Guid id, Guid lineId, SetSerialsRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.SetSerialsAsync(await a.ResolveAsync(u, ct), id, lineId, r, ct));
        // registerId is optional and passed as-is with the scanned code.
        api.MapGet("pos/availability", async (string code, Guid? registerId, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct) =>
            await s.AvailabilityAsync(code, registerId, await a.ResolveAsync(u, ct), ct)).RequirePermission(Access.Reference);
        // authorizationId is an optional query value passed unchanged to the sale check. The route
        // needs Access.SalesRead.
        api.MapGet("sales/{id:guid}/print/copy", async (Guid id, Guid? authorizationId, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, PosService pos, PrintService s, CancellationToken ct) =>
        {
            // The reprint check runs first and its result is discarded. The ticket is only built
            // after it returns.
            await pos.VerifySaleAsync(await a.ResolveAsync(u, ct), id, true, authorizationId, ct);
            // The ticket is built from the sale id alone. The actor only takes part in the check
            // above.
            return await s.SaleTicketAsync(id, false, ct, true);
        }).RequirePermission(Access.SalesRead);
        // Saving a quote from a POS draft requires the selling license, like the load-quote and
        // layaway routes below.
        api.MapPost("pos/draft/{id:guid}/quote", async (Guid id, SaveQuoteRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CommercialService s, CancellationToken ct) =>
            await s.SaveQuoteFromDraftAsync(await a.ResolveAsync(u, ct), id, r, ct))
            .RequireSellingLicense();
        // Both ids come from the route: the draft the quote is loaded into, and the quote to load.
        api.MapPost("pos/draft/{id:guid}/load-quote/{quoteId:guid}", async (Guid id, Guid quoteId, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CommercialService s, CancellationToken ct) =>
            await s.LoadQuoteAsync(await a.ResolveAsync(u, ct), id, quoteId, ct))
            .RequireSellingLicense();
        // Creates a layaway from the draft in the route. The body carries the layaway's own data.
        api.MapPost("pos/draft/{id:guid}/layaway", async (Guid id, CreateLayawayRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CommercialService s, CancellationToken ct) =>
            await s.CreateLayawayFromDraftAsync(await a.ResolveAsync(u, ct), id, r, ct))
            .RequireSellingLicense();

        // ============ Pantalla del cliente ============
        api.MapPut("pos/display/{registerId:guid}", (Guid registerId, CustomerDisplayDto state, CustomerDisplayStore store) =>
        {
            // UpdatedUtc is stamped by the server through a record copy, overriding whatever the
            // client sent. CustomerDisplayStore keeps one state per register id.
            store.Set(registerId, state with { UpdatedUtc = DateTime.UtcNow });
            // The PUT returns nothing. Displays pick up the change through the GET below.
            return Results.NoContent();
        }).RequirePermission(Access.Sell);
        // Like the other app-mapped GETs here, this is outside the authorized group. Writing
        // display state still needs Access.Sell on the PUT above.
        app.MapGet("api/v1/pos/display/{registerId:guid}", (Guid registerId, CustomerDisplayStore store) =>
        {
            // Get returns null for a register that has never been written since the process
            // started, because the store holds states only in memory.
            var state = store.Get(registerId);
            // A register with no stored state answers 204, not 404. A display polling before the
            // first PUT gets an empty success.
            return state is null ? Results.NoContent() : Results.Ok(state);
        }).ExcludeFromDescription();
        // A null setting becomes an empty string, which gives an empty array. For "Hola\r\n\r\n
        // Gracias " the split gives "Hola", "" and "Gracias", and the empty entry is dropped, so
        // the result is ["Hola", "Gracias"]. TrimEntries also removes the trailing \r.
        app.MapGet("api/v1/pos/display-messages", async (SettingsService s, CancellationToken ct) =>
            ((await s.GetRetailAsync(ct)).CustomerDisplayMessages ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .ExcludeFromDescription();
        // Listing display ads is guarded by the literal permission name "settings.manage" rather
        // than an Access set.
        api.MapGet("display-ads", async (DisplayAdService s, CancellationToken ct) => await s.ListAsync(ct)).RequirePermission(["settings.manage"]);
        // The form is read by hand below. Because no IFormFile is bound, the size limit can be
        // changed before anything reads the body.
        api.MapPost("display-ads", async (HttpRequest req, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, DisplayAdService s, CancellationToken ct) =>
        {
            // The body size limit must be raised before the form is read. That is why this handler
            // takes HttpRequest instead of binding IFormFile. The feature can be missing, or
            // read-only once the body has started to be read; in either case the server's default
            // limit applies. 51 MB here is 51 × 1024 × 1024 = 53,477,376 bytes.
            var sizeFeature = req.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
            // The L suffix makes the product a long, which matches MaxRequestBodySize's type.
            if (sizeFeature != null && !sizeFeature.IsReadOnly) sizeFeature.MaxRequestBodySize = 51L * 1024 * 1024;
            // ReadFormAsync throws on a content type that is not a form. This check turns that
            // case into the same validation error as a missing file.
            if (!req.HasFormContentType) throw new AppException(AppErrorKind.Validation, "displayad.file_required", "Seleccione una imagen o un video.");
            // ReadFormAsync reads the whole form, including the file part, under the limit set
            // above.
            var form = await req.ReadFormAsync(ct);
            // Only the part named "file" is used. Any other file parts in the form are ignored.
            var file = form.Files["file"] ?? throw new AppException(AppErrorKind.Validation, "displayad.file_required", "Seleccione una imagen o un video.");
            // Form fields fall back to defaults when absent. A missing or non-integer
            // durationSeconds gives 8. isActive is true unless it parses as false, so "false"
            // deactivates but "no" or "" leaves the ad active. A missing or malformed branchId
            // gives null.
            var request = new SaveDisplayAdRequest(
                form["title"].ToString(),
                int.TryParse((string?)form["durationSeconds"], out var seconds) ? seconds : 8,
                !bool.TryParse((string?)form["isActive"], out var active) || active,
                Guid.TryParse((string?)form["branchId"], out var branchId) ? branchId : null);
            // file.Length is passed alongside the stream, so the service gets the size without
            // reading the stream.
            await using var stream = file.OpenReadStream();
            // The request built from the form fields goes with the stream, the file name and the
            // length to UploadAsync.
            return await s.UploadAsync(await a.ResolveAsync(u, ct), stream, file.FileName, file.Length, request, ct);
        }).DisableAntiforgery();
        // The literal "order" segment cannot match the {id:guid} route below, so the two PUTs
        // never collide.
        api.MapPut("display-ads/order", async (ReorderDisplayAdsRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, DisplayAdService s, CancellationToken ct) =>
            await s.ReorderAsync(await a.ResolveAsync(u, ct), r, ct));
        // This PUT binds SaveDisplayAdRequest from a JSON body, not a form. It changes an ad's
        // fields without sending a new file.
        api.MapPut("display-ads/{id:guid}", async (Guid id, SaveDisplayAdRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, DisplayAdService s, CancellationToken ct) =>
            await s.SaveAsync(await a.ResolveAsync(u, ct), id, r, ct));
        // The query parameter is named "caja". Renaming it changes the public query string.
        app.MapGet("api/v1/pos/display-playlist", async (Guid? caja, DisplayAdService s, CancellationToken ct) => await s.PlaylistAsync(caja, ct))
            .ExcludeFromDescription();
        // HttpResponse is injected only so the handler can set the cache header before returning
        // the file result.
        app.MapGet("api/v1/display-ads/{id:guid}/file", async (Guid id, DisplayAdService s, HttpResponse res, CancellationToken ct) =>
        {
            var found = await s.FileAsync(id, ct);
            // A null from FileAsync means no ad or no file for this id, and the client gets 404.
            if (found == null) return Results.NotFound();
            // found is a nullable tuple. .Value is safe here because the null case has already
            // returned.
            var (path, contentType) = found.Value;
            // Clients may keep the file for 7 days (7 × 24 × 3600 = 604,800 s) without
            // revalidating. The bytes served for a given id must therefore never change.
            res.Headers.CacheControl = "public, max-age=604800, immutable";
            // Range processing lets video players request partial content and seek without
            // downloading the whole file.
            return Results.File(path, contentType, enableRangeProcessing: true);
        }).ExcludeFromDescription();

        // ============ Existencias y compras ============
        api.MapGet("inventory/stock/{productId:guid}/warehouses", async (Guid productId, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryService s, CancellationToken ct) =>
            await s.GetStockByWarehouseAsync(await a.ResolveAsync(u, ct), productId, ct))
            .RequirePermission([.. Access.Stock, "inventory.other-warehouses"]);
        // skip defaults to 0 and take to 50. A missing onlyWithStock counts as false.
        api.MapGet("inventory/stock-matrix", async (string? search, Guid? categoryId, Guid? branchId, bool? onlyWithStock, int? skip, int? take,
            System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryService s, CancellationToken ct) =>
            await s.StockMatrixAsync(await a.ResolveAsync(u, ct), branchId, categoryId, search, onlyWithStock == true, skip ?? 0, take ?? 50, ct))
            .RequirePermission([.. Access.Stock, "inventory.other-warehouses"]);
        // The operation key comes from the request body, so a client that retries with the same
        // key reaches RunOnceAsync with the same value.
        api.MapPost("inventory/receipts", async (FullPurchaseRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryService s, OperationKeys k, CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct);
            // The actor is resolved once so the key check and the operation use the same one. p =>
            // p.Id gives the id stored against the operation key. The last argument reloads a
            // purchase by that id.
            return await k.RunOnceAsync(r.OperationKey, OperationKind.Purchase, actor, () => s.RegisterPurchaseAsync(actor, r, ct), p => p.Id,
                ct, purchaseId => s.GetPurchaseAsync(purchaseId, ct));
        });
        // The next number is only read here. Registering the receipt is what takes a number.
        api.MapGet("inventory/receipts/next-number", async (InventoryService s, CancellationToken ct) => new NextNumberDto(await s.PeekPurchaseNumberAsync(ct)))
            .RequirePermission(Access.Stock);
        // This overload takes the actor, while the one used after an operation-key lookup takes
        // only the id.
        api.MapGet("inventory/receipts/{id:guid}", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryService s, CancellationToken ct) =>
            await s.GetPurchaseAsync(await a.ResolveAsync(u, ct), id, ct)).RequirePermission(Access.Stock);
        // warehouseId is optional. The product id comes from the route, and both go to the service
        // with the actor.
        api.MapGet("inventory/purchase-info/{id:guid}", async (Guid id, Guid? warehouseId, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryService s, CancellationToken ct) =>
            await s.GetPurchaseProductInfoAsync(await a.ResolveAsync(u, ct), id, warehouseId, ct)).RequirePermission(Access.Stock);

        // ============ Vales de entrada y salida ============
        api.MapPost("inventory/vouchers", async (VoucherRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryVoucherService s, CancellationToken ct) =>
            await s.RegisterAsync(await a.ResolveAsync(u, ct), r, ct));
        // direction is a non-nullable enum, so leaving it out fails binding with 400. The other
        // filters are optional, and paging defaults to skip 0 and take 50.
        api.MapGet("inventory/vouchers", async (VoucherDirection direction, DateOnly? from, DateOnly? to, VoucherConcept? concept, Guid? warehouseId, string? search, int? skip, int? take,
            System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryVoucherService s, CancellationToken ct) =>
            await s.ListAsync(await a.ResolveAsync(u, ct), new VoucherQuery(direction, from, to, concept, warehouseId, search, skip ?? 0, take ?? 50), ct))
            .RequirePermission(Access.Stock);
        // Unlike the list, the report needs both from and to. warehouseId stays optional.
        api.MapGet("inventory/vouchers/report", async (VoucherDirection direction, DateOnly from, DateOnly to, Guid? warehouseId,
            System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryVoucherService s, CancellationToken ct) =>
            await s.ReportAsync(await a.ResolveAsync(u, ct), direction, from, to, warehouseId, ct)).RequirePermission(Access.Stock);
        // The direction is required and picks which voucher sequence is read.
        api.MapGet("inventory/vouchers/next-number", async (VoucherDirection direction, InventoryVoucherService s, CancellationToken ct) => await s.PeekNumberAsync(direction, ct))
            .RequirePermission(Access.Stock);
        // The literal next-number route above cannot be reached through this one, because
        // {id:guid} only matches GUIDs.
        api.MapGet("inventory/vouchers/{id:guid}", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryVoucherService s, CancellationToken ct) =>
            await s.GetAsync(await a.ResolveAsync(u, ct), id, ct)).RequirePermission(Access.Stock);

        // ============ Documentos en espera ============
        api.MapGet("held-documents", async (HeldDocumentKind? kind, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, HeldDocumentService s, CancellationToken ct) =>
            await s.ListAsync(await a.ResolveAsync(u, ct), kind, ct));
        // Reads one held document for the resolved actor. The service receives the actor with the
        // id.
        api.MapGet("held-documents/{id:guid}", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, HeldDocumentService s, CancellationToken ct) =>
            await s.GetAsync(await a.ResolveAsync(u, ct), id, ct));
        // kind on the list above is optional. When it is missing, null reaches ListAsync.
        api.MapPost("held-documents", async (SaveHeldDocumentRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, HeldDocumentService s, CancellationToken ct) =>
            await s.SaveAsync(await a.ResolveAsync(u, ct), null, r, ct));
        api.MapPut("held-documents/{id:guid}", async (Guid id, SaveHeldDocumentRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, HeldDocumentService s, CancellationToken ct) =>
            await s.SaveAsync(await a.ResolveAsync(u, ct), id, r, ct));
        // The result of DeleteAsync is not returned; the answer is the 204 below.
        api.MapDelete("held-documents/{id:guid}", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, HeldDocumentService s, CancellationToken ct) =>
        {
            await s.DeleteAsync(await a.ResolveAsync(u, ct), id, ct);
            // Deleting a held document answers 204 with no body.
            return Results.NoContent();
        });

        // ============ Ajustes ============
        api.MapPost("inventory/adjust", async (FullAdjustmentRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryService s, OperationKeys k, CancellationToken ct) =>
        {
            // The same resolved actor goes to both the key check and RegisterAdjustmentAsync.
            var actor = await a.ResolveAsync(u, ct);
            // Unlike purchases and layaway payments, no reload function is passed for adjustments.
            return await k.RunOnceAsync(r.OperationKey, OperationKind.Adjustment, actor, () => s.RegisterAdjustmentAsync(actor, r, ct), x => x.Id, ct);
        });

        // ============ Proveedores y órdenes de compra ============
        api.MapGet("suppliers", async (string? search, InventoryOpsService s, CancellationToken ct) => await s.GetSuppliersAsync(search, ct))
            .RequirePermission(Access.Purchasing);
        // The paged supplier list defaults to skip 0 and take 50. The unpaged GET above has no
        // paging arguments.
        api.MapGet("suppliers/page", async (string? search, int? skip, int? take, InventoryOpsService s, CancellationToken ct) =>
            await s.GetSuppliersPageAsync(search, skip ?? 0, take ?? 50, ct)).RequirePermission(Access.Purchasing);
        api.MapPost("suppliers", async (SaveSupplierRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.SaveSupplierAsync(await a.ResolveAsync(u, ct), null, r, ct));
        // Updates the supplier given in the route through the same SaveSupplierAsync as the POST.
        api.MapPut("suppliers/{id:guid}", async (Guid id, SaveSupplierRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.SaveSupplierAsync(await a.ResolveAsync(u, ct), id, r, ct));
        // take defaults to 300 and openOnly to false. The service takes ct before the optional
        // filters.
        api.MapGet("purchase-orders", async (bool? openOnly, DateOnly? from, DateOnly? to, string? search, int? take,
            System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.GetPurchaseOrdersAsync(await a.ResolveAsync(u, ct), openOnly == true, ct, from, to, search, take ?? 300))
            .RequirePermission(Access.Purchasing);
        // Reads one purchase order. The list above defaults take to 300.
        api.MapGet("purchase-orders/{id:guid}", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.GetPurchaseOrderAsync(await a.ResolveAsync(u, ct), id, ct)).RequirePermission(Access.Purchasing);
        api.MapPost("purchase-orders", async (SavePurchaseOrderRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.SavePurchaseOrderAsync(await a.ResolveAsync(u, ct), null, r, ct));
        // Updates the purchase order in the route. The status route below changes state through
        // its own method.
        api.MapPut("purchase-orders/{id:guid}", async (Guid id, SavePurchaseOrderRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.SavePurchaseOrderAsync(await a.ResolveAsync(u, ct), id, r, ct));
        // The status segment binds to PurchaseOrderState. A name or number that does not parse
        // fails binding with 400 before the handler runs.
        api.MapPost("purchase-orders/{id:guid}/status/{status}", async (Guid id, PurchaseOrderState status, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.SetPurchaseOrderStatusAsync(await a.ResolveAsync(u, ct), id, status, ct));

        // ============ Traslados ============
        api.MapGet("transfers", async (int? take, DateOnly? from, DateOnly? to, string? search,
            System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.GetTransfersAsync(await a.ResolveAsync(u, ct), take ?? 100, ct, from, to, search)).RequirePermission(Access.Stock);
        // The transfer request body and the actor go to SendTransferAsync. The trailing false is
        // passed positionally.
        api.MapPost("transfers", async (TransferRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.SendTransferAsync(await a.ResolveAsync(u, ct), r, ct, false));
        // Notices are also readable by sellers and table operators, not only inventory roles.
        api.MapGet("transfers/notices", async (System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.GetTransferNoticesAsync(await a.ResolveAsync(u, ct), ct))
            .RequirePermission(["inventory.transfers", "inventory.receive", "sales.create", "tables.operate"]);
        // Reading one transfer accepts Access.Stock plus "inventory.receive", the same names the
        // receive step below uses.
        api.MapGet("transfers/{id:guid}", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.GetTransferAsync(await a.ResolveAsync(u, ct), id, ct))
            .RequirePermission([.. Access.Stock, "inventory.receive"]);
        // Rejecting takes a body. Cancelling further down takes none.
        api.MapPost("transfers/{id:guid}/reject", async (Guid id, RejectTransferRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.RejectTransferAsync(await a.ResolveAsync(u, ct), id, r, ct));
        // PUT on an existing transfer calls ResendTransferAsync with the full TransferRequest, not
        // a partial update.
        api.MapPut("transfers/{id:guid}", async (Guid id, TransferRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.ResendTransferAsync(await a.ResolveAsync(u, ct), id, r, ct));
        // The receive body carries what was received. The trailing false is passed positionally to
        // ReceiveTransferAsync.
        api.MapPost("transfers/{id:guid}/receive", async (Guid id, ReceiveTransferRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.ReceiveTransferAsync(await a.ResolveAsync(u, ct), id, r, ct, false));
        // The literal "sellers" segment never matches {id:guid}. warehouseId is a required query
        // value, and a missing one gives 400.
        api.MapGet("transfers/sellers", async (Guid warehouseId, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.GetTransferSellersAsync(await a.ResolveAsync(u, ct), warehouseId, ct));
        api.MapPost("transfers/{id:guid}/return", async (Guid id, ReturnTransferRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.ReturnTransferAsync(await a.ResolveAsync(u, ct), id, r, ct));
        // Cancel has no body. The service decides from the transfer's current state.
        api.MapPost("transfers/{id:guid}/cancel", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.CancelTransferAsync(await a.ResolveAsync(u, ct), id, ct));

        // ============ Conteo de productos ============
        api.MapGet("counts", async (DateOnly? from, DateOnly? to, string? search, int? take,
            System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.GetCountsAsync(await a.ResolveAsync(u, ct), ct, from, to, search, take ?? 200)).RequirePermission(Access.Stock);
        // take on the count list above defaults to 200, a different default from transfers at 100
        // and quotes at 300.
        api.MapGet("counts/{id:guid}", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.GetCountAsync(await a.ResolveAsync(u, ct), id, ct)).RequirePermission(Access.Stock);
        // Opens a count from the request body. Scans and the final apply refer to it by id.
        api.MapPost("counts", async (OpenCountRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.OpenCountAsync(await a.ResolveAsync(u, ct), r, ct));
        // Each scan is posted separately against the count id in the route.
        api.MapPost("counts/{id:guid}/scan", async (Guid id, CountScanRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.ScanCountAsync(await a.ResolveAsync(u, ct), id, r, ct));
        // The body is optional. With no body AuthorizationId is null and the count is applied
        // without an authorization id.
        api.MapPost("counts/{id:guid}/apply", async (Guid id, ApplyCountRequest? r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.ApplyCountAsync(await a.ResolveAsync(u, ct), id, r?.AuthorizationId, ct));
        // pendingOnly defaults to true, unlike the openOnly flags elsewhere that default to false.
        // With no query value only pending shortages are listed; pendingOnly=false is needed to
        // see them all.
        api.MapGet("inventory/shortages", async (bool? pendingOnly, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.GetShortagesAsync(await a.ResolveAsync(u, ct), pendingOnly ?? true, ct));
        api.MapPost("inventory/shortages/{id:guid}/resolve", async (Guid id, ResolveShortageRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.ResolveShortageAsync(await a.ResolveAsync(u, ct), id, r, ct));
        // Cancels the count in the route. No body is read.
        api.MapPost("counts/{id:guid}/cancel", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.CancelCountAsync(await a.ResolveAsync(u, ct), id, ct));

        // Control de stock
        api.MapGet("inventory/reorder", async (Guid? warehouseId, bool? onlyBelowMin,
            System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.GetReorderSuggestionsAsync(await a.ResolveAsync(u, ct), warehouseId, onlyBelowMin ?? true, ct))
            .RequirePermission(Access.Stock);

        // Mínimo/máximo por producto y almacén
        api.MapGet("inventory/stock-policies", async (Guid? warehouseId, string? search,
            System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StockPolicyService s, CancellationToken ct) =>
            await s.GetAsync(await a.ResolveAsync(u, ct), warehouseId, search, ct));
        // Creates a stock policy. The PUT below passes the route id to the same SaveAsync.
        api.MapPost("inventory/stock-policies", async (SaveStockPolicyRequest r,
            System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StockPolicyService s, CancellationToken ct) =>
            await s.SaveAsync(await a.ResolveAsync(u, ct), null, r, ct));
        api.MapPut("inventory/stock-policies/{id:guid}", async (Guid id, SaveStockPolicyRequest r,
            System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StockPolicyService s, CancellationToken ct) =>
            await s.SaveAsync(await a.ResolveAsync(u, ct), id, r, ct));
        // toWarehouseId is required, fromWarehouseId is optional, and onlyBelowMin defaults to
        // true.
        api.MapGet("inventory/transfer-suggestions", async (Guid toWarehouseId, Guid? fromWarehouseId, bool? onlyBelowMin,
            System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StockPolicyService s, CancellationToken ct) =>
            await s.GetTransferSuggestionsAsync(await a.ResolveAsync(u, ct), toWarehouseId, fromWarehouseId, onlyBelowMin ?? true, ct));

        // Vencimientos y series
        api.MapGet("inventory/lots", async (Guid? productId, bool? onlyExpiring,
            System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.GetLotsAsync(await a.ResolveAsync(u, ct), productId, onlyExpiring == true, ct)).RequirePermission(Access.Stock);
        // Both filters are optional and reach FindSerialsAsync as null when missing. The route
        // needs Access.Serials.
        api.MapGet("inventory/serials", async (string? serial, Guid? productId,
            System.Security.Claims.ClaimsPrincipal u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            await s.FindSerialsAsync(await a.ResolveAsync(u, ct), serial, productId, ct)).RequirePermission(Access.Serials);

        // Trazabilidad integral: documentos que tocaron una serie/lote y movimientos de inventario.
        api.MapGet("inventory/serials/{id:guid}/history", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, TraceabilityService s, CancellationToken ct) =>
            await s.GetSerialHistoryAsync(await a.ResolveAsync(u, ct), id, ct)).RequirePermission(Access.Serials);
        // Lot history is guarded by Access.Stock, while the serial history above uses
        // Access.Serials.
        api.MapGet("inventory/lots/{id:guid}/history", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, TraceabilityService s, CancellationToken ct) =>
            await s.GetLotHistoryAsync(await a.ResolveAsync(u, ct), id, ct)).RequirePermission(Access.Stock);

        // ============ Presupuestos y comercial ============
        api.MapGet("quotes", async (bool? openOnly, string? search, QuoteType? type, DateOnly? from, DateOnly? to, int? take, CommercialService s, CancellationToken ct)
            => await s.GetQuotesAsync(openOnly == true, search, type, ct, from, to, take ?? 300)).RequirePermission(Access.Commercial);
        // Reads a quote by id without resolving an actor. Access.Commercial is checked at routing.
        api.MapGet("quotes/{id:guid}", async (Guid id, CommercialService s, CancellationToken ct) => await s.GetQuoteAsync(id, ct)).RequirePermission(Access.Commercial);
        // Builds the printable quote from the id alone, through PrintService.
        api.MapGet("quotes/{id:guid}/print", async (Guid id, PrintService s, CancellationToken ct) => await s.QuoteAsync(id, ct)).RequirePermission(Access.Commercial);
        api.MapPost("quotes", async (SaveQuoteSheetRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CommercialService s, CancellationToken ct) =>
            await s.CreateQuoteAsync(await a.ResolveAsync(u, ct), r, ct));
        // customerId is optional and is passed as null when missing.
        api.MapGet("quotes/price/{productId:guid}", async (Guid productId, Guid? customerId, CommercialService s, CancellationToken ct) =>
            await s.GetCustomerPriceAsync(productId, customerId, ct)).RequirePermission(Access.Commercial);
        // Cancels the quote in the route on behalf of the resolved actor.
        api.MapPost("quotes/{id:guid}/cancel", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CommercialService s, CancellationToken ct) =>
            await s.CancelQuoteAsync(await a.ResolveAsync(u, ct), id, ct));

        // ============ Apartados ============
        api.MapGet("layaways", async (bool? openOnly, string? search, LayawayStage? stage, DateOnly? from, DateOnly? to, int? take, CommercialService s, CancellationToken ct)
            => await s.GetLayawaysAsync(openOnly == true, search, ct, stage, from, to, take ?? 300)).RequirePermission(Access.Commercial);
        // The literal "counts" segment is separate from layaways/{id:guid}. Unlike the list, it
        // takes no stage and no take.
        api.MapGet("layaways/counts", async (string? search, DateOnly? from, DateOnly? to, CommercialService s, CancellationToken ct)
            => await s.GetLayawayCountsAsync(search, from, to, ct)).RequirePermission(Access.Commercial);
        api.MapGet("layaways/{id:guid}", async (Guid id, CommercialService s, CancellationToken ct) => await s.GetLayawayAsync(id, ct)).RequirePermission(Access.Commercial);
        // Builds the printable layaway from the id alone, like the quote print.
        api.MapGet("layaways/{id:guid}/print", async (Guid id, PrintService s, CancellationToken ct) => await s.LayawayAsync(id, ct)).RequirePermission(Access.Commercial);
        api.MapPost("layaways/{id:guid}/payments", async (Guid id, ReceivePaymentRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CommercialService s, OperationKeys k, CancellationToken ct) =>
        {
            // The actor is resolved once and reused by the payment delegate.
            var actor = await a.ResolveAsync(u, ct);
            // The layaway id taken from the result is reloaded through GetLayawayAsync when a
            // stored id is used.
            return await k.RunOnceAsync(r.OperationKey, OperationKind.LayawayPayment, actor, () => s.PayLayawayAsync(actor, id, r, ct), l => l.Id,
                ct, layawayId => s.GetLayawayAsync(layawayId, ct));
        });
        // Cierre de apartado — crear la venta real, con los pagos del apartado.
        api.MapPost("layaways/{id:guid}/complete", async (Guid id, Guid registerId, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CommercialService s, CancellationToken ct)
            => await s.CompleteLayawayAsync(await a.ResolveAsync(u, ct), id, registerId, ct))
            .RequireSellingLicense();
        // Cancelling a layaway takes a body with the details, unlike cancelling a quote.
        api.MapPost("layaways/{id:guid}/cancel", async (Guid id, CancelLayawayRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CommercialService s, CancellationToken ct) =>
            await s.CancelLayawayAsync(await a.ResolveAsync(u, ct), id, r, ct));

        // ============ Cajón de crédito ============
        api.MapGet("customers/{id:guid}/account", async (Guid id, CommercialService s, CancellationToken ct) => await s.GetCustomerAccountAsync(id, ct)).RequirePermission(Access.Customers);
        // Customer history passes the actor to the service and has no RequirePermission at
        // routing.
        api.MapGet("customers/{id:guid}/history", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CustomerHistoryService s, CancellationToken ct)
            => await s.GetAsync(await a.ResolveAsync(u, ct), id, ct));
        api.MapPost("customers/{id:guid}/payments", async (Guid id, ReceivePaymentRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CommercialService s, OperationKeys k, CancellationToken ct) =>
        {
            // The customer id from the route is captured by the delegate. The operation key comes
            // from the body.
            var actor = await a.ResolveAsync(u, ct);
            // As with adjustments, no reload function is passed here.
            return await k.RunOnceAsync(r.OperationKey, OperationKind.CustomerPayment, actor, () => s.PayCustomerAccountAsync(actor, id, r, ct), x => x.Id, ct);
        });
        api.MapPut("customers/{id:guid}/terms", async (Guid id, SetCreditTermsRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CommercialService s, CancellationToken ct) =>
        {
            // The terms go to SetCreditTermsAsync. Its result is not returned.
            await s.SetCreditTermsAsync(await a.ResolveAsync(u, ct), id, r, ct);
            // Saving credit terms answers 204 with no body.
            return Results.NoContent();
        });
        // Receivables accept any of the listed names according to RequirePermission's own rule,
        // and no actor is resolved.
        api.MapGet("receivables", async (CommercialService s, CancellationToken ct) => await s.GetReceivablesAsync(ct)).RequirePermission(["sales.credit", "customers.manage", "reports.view"]);

        // ============ Anticipos ============
        api.MapGet("advances", async (AdvancePartyKind party, bool? pendingOnly, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, AdvanceService s, CancellationToken ct)
            => await s.GetBalancesAsync(await a.ResolveAsync(u, ct), party, pendingOnly ?? true, ct));
        // party is a required enum query value, so leaving it out gives 400. partyId comes from
        // the route.
        api.MapGet("advances/parties/{partyId:guid}", async (Guid partyId, AdvancePartyKind party, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, AdvanceService s, CancellationToken ct)
            => await s.GetAdvancesAsync(await a.ResolveAsync(u, ct), party, partyId, ct));
        // The advance is recorded through CommercialService, and the value it returns is passed to
        // AdvanceService.GetAsync. The response is therefore AdvanceService's view of the stored
        // advance.
        api.MapPost("customers/{id:guid}/advances", async (Guid id, ReceivePaymentRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CommercialService c, AdvanceService s, CancellationToken ct)
            => await s.GetAsync(await c.ReceiveCustomerAdvanceAsync(await a.ResolveAsync(u, ct), id, r, ct), ct));
        // Pickers de DINERO (id|name): proveedores y usuarios para entregar anticipos
        api.MapGet("pos/suppliers", async (AdvanceService s, CancellationToken ct) => await s.GetCashSuppliersAsync(ct)).RequirePermission(Access.Sell);
        // Employees for cash advances are listed under Access.Sell, the same as the supplier
        // picker above.
        api.MapGet("pos/employees", async (AdvanceService s, CancellationToken ct) => await s.GetCashEmployeesAsync(ct)).RequirePermission(Access.Sell);
        // Like the customer advance above, GiveAsync records the advance and GetAsync reloads it
        // for the response.
        api.MapPost("advances", async (AdvancePartyKind party, GiveAdvanceRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, AdvanceService s, CancellationToken ct)
            => await s.GetAsync(await s.GiveAsync(await a.ResolveAsync(u, ct), party, r, ct), ct));
        // party comes from the query string and partyId from the route. The body says how the
        // advance is applied.
        api.MapPost("advances/parties/{partyId:guid}/apply", async (Guid partyId, AdvancePartyKind party, ApplyAdvanceRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, AdvanceService s, CancellationToken ct)
            => await s.ApplyAsync(await a.ResolveAsync(u, ct), party, partyId, r, ct));
        api.MapGet("advances/{id:guid}/print", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, AdvanceService s, PrintService p, CancellationToken ct) =>
        {
            // The actor-scoped lookup runs for its check and its value is discarded. The print is
            // built only afterwards.
            await s.GetForAsync(await a.ResolveAsync(u, ct), id, ct);
            // PrintService builds the print from the id alone, after the actor-scoped lookup has
            // returned without throwing.
            return await p.AdvanceAsync(id, ct);
        });
        // Prints a receipt by id. The lookup by number below is a separate route.
        api.MapGet("receipts/{id:guid}/print", async (Guid id, PrintService s, CancellationToken ct) => await s.ReceiptAsync(id, ct)).RequirePermission(Access.Commercial);
        // Recibo por número.
        api.MapGet("receipts/number/{number}", async (string number, CommercialService s, CancellationToken ct) => await s.GetReceiptByNumberAsync(number, ct)).RequirePermission(Access.Commercial);

        // ============ Tarjetas de regalo (maestro) ============
        api.MapGet("gift-cards", async (string? search, CommercialService s, CancellationToken ct) => await s.GetGiftCardsAsync(search, ct))
            .RequirePermission(["sales.create", "giftcards.manage"]);
        // Looking up a gift card by code also allows "tables.operate", which the list above does
        // not include.
        api.MapGet("gift-cards/code/{code}", async (string code, CommercialService s, CancellationToken ct) => await s.GetGiftCardAsync(code, ct))
            .RequirePermission(["sales.create", "tables.operate", "giftcards.manage"]);
        // Issuing a card passes the actor and the request to IssueGiftCardAsync.
        api.MapPost("gift-cards", async (IssueGiftCardRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CommercialService s, CancellationToken ct) =>
            await s.IssueGiftCardAsync(await a.ResolveAsync(u, ct), r, ct));
        // Deactivation takes no body. The id comes from the route.
        api.MapPost("gift-cards/{id:guid}/deactivate", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CommercialService s, CancellationToken ct) =>
            await s.DeactivateGiftCardAsync(await a.ResolveAsync(u, ct), id, ct));

        // ============ Mensajería ============
        api.MapGet("settings/messaging", async (System.Security.Claims.ClaimsPrincipal u, ActorResolver a, MessagingService s, CancellationToken ct) =>
            await s.GetSettingsAsync(await a.ResolveAsync(u, ct), ct));
        // Saves the messaging settings that the test route below uses.
        api.MapPut("settings/messaging", async (SaveMessagingSettingsRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, MessagingService s, CancellationToken ct) =>
            await s.SaveSettingsAsync(await a.ResolveAsync(u, ct), r, ct));
        // Sends a test message with the same SendDocumentRequest shape that sales use.
        api.MapPost("settings/messaging/test", async (SendDocumentRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, MessagingService s, CancellationToken ct) =>
            await s.TestAsync(await a.ResolveAsync(u, ct), r, ct));
        api.MapGet("messaging/channels", async (System.Security.Claims.ClaimsPrincipal u, ActorResolver a, MessagingService s, CancellationToken ct) =>
            await s.GetChannelsAsync(await a.ResolveAsync(u, ct), ct));
        // Sends the sale in the route over the channel and recipient in the body.
        api.MapPost("sales/{id:guid}/send", async (Guid id, SendDocumentRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, MessagingService s, CancellationToken ct) =>
            await s.SendSaleAsync(await a.ResolveAsync(u, ct), id, r, ct));

        // ============ Etiquetas e impresión ============
        api.MapPost("labels", async (LabelRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, LabelService s, CancellationToken ct) =>
            await s.BuildLabelsAsync(await a.ResolveAsync(u, ct), r, ct));
        // Shelf tags need "labels.print" and no actor. Only the product ids and the price list id
        // are passed.
        api.MapPost("labels/shelf-tags", async (ShelfTagsRequest r, LabelService s, CancellationToken ct)
            => await s.GetShelfTagsAsync(r.ProductIds, r.PriceListId, ct)).RequirePermission(["labels.print"]);
        // The scale PLU export is built for the resolved actor.
        api.MapGet("labels/scale-plu", async (System.Security.Claims.ClaimsPrincipal u, ActorResolver a, LabelService s, CancellationToken ct) =>
            await s.ExportScalePluAsync(await a.ResolveAsync(u, ct), ct));
        api.MapPost("labels/preview", async (LabelRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, LabelService s, CancellationToken ct) =>
        {
            // The preview is built for the resolved actor and returned as raw PDF bytes.
            var pdf = await s.PreviewLabelsAsync(await a.ResolveAsync(u, ct), r, ct);
            // The PDF is sent as a download named etiquetas.pdf.
            return Results.File(pdf, "application/pdf", "etiquetas.pdf");
        });
        api.MapPost("labels/shelf-tags/pdf", async (ShelfTagsRequest r, LabelService s, CancellationToken ct) =>
        {
            // Same inputs as the shelf-tag list above, rendered as PDF bytes.
            var pdf = await s.ShelfTagsPdfAsync(r.ProductIds, r.PriceListId, ct);
            // The PDF is sent as a download named habladores.pdf.
            return Results.File(pdf, "application/pdf", "habladores.pdf");
        }).RequirePermission(["labels.print"]);

        // ============ Marcas y unidades ============
        api.MapGet("brands", async (CatalogService s, CancellationToken ct) => await s.GetBrandsAsync(ct)).RequirePermission(Access.Reference);
        // Creates a brand. The PUT below passes the route id to the same SaveBrandAsync.
        api.MapPost("brands", async (SaveProductBrandRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct) =>
            await s.SaveBrandAsync(await a.ResolveAsync(u, ct), null, r, ct));
        api.MapPut("brands/{id:guid}", async (Guid id, SaveProductBrandRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct) =>
            await s.SaveBrandAsync(await a.ResolveAsync(u, ct), id, r, ct));
        api.MapGet("units", async (CatalogService s, CancellationToken ct) => await s.GetUnitsAsync(ct)).RequirePermission(Access.Reference);
        // Creates a unit. The PUT below passes the route id to the same SaveUnitAsync.
        api.MapPost("units", async (SaveUnitRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct) =>
            await s.SaveUnitAsync(await a.ResolveAsync(u, ct), null, r, ct));
        api.MapPut("units/{id:guid}", async (Guid id, SaveUnitRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct) =>
            await s.SaveUnitAsync(await a.ResolveAsync(u, ct), id, r, ct));

        // customers is optional. Only customers=true selects the customer template; a missing or
        // false value gives the product template.
        api.MapGet("import-template", async (bool? customers, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct) =>
        {
            // The customer template needs no actor and is built synchronously. The actor is
            // resolved only for the product template.
            var bytes = customers == true ? s.ImportTemplate(customers: true) : await s.ProductTemplateAsync(await a.ResolveAsync(u, ct), ct);
            // The MIME type is the standard one for .xlsx workbooks. The third argument sets the
            // download file name to match the chosen template.
            return Results.File(bytes,
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                customers == true ? "plantilla-clientes.xlsx" : "plantilla-productos.xlsx");
        }).RequirePermission(["catalog.manage", "customers.manage"]);

        // ============ Cuentas por pagar y por cobrar manuales ============
        api.MapGet("payables", async (PayablesService s, CancellationToken ct) => await s.GetPayablesAsync(ct)).RequirePermission(["purchases.manage"]);
        // Reads a supplier's account by id under "purchases.manage". No actor is resolved.
        api.MapGet("suppliers/{id:guid}/account", async (Guid id, PayablesService s, CancellationToken ct) => await s.GetSupplierAccountAsync(id, ct)).RequirePermission(["purchases.manage"]);
        api.MapPost("suppliers/{id:guid}/payments", async (Guid id, PaySupplierRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, PayablesService s, OperationKeys k, CancellationToken ct) =>
        {
            // The actor is resolved before the key check and shared with the payment delegate.
            var actor = await a.ResolveAsync(u, ct);
            // Supplier payments share the operation-key path with OperationKind.SupplierPayment and no
            // reload function.
            return await k.RunOnceAsync(r.OperationKey, OperationKind.SupplierPayment, actor,
                () => s.PaySupplierAsync(actor, id, r, ct), x => x.Id, ct);
        });
        // supplierId is optional and take defaults to 100, the same default as the transfer list.
        api.MapGet("supplier-payments", async (Guid? supplierId, int? take, PayablesService s, CancellationToken ct) => await s.GetSupplierPaymentsAsync(supplierId, take ?? 100, ct)).RequirePermission(["purchases.manage"]);
        // Fiado a clientes (sin factura formal).
        api.MapPost("receivables/manual-debts", async (CreateManualDebtRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, ManualDebtService s, CancellationToken ct) =>
            await s.CreateAsync(await a.ResolveAsync(u, ct), ManualDebtKind.Receivable, r, ct));
        // Deuda manual por número.
        api.MapGet("manual-debts/{number}", async (string number, ManualDebtService s, CancellationToken ct) => await s.GetByNumberAsync(number, ct)).RequirePermission(["sales.credit", "purchases.manage"]);
        // Cuenta por pagar manual a proveedor
        api.MapPost("payables/manual-debts", async (CreateManualDebtRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, ManualDebtService s, CancellationToken ct) =>
            await s.CreateAsync(await a.ResolveAsync(u, ct), ManualDebtKind.Payable, r, ct));

        // The root builder is returned, not the group, so callers keep chaining on routes without
        // the api/v1 prefix.
        return app;
    }

    /// <summary>
    /// Matching is on the lower-cased extension, so "LOGO.PNG" is served as image/png. Anything
    /// else, including no extension, is served as image/jpeg.
    /// </summary>
    private static string ImageType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".avif" => "image/avif",
        ".svg" => "image/svg+xml",
        _ => "image/jpeg",
    };

    /// <summary>
    /// Forwards to ActorResolver.ResolveAsync unchanged.
    /// </summary>
    internal static Task<Actor> ResolveActorAsync(System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, CancellationToken ct) => actors.ResolveAsync(user, ct);
}
