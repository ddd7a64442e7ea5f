using Lanverex.Application.Abstractions;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Currencies;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>Datos de referencia: siembra inicial, sucursal, bodegas, clientes, monedas y tasas.</summary>
public sealed class ReferenceData
{
    /// <summary>
    /// Sort order is (index + 1) * 10, so the units get 10, 20, … 200 with gaps between them.
    /// AllowDecimals is false for counted units such as UND, CAJA or DOC and true for measured
    /// ones.
    /// </summary>
    private static readonly (string Code, string Name, bool AllowDecimals)[] DefaultUnits =
    {
        ("UND", "UNIDAD", false), ("KG", "KILOGRAMO", true), ("G", "GRAMO", true), ("LB", "LIBRA", true),
        ("L", "LITRO", true), ("ML", "MILILITRO", true), ("GL", "GALÓN", true),
        ("M", "METRO", true), ("CM", "CENTÍMETRO", true), ("M2", "METRO CUADRADO", true),
        ("CAJA", "CAJA", false), ("PAQ", "PAQUETE", false), ("DOC", "DOCENA", false), ("PAR", "PAR", false),
        ("ROL", "ROLLO", false), ("BOL", "BOLSA", false), ("BOT", "BOTELLA", false), ("LATA", "LATA", false),
        ("SRV", "SERVICIO", false), ("HR", "HORA", true)
    };

    private readonly IDataStore data;
    private readonly IUnitOfWork uow;
    private readonly IFileVault files;
    private readonly Lanverex.Countries.CountryRegistry countries;
    private readonly ModuleSwitches? switches;

    public ReferenceData(IDataStore data, IUnitOfWork uow, IFileVault files, Lanverex.Countries.CountryRegistry countries,
        ModuleSwitches? switches = null)
    {
        this.data = data;
        this.uow = uow;
        this.files = files;
        this.countries = countries;
        this.switches = switches;
    }

    /// <summary>Siembra base y la del país de la sociedad (cuentas, impuestos, monedas); seguro de repetir.</summary>
    public async Task EnsureAsync(CancellationToken ct = default)
    {
        // Each step adds only what is absent, so repeated runs add nothing new. Most tables are
        // seeded only when completely empty, so a deleted default row is not restored while any
        // other row remains.
        if (!await data.AnyAsync<Customer>(data.Query<Customer>().Where(c => c.IsFinalConsumer), ct))
        {
            data.Add(Customer.CreateFinalConsumer());
        }

        // The branch is resolved or created first because the warehouse and register below take
        // its Id.
        var branch = await data.FirstOrDefaultAsync(data.Query<Branch>().Where(b => b.IsDefault), ct);
        if (branch is null)
        {
            branch = new Branch("PRINCIPAL", "Sucursal principal", isDefault: true);
            data.Add(branch);
        }

        if (!await data.AnyAsync(data.Query<Warehouse>(), ct))
        {
            data.Add(new Warehouse("Bodega principal", branch.Id, isDefault: true));
        }

        if (!await data.AnyAsync(data.Query<CashRegister>(), ct))
        {
            data.Add(new CashRegister("CAJA-1", "Caja 1", branch.Id));
        }

        var series = await data.ListAsync(data.Query<DocumentSeries>(), ct);
        // Series are matched by Kind, so a missing kind is added even when other series exist.
        foreach (var def in DocumentSeries.Defaults().Where(d => series.All(x => x.Kind != d.Kind)))
        {
            data.Add(def);
        }

        await EnsurePaymentMethodsAsync(PaymentMethodConfig.SystemDefaults(), ct);

        if (!await data.AnyAsync(data.Query<CashConcept>(), ct))
        {
            foreach (var concept in CashConcept.Defaults())
            {
                data.Add(concept);
            }
        }

        if (!await data.AnyAsync(data.Query<UnitOfMeasure>(), ct))
        {
            for (var i = 0; i < DefaultUnits.Length; i++)
            {
                var (code, name, allowDecimals) = DefaultUnits[i];
                data.Add(new UnitOfMeasure(code, name, allowDecimals, (i + 1) * 10));
            }
        }

        if (!await data.AnyAsync(data.Query<DiningZone>(), ct))
        {
            data.Add(new DiningZone("SALÓN", 10));
        }

        if (!await data.AnyAsync(data.Query<KitchenStation>(), ct))
        {
            data.Add(new KitchenStation("COCINA", 10));
            data.Add(new KitchenStation("BAR", 20));
        }

        // Saved before the country pass, so that pass's queries can see the base rows, such as the
        // system payment methods whose names it compares.
        await uow.SaveChangesAsync(ct);

        // Con la sociedad ya creada se siembran también los datos de su país.
        var business = await data.FirstOrDefaultAsync(data.Query<BusinessProfile>().OrderBy(b => b.Id), ct);
        // On a first run there is no business profile yet, so the country data waits for a later
        // call.
        if (business is not null)
        {
            await EnsureCountryDataAsync(countries.Get(business.CountryCode), ct);
        }
    }

    /// <summary>Cuentas, impuestos, medios de pago, retenciones y monedas del país dado.</summary>
    public async Task EnsureCountryDataAsync(Lanverex.Countries.ICountryPack pack, CancellationToken ct = default)
    {
        if (!await data.AnyAsync(data.Query<TaxRate>(), ct))
        {
            foreach (var tax in pack.Seeds.TaxRates())
            {
                data.Add(tax);
            }
        }

        // Accounts are matched by code one by one, unlike taxes and retentions, which are seeded
        // only into an empty table.
        var codes = (await data.ListAsync(data.Query<LedgerAccount>().Select(a => a.Code), ct)).ToHashSet();
        foreach (var (code, name, nature) in pack.Seeds.ChartOfAccounts().Where(a => !codes.Contains(a.Code)))
        {
            data.Add(new LedgerAccount(code, name, nature, true));
        }

        await EnsurePaymentMethodsAsync(pack.Seeds.PaymentMethods(), ct);

        if (!await data.AnyAsync(data.Query<RetentionConcept>(), ct))
        {
            foreach (var retention in pack.Seeds.Retentions())
            {
                data.Add(retention);
            }
        }

        await EnsureCurrenciesAsync(pack, ct);
        await uow.SaveChangesAsync(ct);

        // Lo que el país trae se aplica al sembrar el país.
        UseCountry(pack);

        // When no switches were injected, the module flags are left as they are.
        if (switches is not null)
        {
            switches.PayrollOff = !pack.Profile.HasPayroll;
            switches.EInvoicingOff = !pack.Profile.HasDianInvoicing;
        }
    }

    /// <summary>Aplica el formato del país y sus reglas de documento.</summary>
    public static void UseCountry(Lanverex.Countries.ICountryPack pack)
    {
        Lanverex.Contracts.CountryFormat.Use(Lanverex.Countries.CountryRegistry.Describe(pack));
        Lanverex.Domain.Customers.CustomerDocuments.UseCountryRules(pack.TaxIds.PartyDocuments);
    }

    /// <summary>Monedas y tipos de tasa del país; fija las monedas de la sociedad si su legal es otra.</summary>
    private async Task EnsureCurrenciesAsync(Lanverex.Countries.ICountryPack pack, CancellationToken ct)
    {
        var currencies = await data.ListAsync(data.Query<Currency>(), ct);
        foreach (var currency in pack.Seeds.Currencies().Where(c => currencies.All(x => x.Code != c.Code)))
        {
            data.Add(currency);
        }

        var types = await data.ListAsync(data.Query<ExchangeRateType>(), ct);
        foreach (var type in pack.Seeds.RateTypes().Where(t => types.All(x => x.Code != t.Code)))
        {
            data.Add(type);
            // Newly added types are also kept in the in-memory list, because the price-type lookup
            // below must find them before they are saved.
            types.Add(type);
        }

        var business = await data.FirstOrDefaultAsync(data.Query<BusinessProfile>().OrderBy(b => b.Id), ct);
        if (business is null)
        {
            return;
        }

        var legal = pack.Profile.LegalCurrency.Code;
        // Currencies are set only when the legal currency differs. Once they match, later runs
        // leave the business's currency settings alone.
        if (business.LegalCurrency == legal)
        {
            return;
        }

        // Returns null when the country's default price type is missing or deleted, and that null
        // is passed on as the price rate type.
        var priceType = types.FirstOrDefault(t => t.Code == pack.Seeds.DefaultPriceRateType && t.DeletedUtc == null);
        business.SetCurrencies(legal, pack.Profile.ReferenceCurrency.Code, priceType?.Id, false, pack.Seeds.ForeignPaymentTaxPercent);
    }

    public async Task<CashRegister> RegisterAsync(Guid registerId, CancellationToken ct)
        => await data.FindAsync<CashRegister>(registerId, ct) ?? throw AppException.NotFound("cash.register_not_found", "Caja no encontrada.");

    public Task RequireBranchAccessAsync(Actor? actor, Guid registerId, CancellationToken ct)
        => new SiteScope(data).RequireRegisterAsync(actor, registerId, ct);

    public async Task<Guid> WarehouseForRegisterAsync(Guid registerId, CancellationToken ct)
    {
        var register = await RegisterAsync(registerId, ct);
        return await SalesWarehouseIdAsync(register.BranchId, ct);
    }

    /// <summary>La sucursal principal; error si no hay.</summary>
    public async Task<Branch> DefaultBranchAsync(CancellationToken ct)
        => await data.FirstOrDefaultAsync(data.Query<Branch>().Where(b => b.IsDefault), ct)
           ?? throw new InvalidOperationException("No hay sucursal principal.");

    public async Task<Guid> DefaultWarehouseIdAsync(CancellationToken ct)
    {
        var branch = await DefaultBranchAsync(ct);
        return await SalesWarehouseIdAsync(branch.Id, ct);
    }

    /// <summary>La bodega de venta de la sucursal: la predeterminada o la primera activa; error si no hay.</summary>
    public async Task<Guid> SalesWarehouseIdAsync(Guid branchId, CancellationToken ct)
    {
        // An active default warehouse wins. Failing that, the active warehouse first by name is
        // used, so an inactive default is never chosen.
        var bodega = await data.FirstOrDefaultAsync(data.Query<Warehouse>()
            .Where(w => w.BranchId == branchId && w.IsDefault && w.IsActive), ct)
            ?? await data.FirstOrDefaultAsync(data.Query<Warehouse>()
            .Where(w => w.BranchId == branchId && w.IsActive).OrderBy(w => w.Name), ct);
        return bodega?.Id ?? throw new AppException(AppErrorKind.Conflict, "warehouse.none", "La sucursal no tiene bodegas activas.");
    }

    /// <summary>La bodega donde la sucursal vende: la predeterminada o la primera activa, sin exigir una.</summary>
    public async Task<Guid?> SalesWarehouseOrNullAsync(Guid branchId, CancellationToken ct)
    {
        var bodega = await data.FirstOrDefaultAsync(data.Query<Warehouse>()
            .Where(w => w.BranchId == branchId && w.IsDefault && w.IsActive), ct)
            ?? await data.FirstOrDefaultAsync(data.Query<Warehouse>()
            .Where(w => w.BranchId == branchId && w.IsActive).OrderBy(w => w.Name), ct);
        return bodega?.Id;
    }

    /// <summary>El cliente con que arranca una venta: el predeterminado de la sociedad si sigue vigente,
    /// si no el consumidor final, junto con si el punto de venta exige elegir cliente.</summary>
    public async Task<(Guid CustomerId, bool Required)> StartingCustomerAsync(CancellationToken ct)
    {
        var business = await BusinessAsync(ct);
        // The configured customer is used only in Fixed mode and only while it is active and not
        // deleted. Otherwise the sale falls back to the final consumer.
        if (business.PosCustomer == PosCustomerMode.Fixed && business.DefaultCustomerId is { } id
            && await data.AnyAsync(data.Query<Customer>().Where(c => c.Id == id && c.IsActive && c.DeletedUtc == null), ct))
        {
            return (id, false);
        }

        var consumer = await FinalConsumerAsync(ct);
        // Required is true only in Ask mode, so the cashier must replace the final consumer.
        return (consumer.Id, business.PosCustomer == PosCustomerMode.Ask);
    }

    /// <summary>El cliente del pedido: null para el consumidor final, salvo que el punto de venta exija cliente.</summary>
    public async Task<Guid?> OrderCustomerAsync(Guid? customerId, CancellationToken ct)
        => customerId is null || customerId == (await FinalConsumerAsync(ct)).Id && await BusinessAsync(ct) is not { PosCustomer: PosCustomerMode.Ask }
            ? null
            : customerId;

    public async Task<Customer> FinalConsumerAsync(CancellationToken ct)
        => await data.FirstOrDefaultAsync(data.Query<Customer>().Where(c => c.IsFinalConsumer), ct)
           ?? throw new InvalidOperationException("No existe el consumidor final.");

    /// <summary>Agrega los medios por defecto que falten (por nombre, sin distinguir mayúsculas) y les aplica su logo.</summary>
    private async Task EnsurePaymentMethodsAsync(IEnumerable<PaymentMethodConfig> defaults, CancellationToken ct)
    {
        var methods = await data.ListAsync(data.Query<PaymentMethodConfig>(), ct);
        // Names are compared ignoring case. Existing methods stay in the list, so their logos are
        // checked too.
        foreach (var method in defaults.Where(d => methods.All(x => !x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase))))
        {
            data.Add(method);
            // Adding the new method to the list also makes a later duplicate name in the same
            // defaults list match it.
            methods.Add(method); // dos listas con el mismo renglón no se duplican
        }

        await ApplyDefaultLogosAsync(methods, ct);
    }

    /// <summary>Si es de los de fábrica (los del sistema o los del país activo).</summary>
    public async Task<bool> IsFactoryPaymentMethodAsync(string name, CancellationToken ct)
    {
        var pack = await CountryAsync(ct);
        return PaymentMethodConfig.SystemDefaults().Concat(pack.Seeds.PaymentMethods())
            .Any(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Los países instalados.</summary>
    public Lanverex.Countries.CountryRegistry Countries => countries;

    public async Task<Lanverex.Countries.ICountryPack> CountryAsync(CancellationToken ct)
    {
        var business = await BusinessAsync(ct);
        return countries.Get(business.CountryCode);
    }

    public async Task<Lanverex.Contracts.CountryInfoDto> CountryInfoAsync(CancellationToken ct)
        => Lanverex.Countries.CountryRegistry.Describe(await CountryAsync(ct));

    /// <summary>Pone el logo incluido a los medios sin logo asentado o cuya imagen ya no está en la bóveda.</summary>
    private async Task ApplyDefaultLogosAsync(IEnumerable<PaymentMethodConfig> methods, CancellationToken ct)
    {
        foreach (var method in methods)
        {
            // Missing means a file name is recorded but the vault can no longer resolve it. A
            // method with no file at all is not missing.
            var missing = method.ImageFile is { } file && files.Resolve(PaymentImagesFolder, file) is null;
            if (method.LogoSettled && !missing)
            {
                continue;
            }

            // A method with a present image that is not yet settled is re-set with the same file,
            // which marks its logo as set.
            if (method.ImageFile is not null && !missing)
            {
                method.SetImage(method.ImageFile);
                continue;
            }

            // Await using accepts a null stream, so no separate disposal path is needed.
            await using var logo = DefaultLogo(method.Name);
            if (logo is null)
            {
                // With no bundled logo, the image is cleared only if its file vanished. A method
                // with no image stays unsettled and is retried on later runs.
                if (missing)
                {
                    method.SetImage(null);
                }

                continue;
            }

            method.SetImage(await files.SaveAsync(PaymentImagesFolder, ".webp", logo, ct));
        }
    }

    /// <summary>El logo incluido en el ensamblado para el medio de pago (null si no hay).</summary>
    public static Stream? DefaultLogo(string methodName)
    {
        // The slug must match the embedded resource name exactly. For example, " Tarjeta Débito "
        // becomes "tarjeta-débito", giving the resource "PaymentLogos/tarjeta-débito.webp";
        // accents are kept.
        var slug = methodName.Trim().ToLowerInvariant().Replace(' ', '-');
        return typeof(ReferenceData).Assembly.GetManifestResourceStream("PaymentLogos/" + slug + ".webp");
    }

    /// <summary>Carpeta virtual de las imágenes de los medios de pago en la bóveda.</summary>
    public const string PaymentImagesFolder = "paymentimages";

    /// <summary>Carpeta virtual del logo de la sociedad en la bóveda.</summary>
    public const string BusinessLogoFolder = "businesslogo";

    /// <summary>El contenido del logo de la sociedad (null si no hay o no se pudo leer).</summary>
    public byte[]? BusinessLogo(BusinessProfile business)
    {
        // Returns null without touching the disk when no file is recorded or the vault cannot
        // resolve it.
        if (business.LogoFile is null || files.Resolve(BusinessLogoFolder, business.LogoFile) is not { } path)
        {
            return null;
        }

        try
        {
            // Only an IOException is turned into null.
            return File.ReadAllBytes(path);
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>El logo ya listo para una etiqueta HTML (null si no hay o no leyó).</summary>
    public string? BusinessLogoDataUrl(BusinessProfile business)
        => BusinessLogo(business) is { } bytes
            ? "data:" + Lanverex.Contracts.LogoImage.ContentType(business.LogoFile) + ";base64," + Convert.ToBase64String(bytes)
            : null;

    // La sociedad se recuerda mientras el contexto la siga rastreando.
    private BusinessProfile? _business;

    public async Task<BusinessProfile> BusinessAsync(CancellationToken ct)
    {
        // The cached profile is reused only while the context still tracks it. After the context
        // drops it, the profile is read again.
        if (_business is { } hoy && data.IsTracked(hoy))
        {
            return hoy;
        }

        var encontrado = await data.FirstOrDefaultAsync(data.Query<BusinessProfile>().OrderBy(b => b.Id), ct);
        _business = encontrado;
        // With no profile stored, a new unsaved default is built on every call and is not cached,
        // so changes made to it are not kept.
        return _business ?? new BusinessProfile("Mi negocio", "", "CO", "America/Bogota");
    }

    // La conversión se recuerda por lista de precios.
    private readonly Dictionary<Guid, PriceConversion> _conversions = new();

    /// <summary>La conversión de los precios del catálogo a la moneda legal; <see cref="PriceConversion.None"/> sin ella.</summary>
    public async Task<PriceConversion> PriceConversionAsync(Guid? priceListId, CancellationToken ct)
    {
        // A null price list is cached under Guid.Empty. Entries stay for the life of this
        // instance, so the rate and stale flag are those of the first call.
        if (_conversions.TryGetValue(priceListId ?? Guid.Empty, out var hecha))
        {
            return hecha;
        }

        var business = await BusinessAsync(ct);
        var pack = await CountryAsync(ct);
        var rounding = pack.Profile.Rounding;
        var conversion = !business.UsesReferenceCurrency
            ? PriceConversion.None(rounding)
            : await ForeignConversionAsync(priceListId, business, rounding, ct);
        _conversions[priceListId ?? Guid.Empty] = conversion;
        return conversion;
    }

    /// <summary>La conversión cuando los precios se entran en la moneda de referencia.</summary>
    private async Task<PriceConversion> ForeignConversionAsync(Guid? priceListId, BusinessProfile business,
        RoundingPolicy rounding, CancellationToken ct)
    {
        // The rate type comes from the price list, then from the business. A list that is not
        // found, or that has no rate type, falls back to the business's type.
        var typeId = priceListId is { } listId
            ? await data.FirstOrDefaultAsync(data.Query<PriceList>().Where(l => l.Id == listId).Select(l => l.RateTypeId), ct)
              ?? business.PriceRateTypeId
              ?? throw new AppException(AppErrorKind.Validation, "rate.price_type_missing",
                  $"Los precios están en {business.ReferenceCurrency} y no se eligió con qué tasa convertirlos: elíjala en Configuración › Monedas y tasas.")
            : business.PriceRateTypeId
              ?? throw new AppException(AppErrorKind.Validation, "rate.price_type_missing",
                  $"Los precios están en {business.ReferenceCurrency} y no se eligió con qué tasa convertirlos: elíjala en Configuración › Monedas y tasas.");
        var now = DateTime.UtcNow;
        // The latest rate already in effect is taken; future-dated rates are ignored, and ties on
        // time go to the highest Id.
        var rate = await data.FirstOrDefaultAsync(data.Query<ExchangeRate>()
            .Where(x => x.RateTypeId == typeId && x.EffectiveUtc <= now)
            .OrderByDescending(x => x.EffectiveUtc).ThenByDescending(x => x.Id), ct);
        if (rate is null)
        {
            var tipo = await data.FirstOrDefaultAsync(data.Query<ExchangeRateType>().Where(t => t.Id == typeId).Select(t => t.Name), ct);
            throw new AppException(AppErrorKind.Validation, "rate.missing",
                $"No hay tasa {tipo} cargada para convertir los precios en {business.ReferenceCurrency}: cárguela en Configuración › Monedas y tasas.");
        }

        // A rate counts as stale when its local day is before today's local day. For example, in a
        // UTC−5 zone a rate effective at 04:00 UTC falls at 23:00 on the previous local day, so it
        // is stale at 10:00 local the next day.
        var stale = LocalDay(rate.EffectiveUtc, business.TimeZoneId) < LocalDay(now, business.TimeZoneId);
        return new PriceConversion(business.ReferenceCurrency, typeId, rate.Value, rounding, stale);
    }

    private static DateOnly LocalDay(DateTime utc, string timeZoneId)
    {
        TimeZoneInfo zone;
        try
        {
            zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // An unknown or invalid zone falls back to UTC rather than failing the sale.
            zone = TimeZoneInfo.Utc;
        }

        // SpecifyKind prevents ConvertTimeFromUtc from throwing on a value whose Kind is Local.
        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone));
    }

    /// <summary>La tasa del medio de pago y sus decimales; error si no hay tasa cargada.</summary>
    public async Task<(Guid RateTypeId, decimal Rate, int Decimals)> PaymentRateAsync(string currency, Guid? rateTypeId, CancellationToken ct)
    {
        // An explicit type id is used as stored, with no check of currency, active state or
        // deletion. Without an id, the active, non-deleted official type for the currency is used.
        var type = rateTypeId is { } id
            ? await data.FirstOrDefaultAsync(data.Query<ExchangeRateType>().Where(t => t.Id == id), ct)
            : await data.FirstOrDefaultAsync(data.Query<ExchangeRateType>()
                .Where(t => t.CurrencyCode == currency && t.IsOfficial && t.IsActive && t.DeletedUtc == null), ct);
        if (type is null)
        {
            throw new AppException(AppErrorKind.Validation, "rate.payment_type_missing",
                $"No hay tasa para cobrar en {currency}. Elija la tasa del medio de pago o marque una oficial en Configuración › Monedas y tasas.");
        }

        var now = DateTime.UtcNow;
        var rate = await data.FirstOrDefaultAsync(data.Query<ExchangeRate>()
            .Where(x => x.RateTypeId == type.Id && x.EffectiveUtc <= now)
            .OrderByDescending(x => x.EffectiveUtc).ThenByDescending(x => x.Id)
            .Select(x => (decimal?)x.Value), ct);
        if (rate is null)
        {
            throw new AppException(AppErrorKind.Validation, "rate.missing", $"La tasa {type.Name} no está cargada. Cárguela en Configuración › Monedas y tasas.");
        }

        // A currency that is not in the table is assumed to have 2 decimals.
        var decimals = await data.FirstOrDefaultAsync(data.Query<Currency>().Where(c => c.Code == currency).Select(c => (int?)c.Decimals), ct) ?? 2;
        return (type.Id, rate.Value, decimals);
    }

    /// <summary>Estampa en la venta la moneda de referencia, la tasa de sus precios y la oficial vigente.</summary>
    public async Task StampCurrenciesAsync(Sale sale, Guid? priceListId, CancellationToken ct)
    {
        var conversion = await PriceConversionAsync(priceListId, ct);
        // Nothing is stamped when catalog prices are already in the legal currency.
        if (!conversion.Converts)
        {
            return;
        }

        var now = DateTime.UtcNow;
        var officialId = await data.FirstOrDefaultAsync(data.Query<ExchangeRateType>()
            .Where(t => t.CurrencyCode == conversion.ReferenceCurrency && t.IsOfficial && t.IsActive && t.DeletedUtc == null)
            .Select(t => (Guid?)t.Id), ct);
        // Official is null when the currency has no active official type or that type has no rate
        // in effect yet. The sale is stamped either way.
        decimal? official = officialId is { } oid
            ? await data.FirstOrDefaultAsync(data.Query<ExchangeRate>()
                .Where(x => x.RateTypeId == oid && x.EffectiveUtc <= now)
                .OrderByDescending(x => x.EffectiveUtc).ThenByDescending(x => x.Id)
                .Select(x => (decimal?)x.Value), ct)
            : null;
        sale.SetCurrencies(conversion.ReferenceCurrency, conversion.RateTypeId, conversion.Rate, official);
    }
}
