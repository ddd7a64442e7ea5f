using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Common;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>Datos del negocio: su identidad y su despacho (empresa, ciudad, régimen).</summary>
public sealed class SettingsService(IDataStore data, IUnitOfWork uow, ReferenceData reference, IAuditLog audit, IClock clock, IFileVault files, ModuleSwitches switches)
{
    /// <summary>Enciende o apaga el módulo de restaurante y avisa a las cajas en el instante.
    /// Sin licencia no se enciende y con cuentas abiertas no se apaga.</summary>
    public async Task SetRestaurantAsync(Actor actor, bool enabled, bool licensed, CancellationToken ct = default)
    {
        // The permission check comes first, so a caller without rights never sees the licence
        // message.
        actor.Require("settings.manage");

        // La licencia es un candado, no un interruptor. Sin ella no se enciende aunque el toggle diga lo
        // contrario: el mensaje tiene que decirle al operador qué hacer, no solo que algo falló.
        if (enabled && !licensed)
            throw AppException.Conflict("restaurant.not_licensed",
                "Su licencia no incluye el restaurante. Para usarlo, amplíe la licencia con su proveedor.");

        // Only the lowest-Id profile is used. The ordering keeps that choice stable if more than
        // one row exists.
        var business = await data.FirstOrDefaultAsync(data.Query<BusinessProfile>().OrderBy(x => x.Id), ct)
            ?? throw AppException.NotFound("business.not_found", "Complete primero la configuración inicial.");

        // Idempotente: guardar el formulario sin tocar el toggle no es un cambio y no ensucia el rastro.
        if (business.RestaurantOff == !enabled)
            return;

        // No se apaga sobre una cuenta abierta.
        if (!enabled)
        {
            // A bill waiting for payment counts as open just like one still being served.
            var open = await data.CountAsync(data.Query<DiningOrder>().Where(
                o => o.Status == DiningOrderStatus.Open || o.Status == DiningOrderStatus.BillRequested), ct);

            if (open > 0)
            {
                var why = "restaurant.open_orders";
                throw AppException.Conflict(why,
                    $"Hay {open} {(open == 1 ? "cuenta abierta" : "cuentas abiertas")} en mesas o en el mostrador. "
                    + "Cóbrelas o ciérrelas en la caja antes de apagar el restaurante.");
            }
        }

        business.SetRestaurantOff(!enabled);
        audit.Add(new AuditEntry(clock.UtcNow, "settings.restaurant", actor.UserId, null, actor.Terminal,
            enabled ? "Restaurante encendido" : "Restaurante apagado"));
        // Commit before flipping the shared switch. If saving throws, the terminals keep their
        // previous state.
        await uow.SaveChangesAsync(ct);

        // El interruptor mueve el menú, el meseo en el POS y las rutas del API: se le avisa a todas las cajas.
        switches.RestaurantOff = !enabled;
    }

    public async Task<BusinessSettingsDto> GetAsync(CancellationToken ct = default)
    {
        var business = await reference.BusinessAsync(ct);
        return new BusinessSettingsDto(business.Name, business.TaxId, business.CountryCode, business.TimeZoneId,
            business.Address, business.City, business.Phone, business.Email,
            business.TaxRegime, business.TicketHeader, business.TicketFooter, business.ShowTaxBreakdown,
            business.PaperWidthMm,
            business.IsCompany, business.VatRegime, business.Responsibilities,
            business.DepartmentCode, business.TownCode, business.PostalCode, business.TradeName,
            business.TaxNote, business.MaxHeldSales,
            business.LogoFile != null,
            business.LogoFile == null ? null : Path.GetFileNameWithoutExtension(business.LogoFile)[^8..]);
    }

    // ── logo ──────────────────────────────────────────────────────────────────

    /// <summary>Lo sube el administrador y vale para todos los terminales. Se guarda tal como llega,
    /// hasta 1 MB. Y no se aceptan PDF ni SVG: esto acaba embebido en documentos enviados a clientes.</summary>
    public async Task<BusinessSettingsDto> SetLogoAsync(Actor actor, Stream content, string fileName, CancellationToken ct = default)
    {
        actor.Require("settings.manage");

        var business = await RequireBusinessAsync(ct);

        if (!LogoImage.IsAllowed(fileName))
            throw new AppException(AppErrorKind.Validation, "logo.format", "Use una imagen PNG o JPG.");

        await using var buffer = new MemoryStream();
        await content.CopyToAsync(buffer, ct);

        // The whole upload is read into memory before the check. The limit is 1,048,576 bytes, and
        // exactly that size is accepted.
        if (buffer.Length > 1024 * 1024)
            throw new AppException(AppErrorKind.Validation, "logo.too_large", "El logo supera 1 MB.");

        // GetBuffer exposes the whole backing array, which can be longer than the data. Slicing to
        // Length checks only the bytes actually received, without copying them.
        if (LogoImage.Size(buffer.GetBuffer().AsSpan(0, (int)buffer.Length)) is null)
            // Un ZIP renombrado a .png no se guarda.
            throw new AppException(AppErrorKind.Validation, "logo.format", "El archivo no es una imagen PNG o JPG válida.");

        // The buffer was left at its end by the copy. Without rewinding, SaveAsync would read
        // nothing from it.
        buffer.Position = 0;

        // Only a .png name keeps its extension. Every other accepted name is stored as .jpg.
        var extension = Path.GetExtension(fileName).ToLowerInvariant() == ".png" ? ".png" : ".jpg";
        var stored = await files.SaveAsync("businesslogo", extension, buffer, ct);

        // The new file is written before the old one is removed, so a failed write leaves the
        // previous logo in place.
        if (business.LogoFile is { } previous) files.Delete("businesslogo", previous);

        business.SetLogo(stored);
        audit.Add(new AuditEntry(clock.UtcNow, "settings.business_logo", actor.UserId, null, actor.Terminal, "Logo del negocio cambiado"));
        await uow.SaveChangesAsync(ct);

        return await GetAsync(ct);
    }

    public async Task<BusinessSettingsDto> DeleteLogoAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("settings.manage");

        var business = await RequireBusinessAsync(ct);
        if (business.LogoFile is { } previous) files.Delete("businesslogo", previous);

        business.SetLogo(null);
        audit.Add(new AuditEntry(clock.UtcNow, "settings.business_logo", actor.UserId, null, actor.Terminal, "Logo del negocio quitado"));
        await uow.SaveChangesAsync(ct);
        return await GetAsync(ct);
    }

    /// <summary>El archivo para embeber en el ticket, si lo hay.</summary>
    public async Task<string?> LogoPathAsync(CancellationToken ct = default)
    {
        var file = await data.FirstOrDefaultAsync(
            data.Query<BusinessProfile>().OrderBy(x => x.Id).Select(x => x.LogoFile), ct);

        return file is null ? null : files.Resolve("businesslogo", file);
    }

    private async Task<BusinessProfile> RequireBusinessAsync(CancellationToken ct)
        => await data.FirstOrDefaultAsync(data.Query<BusinessProfile>().OrderBy(x => x.Id), ct)
           ?? throw AppException.NotFound("business.not_found", "Complete primero la configuración inicial.");

    public async Task<BusinessSettingsDto> SaveAsync(Actor actor, BusinessSettingsDto r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");

        var business = await data.FirstOrDefaultAsync(data.Query<BusinessProfile>().OrderBy(x => x.Id), ct)
            ?? throw AppException.NotFound("business.not_found", "Complete primero la configuración inicial.");

        // The comparison trims the request and ignores case, so " co" against "CO" is not a
        // change. A null request code counts as a change unless the stored code is null too.
        var countryChanged = !string.Equals(business.CountryCode, r.CountryCode?.Trim(), StringComparison.OrdinalIgnoreCase);
        // When the country is unchanged, the pack comes from the stored code, so request
        // formatting never reaches it.
        var pack = reference.Countries.Get(countryChanged ? r.CountryCode : business.CountryCode);

        // El país gobierna los impuestos, la moneda y el documento: no se cambia a mitad de la operación.
        if (countryChanged && await data.AnyAsync(data.Query<Sale>(), ct))
            throw AppException.Conflict("business.country_locked",
                "El país no se puede cambiar porque el negocio ya tiene ventas: los impuestos, la moneda y los documentos dependen de él.");

        // The stored code is the pack's own Code, not the raw request text. A null tax ID is
        // normalised as an empty string.
        business.Update(r.Name, pack.TaxIds.NormalizeBusinessTaxId(r.TaxId ?? ""), pack.Code, r.TimeZoneId);
        BusinessTime.Use(business.TimeZoneId);
        business.UpdateContact(r.Address, r.Phone, r.Email);

        // Countries with a town catalogue resolve by TownCode; the rest resolve by the free-text
        // City.
        var picked = pack.Business.ResolveLocation(r.DepartmentCode, pack.Business.Division2Catalog ? r.TownCode : r.City);
        // An unknown regime code falls back to the country's first regime. This requires every
        // pack to list at least one.
        var regime = pack.Business.Regimes.FirstOrDefault(x => x.Code == r.VatRegime) ?? pack.Business.Regimes[0];
        business.UpdateFiscal(r.IsCompany, regime.Code, r.Responsibilities, picked.Division1, picked.TownCode,
            picked.CityName, r.PostalCode, r.TradeName, r.TaxNote, regime.Name);
        business.UpdateTicket(r.TicketHeader, r.TicketFooter, r.ShowTaxBreakdown, r.PaperWidthMm);
        business.UpdatePos(r.MaxHeldSales);

        // The label is the country's term for the tax ID, or "ID" when the pack has none, e.g.
        // "Shop · ID 900123".
        audit.Add(new AuditEntry(clock.UtcNow, "settings.business", actor.UserId, null, actor.Terminal,
            $"{business.Name} · {pack.Terms.GetValueOrDefault("id_tributario", "ID")} {business.TaxId}"));
        await uow.SaveChangesAsync(ct);

        // Country data is ensured only after the settings are committed, and only when the country
        // actually changed.
        if (countryChanged) await reference.EnsureCountryDataAsync(pack, ct);

        return await GetAsync(ct);
    }

    /// <summary>Lo que decide cómo se vende y se mide: balanza, vencimientos, impresión.
    /// Son ajustes del negocio, no del operador: con quién se use el POS no cambia el peso de la fruta.</summary>
    public async Task<RetailSettingsDto> GetRetailAsync(CancellationToken ct = default)
    {
        var business = await reference.BusinessAsync(ct);

        // The name is null when the id points to no customer.
        var consumer = business.DefaultCustomerId is { } id
            ? await data.FindAsync<Customer>(id, ct) : null;

        // The valuation method is stored as an int. This cast and the one in SaveRetailAsync must
        // stay in step with the enum values.
        return new RetailSettingsDto((ValuationKind)business.ValuationMethod, business.ScalePrefixFrom, business.ScalePrefixTo,
            business.ScalePluDigits, business.ScaleValueIsPrice,
            business.CustomerDisplayMessages, business.ExpiryWarningDays,
            business.SuggestedTipPercent, business.KitchenWarnMinutes, business.KitchenLateMinutes,
            business.LoyaltyEnabled, business.LoyaltyAmountPerPoint, business.LoyaltyPointValue, business.LoyaltyMinRedeem,
            business.CounterSalesEnabled, business.AskGuestsOnOpen, business.GroupSameProducts, business.KitchenSendOnBill,
            (KitchenOutputKind)business.KitchenOutput, (SellerModeKind)business.SellerMode,
            (PosCustomerKind)business.PosCustomer, business.DefaultCustomerId, consumer?.Name);
    }

    public async Task<RetailSettingsDto> SaveRetailAsync(Actor actor, RetailSettingsDto r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");

        var business = await data.FirstOrDefaultAsync(data.Query<BusinessProfile>().OrderBy(x => x.Id), ct)
            ?? throw AppException.NotFound("business.not_found", "Complete primero la configuración inicial.");

        business.UpdateRetail((int)r.Valuation, r.ScalePrefixFrom, r.ScalePrefixTo,
            r.ScalePluDigits, r.ScaleValueIsPrice, r.CustomerDisplayMessages, r.ExpiryWarningDays);

        business.UpdateRestaurant(r.SuggestedTipPercent, r.KitchenWarnMinutes, r.KitchenLateMinutes);
        business.SetCounterSales(r.CounterSalesEnabled);
        business.SetAskGuests(r.AskGuests);
        business.SetGroupSameProducts(r.GroupSameProducts);
        business.SetSellerMode((SellerMode)r.SellerMode);
        // Quién compra y cómo se escoge. Un cliente caído o inexistente se rechaza antes de
        // guardar: «final» sin cliente, o un «elegir» sin uno, dejaría la caja sin manera
        // de empezar una venta.
        var mode = r.PosCustomer;
        if (mode == PosCustomerKind.Fixed)
        {
            // A missing id is rejected the same way as an unknown one.
            var chosen = r.DefaultCustomerId is { } dcid ? await data.FindAsync<Customer>(dcid, ct) : null;
            if (chosen is null || !chosen.IsActive || chosen.DeletedUtc is not null)
                throw AppException.Conflict("settings.default_customer",
                    "Elija un cliente activo para empezar cada venta.");
            // Final consumer is never a *choice* — the switch for it is its own radio.
            if (chosen.IsFinalConsumer) mode = PosCustomerKind.FinalConsumer;
        }
        business.SetPosCustomer((PosCustomerMode)mode, r.DefaultCustomerId);
        business.SetKitchenFlow(r.KitchenSendOnBill, (KitchenOutput)r.KitchenOutput);
        business.UpdateLoyalty(r.LoyaltyEnabled, r.LoyaltyAmountPerPoint, r.LoyaltyPointValue, r.LoyaltyMinRedeem);

        audit.Add(new AuditEntry(clock.UtcNow, "settings.retail", actor.UserId, null, actor.Terminal,
            "Inventario, balanza, restaurante y puntos"));
        await uow.SaveChangesAsync(ct);
        return await GetRetailAsync(ct);
    }
}
