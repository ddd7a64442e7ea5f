namespace Lanverex.Domain.Common;

/// <summary>
/// Datos fijos del negocio: lo que se escribe mientras se configura la caja y de lo que
/// dependen las ventas.
/// </summary>
public class BusinessProfile : Entity
{
    public bool RequireTerminalApproval { get; private set; }

    public void SetTerminalApproval(bool required) => RequireTerminalApproval = required;

    /// <summary>
    /// Starts true, unlike the other switches here, so a new profile has it on until changed.
    /// </summary>
    public bool FixedRegisterPerDevice { get; private set; } = true;

    public void SetFixedRegisterPerDevice(bool enabled) => FixedRegisterPerDevice = enabled;

    /// <summary>Código del régimen del negocio: "48" por defecto.</summary>
    public string VatRegime { get; private set; } = "48";

    /// <summary>Responsabilidades fiscales del negocio.</summary>
    public string Responsibilities { get; private set; } = "R-99-PN";

    /// <summary>
    /// Leaves the required strings empty instead of null. ShowTaxBreakdown and PaperWidthMm stay
    /// false and 0 here, since only the public constructor sets them.
    /// </summary>
    private BusinessProfile()
    {
        Name = string.Empty;
        TaxId = string.Empty;
        TimeZoneId = string.Empty;
        CountryCode = string.Empty;
    }

    public BusinessProfile(string name, string taxId, string countryCode, string timeZoneId)
    {
        // Gives the non-nullable strings a value first. Update either assigns all four or throws,
        // and a throw here means no profile is created.
        Name = CountryCode = TimeZoneId = TaxId = string.Empty;

        Update(name, taxId, countryCode, timeZoneId);

        // New profiles print the tax breakdown on 80 mm paper until UpdateTicket says otherwise.
        ShowTaxBreakdown = true;
        PaperWidthMm = 80;
    }

    public string Name { get; private set; }
    public string TaxId { get; private set; }
    public string CountryCode { get; private set; }
    public string TimeZoneId { get; private set; }

    public string? Address { get; private set; }
    public string? City { get; private set; }
    public string? Phone { get; private set; }
    public string? Email { get; private set; }

    /// <summary>Descripción del régimen tributario.</summary>
    public string? TaxRegime { get; private set; }

    /// <summary>Línea que va en la cabecera del ticket.</summary>
    public string? TicketHeader { get; private set; }

    /// <summary>Texto final del ticket.</summary>
    public string? TicketFooter { get; private set; }

    /// <summary>Base e impuesto por tasa en el ticket.</summary>
    public bool ShowTaxBreakdown { get; private set; }

    /// <summary>Ancho del papel de la impresora: 58 u 80 mm.</summary>
    public int PaperWidthMm { get; private set; }

    public void UpdateFiscal(
        bool isCompany, string vatRegime, string responsibilities,
        string? departmentCode, string? townCode, string? townName, string? postalCode,
        string? tradeName, string? taxNote, string? regimeLabel)
    {
        // The town code must begin with the department code. For example, department "05" with
        // town "05001" passes and town "08001" fails. The check runs only when both are given, on
        // the values as passed, before trimming.
        if (townCode is not null && departmentCode is not null && !townCode.StartsWith(departmentCode, StringComparison.Ordinal))
        {
            throw new DomainException("business.town_department", "El municipio no pertenece al departamento elegido.");
        }

        // Blank becomes null and falls back to "48" below. Anything longer than five characters
        // after trimming is rejected.
        var regime = Clean(vatRegime)?.ToUpperInvariant();
        if (regime is not null && regime.Length > 5)
        {
            throw new DomainException("business.regime", "El código del régimen admite hasta 5 caracteres.");
        }

        // Both checks come before any assignment, so a rejected call leaves the fiscal data as it
        // was.
        IsCompany = isCompany;
        VatRegime = regime ?? "48";
        // A blank value stores an empty string, not the "R-99-PN" default.
        Responsibilities = Clean(responsibilities)?.ToUpperInvariant() ?? "";
        DepartmentCode = Clean(departmentCode);
        TownCode = Clean(townCode);
        PostalCode = Fields.Digits(postalCode?.Trim(), "el código postal", 10, 1);
        TradeName = Clean(tradeName);
        TaxNote = Clean(taxNote);
        // Stored as passed, without trimming or turning blank into null.
        TaxRegime = regimeLabel;

        // A blank town name leaves City untouched instead of clearing it.
        var town = Clean(townName);
        if (town is not null)
        {
            City = town;
        }
    }

    public bool IsCompany { get; private set; }

    public string? DepartmentCode { get; private set; }
    public string? TownCode { get; private set; }
    public string? PostalCode { get; private set; }
    public string? TradeName { get; private set; }
    public string? TaxNote { get; private set; }

    /// <summary>La identificación se guarda limpia (sin puntos, guiones ni espacios) para no duplicar negocios por el formato.</summary>
    public void Update(string name, string taxId, string countryCode, string timeZoneId)
    {
        var cleanName = Fields.Required(name, "el nombre del negocio", 150, "business.name_required");
        // A blank value stores an empty tax id. Otherwise dots, hyphens and spaces are removed
        // first, so "900.123.456-7" becomes "9001234567", and only then is it validated.
        var cleanTax = string.IsNullOrWhiteSpace(taxId)
            ? string.Empty
            : Fields.Code(taxId.Replace(".", "").Replace("-", "").Replace(" ", ""), "la identificación tributaria", 30);

        // No hay un país por defecto: el negocio elige el suyo en lugar de quedar atado a uno.
        if (string.IsNullOrWhiteSpace(countryCode) || countryCode.Trim().Length != 2)
        {
            throw new DomainException("business.country_required", "Elija el país del negocio.");
        }

        // Every check above runs before the first assignment, so a failing call leaves name, tax
        // id, country and time zone unchanged. The country only needs two characters after
        // trimming and is stored upper-cased.
        Name = cleanName;
        TaxId = cleanTax;
        CountryCode = countryCode.Trim().ToUpperInvariant();
        // Blank falls back to "UTC". Other values are kept without checking that the zone exists.
        TimeZoneId = string.IsNullOrWhiteSpace(timeZoneId) ? "UTC" : timeZoneId.Trim();
    }

    /// <summary>
    /// Changed only through SetRateFeed, which keeps it between 1 and 24.
    /// </summary>
    public int RateCheckHours { get; private set; } = 2;

    /// <summary>Tipo de tasa usado para los precios de referencia; null cuando la moneda de referencia es la legal.</summary>
    public Guid? PriceRateTypeId { get; private set; }

    /// <summary>Cuando se usa una moneda de referencia, no cobrar sin tasa vigente.</summary>
    public bool RequireCurrentRate { get; private set; }

    /// <summary>Método de valoración del inventario: promedio ponderado (1) o PEPS (2).</summary>
    public int ValuationMethod { get; private set; } = 1;

    /// <summary>Rango de prefijos que la balanza usa para enviar un PLU propio (20–29 por defecto).</summary>
    public int ScalePrefixFrom { get; private set; } = 20;

    /// <summary>
    /// Inclusive upper end of the prefix range. UpdateRetail keeps it between ScalePrefixFrom and
    /// 29.
    /// </summary>
    public int ScalePrefixTo { get; private set; } = 29;

    /// <summary>Cuántos dígitos tiene el PLU codificado en un código de balanza (5 por defecto).</summary>
    public int ScalePluDigits { get; private set; } = 5;

    /// <summary>Con cuántos días de anticipación avisa la alerta de vencimientos.</summary>
    public int ExpiryWarningDays { get; private set; } = 30;

    /// <summary>Si el valor que manda la balanza es el precio (true) o no (false).</summary>
    public bool ScaleValueIsPrice { get; private set; }

    /// <summary>Mensajes de la pantalla del cliente.</summary>
    public string? CustomerDisplayMessages { get; private set; }

    /// <summary>
    /// Every argument is checked before anything is stored. The prefix range must sit inside 20–29
    /// with From no greater than To, so 20–20 is a one-prefix range and 25–22 is rejected.
    /// </summary>
    public void UpdateRetail(int valuationMethod, int scalePrefixFrom, int scalePrefixTo, int scalePluDigits, bool scaleValueIsPrice, string? customerDisplayMessages, int expiryWarningDays)
    {
        if (valuationMethod is not (1 or 2))
        {
            throw new DomainException("business.valuation", "Método de valoración no válido (promedio o PEPS).");
        }

        if (scalePrefixFrom < 20 || scalePrefixFrom > 29 || scalePrefixTo < 20 || scalePrefixTo > 29 || scalePrefixTo < scalePrefixFrom)
        {
            throw new DomainException("business.scale_prefix", "Los prefijos de balanza deben estar entre 20 y 29.");
        }

        if (scalePluDigits is < 4 or > 6)
        {
            throw new DomainException("business.scale_plu", "El PLU de balanza tiene entre 4 y 6 dígitos.");
        }

        if (expiryWarningDays is < 0 or > 365)
        {
            throw new DomainException("business.expiry_days", "Los días de aviso deben estar entre 0 y 365.");
        }

        ValuationMethod = valuationMethod;
        ScalePrefixFrom = scalePrefixFrom;
        ScalePrefixTo = scalePrefixTo;
        ScalePluDigits = scalePluDigits;
        ScaleValueIsPrice = scaleValueIsPrice;
        CustomerDisplayMessages = Clean(customerDisplayMessages);
        ExpiryWarningDays = expiryWarningDays;
    }

    /// <summary>Minutos en cocina antes de alertar por una comanda; KitchenLateMinutes la marca atrasada.</summary>
    public int KitchenWarnMinutes { get; private set; } = 15;
    /// <summary>
    /// UpdateRestaurant keeps this strictly above KitchenWarnMinutes, with both within 1–240.
    /// </summary>
    public int KitchenLateMinutes { get; private set; } = 25;

    /// <summary>Porcentaje de propina que se sugiere (0–30 %).</summary>
    public decimal SuggestedTipPercent { get; private set; } = 10m;

    /// <summary>Agrupar cantidades de los mismos productos.</summary>
    public bool GroupSameProducts { get; private set; } = true;

    public KitchenOutput KitchenOutput { get; private set; } = KitchenOutput.Both;

    public bool CounterSalesEnabled { get; private set; }

    public void SetCounterSales(bool enabled) => CounterSalesEnabled = enabled;

    public bool RestaurantOff { get; private set; }

    public bool AskGuestsOnOpen { get; private set; }

    /// <summary>Si se pide el mesero al abrir la mesa.</summary>
    public Lanverex.Domain.Restaurant.WaiterMode WaiterMode { get; private set; }

    /// <summary>Cómo se reparten las propinas.</summary>
    public Lanverex.Domain.Restaurant.TipSplitMode TipSplit { get; private set; }

    /// <summary>Parte de las propinas que le corresponde a la cocina (0–100 %).</summary>
    public decimal KitchenTipPercent { get; private set; }

    /// <summary>
    /// Enum.IsDefined rejects values cast from integers outside each enum. The kitchen share is
    /// checked before rounding, so 100.004 is refused rather than rounded to 100.
    /// </summary>
    public void SetWaiters(Lanverex.Domain.Restaurant.WaiterMode mode, Lanverex.Domain.Restaurant.TipSplitMode split, decimal kitchenTipPercent)
    {
        if (!Enum.IsDefined(mode))
        {
            throw new DomainException("business.waiter_mode", "Elija si se pide el mesero al abrir la mesa.");
        }

        if (!Enum.IsDefined(split))
        {
            throw new DomainException("business.tip_split", "Elija cómo se reparten las propinas.");
        }

        if (kitchenTipPercent is < 0m or > 100m)
        {
            throw new DomainException("business.kitchen_tip", "La parte de la cocina va de 0 a 100 %.");
        }

        WaiterMode = mode;
        TipSplit = split;
        // Math.Round defaults to rounding half to even, so 12.345 becomes 12.34 and 12.355 becomes
        // 12.36.
        KitchenTipPercent = Math.Round(kitchenTipPercent, 2);
    }

    /// <summary>Si la cocina recibe el pedido al generar la cuenta.</summary>
    public bool KitchenSendOnBill { get; private set; }

    public void SetKitchenFlow(bool sendOnBill, KitchenOutput output)
    {
        if (!Enum.IsDefined(output))
        {
            throw new DomainException("business.kitchen_output", "Elija cómo le llegan los pedidos a la cocina.");
        }

        KitchenSendOnBill = sendOnBill;
        KitchenOutput = output;
    }

    public void SetRestaurantOff(bool off) => RestaurantOff = off;

    public void SetAskGuests(bool ask) => AskGuestsOnOpen = ask;

    public void SetGroupSameProducts(bool group) => GroupSameProducts = group;

    /// <summary>Máximo de ventas en espera; 0 es sin límite.</summary>
    public int MaxHeldSales { get; private set; }

    public void UpdatePos(int maxHeldSales)
    {
        if (maxHeldSales is < 0 or > 99)
        {
            throw new DomainException("business.max_held", "El máximo de ventas en espera va de 0 (sin límite) a 99.");
        }

        MaxHeldSales = maxHeldSales;
    }
    public string? LogoFile { get; private set; }

    public void SetLogo(string? fileName) => LogoFile = fileName;

    public Lanverex.Domain.Sales.SellerMode SellerMode { get; private set; }

    public void SetSellerMode(Lanverex.Domain.Sales.SellerMode mode)
    {
        if (!Enum.IsDefined(mode))
        {
            throw new DomainException("business.seller_mode", "Elija si la caja pide el vendedor.");
        }
        SellerMode = mode;
    }

    /// <summary>Con qué cliente empieza la venta en el punto de venta.</summary>
    public Lanverex.Domain.Sales.PosCustomerMode PosCustomer { get; private set; }

    public Guid? DefaultCustomerId { get; private set; }

    /// <summary>Con qué cliente empieza la venta; el cliente fijo solo se guarda en ese modo.</summary>
    public void SetPosCustomer(Lanverex.Domain.Sales.PosCustomerMode mode, Guid? customerId)
    {
        if (!Enum.IsDefined(mode))
        {
            throw new DomainException("business.pos_customer", "Elija con qué cliente empieza la venta.");
        }

        // A fixed mode needs a customer. The id itself is not checked against any customer here.
        if (mode == Lanverex.Domain.Sales.PosCustomerMode.Fixed && customerId is null)
        {
            throw new DomainException("business.default_customer", "Elija el cliente con el que empieza cada venta.");
        }

        PosCustomer = mode;
        // Any other mode clears the stored customer, so switching back to Fixed needs the id
        // again.
        DefaultCustomerId = mode == Lanverex.Domain.Sales.PosCustomerMode.Fixed ? customerId : null;
    }

    /// <summary>
    /// The tip range is checked before rounding to two places. Late minutes must exceed warn
    /// minutes: 15 and 25 pass, 20 and 20 fail.
    /// </summary>
    public void UpdateRestaurant(decimal suggestedTipPercent, int kitchenWarnMinutes = 15, int kitchenLateMinutes = 25)
    {
        if (suggestedTipPercent is < 0m or > 30m)
        {
            throw new DomainException("business.tip_percent", "La propina sugerida debe estar entre 0 y 30 %.");
        }

        if (kitchenWarnMinutes is < 1 or > 240 || kitchenLateMinutes is < 1 or > 240)
        {
            throw new DomainException("business.kitchen_minutes", "Los minutos de alerta de cocina deben estar entre 1 y 240.");
        }

        if (kitchenLateMinutes <= kitchenWarnMinutes)
        {
            throw new DomainException("business.kitchen_minutes", "Los minutos de atraso deben ser más que los de alerta.");
        }

        SuggestedTipPercent = Math.Round(suggestedTipPercent, 2);
        KitchenWarnMinutes = kitchenWarnMinutes;
        KitchenLateMinutes = kitchenLateMinutes;
    }

    /// <summary>
    /// Both values are stored only after the hour range passes.
    /// </summary>
    public void SetRateFeed(int checkHours, bool autoApply)
    {
        if (checkHours is < 1 or > 24)
        {
            throw new DomainException("rate.check_hours", "La consulta de tasas va de cada 1 a cada 24 horas.");
        }

        RateCheckHours = checkHours;
        AutoApplyRates = autoApply;
    }

    /// <summary>Aplicar la tasa publicada sin preguntar.</summary>
    public bool AutoApplyRates { get; private set; }

    /// <summary>IGTF sobre pagos en divisas, como porcentaje.</summary>
    public decimal IgtfPercent { get; private set; }

    /// <summary>Moneda en la que se cobra.</summary>
    public string LegalCurrency { get; private set; } = "COP";

    /// <summary>Moneda en la que se expresan los precios.</summary>
    public string ReferenceCurrency { get; private set; } = "COP";

    /// <summary>Hay moneda de referencia distinta de la legal.</summary>
    public bool UsesReferenceCurrency => !string.Equals(LegalCurrency, ReferenceCurrency, StringComparison.Ordinal);

    /// <summary>Define en qué se cobra y en qué se expresan los precios.</summary>
    public void SetCurrencies(string legalCurrency, string referenceCurrency, Guid? priceRateTypeId, bool requireCurrentRate, decimal igtfPercent)
    {
        // Both currencies are assigned before UsesReferenceCurrency is read below, so it compares
        // the new pair, not the old one.
        LegalCurrency = Currency(legalCurrency, "legal");
        ReferenceCurrency = Currency(referenceCurrency, "de referencia");
        // When legal and reference match, the rate type is dropped even if one was passed.
        PriceRateTypeId = UsesReferenceCurrency ? priceRateTypeId : null;
        // Stored whatever the currencies are, even when no conversion applies.
        RequireCurrentRate = requireCurrentRate;
        IgtfPercent = Fields.Percent(igtfPercent, "el IGTF");
    }

    /// <summary>
    /// Trims and upper-cases, then demands exactly three ASCII letters. For example, " usd "
    /// becomes "USD", while "US1", "US" or null are rejected.
    /// </summary>
    internal static string Currency(string? code, string label)
    {
        var clean = code?.Trim().ToUpperInvariant();
        if (clean is null || clean.Length != 3 || !clean.All(char.IsAsciiLetterUpper))
        {
            throw new DomainException("currency.code", $"La moneda {label} debe ser un código de tres letras, por ejemplo USD.");
        }

        return clean;
    }
    /// <summary>Dirección, teléfono y correo del negocio.</summary>
    public void UpdateContact(string? address, string? phone, string? email)
    {
        // All three values are validated before any is stored, so one bad value leaves the contact
        // data unchanged.
        var cleanAddress = Fields.Optional(address, "la dirección", 200);
        var cleanPhone = Phones.Require(phone, "El teléfono");
        var cleanEmail = Emails.Normalize(email);
        Address = cleanAddress;
        Phone = cleanPhone;
        Email = cleanEmail;
    }

    public void UpdateTicket(string? header, string? footer, bool showTaxBreakdown, int paperWidthMm)
    {
        if (paperWidthMm is not (58 or 80))
        {
            throw new DomainException("business.paper_width", "El ancho del papel debe ser 58 u 80 mm.");
        }

        TicketHeader = Clean(header);
        TicketFooter = Clean(footer);
        ShowTaxBreakdown = showTaxBreakdown;
        PaperWidthMm = paperWidthMm;
    }

    public bool LoyaltyEnabled { get; private set; }

    /// <summary>Cuánto hay que comprar para ganar un punto.</summary>
    public decimal LoyaltyAmountPerPoint { get; private set; } = 1000;

    /// <summary>Cuánto vale un punto al pagar.</summary>
    public decimal LoyaltyPointValue { get; private set; } = 10;

    /// <summary>Mínimo de puntos para poder redimir.</summary>
    public int LoyaltyMinRedeem { get; private set; } = 100;

    public bool RequireCustomerTaxData { get; private set; }
    public bool RequireSupplierTaxData { get; private set; }
    public bool RequireCustomerEmail { get; private set; }

    public void UpdateParties(bool requireCustomerTaxData, bool requireSupplierTaxData, bool requireCustomerEmail)
    {
        RequireCustomerTaxData = requireCustomerTaxData;
        RequireSupplierTaxData = requireSupplierTaxData;
        RequireCustomerEmail = requireCustomerEmail;
    }

    /// <summary>Tarifa de impuesto por defecto.</summary>
    public Guid? DefaultTaxRateId { get; private set; }

    public bool LiquorTaxEnabled { get; private set; }

    /// <summary>Al quitarse una tarifa, la tarifa por defecto deja de apuntarle en vez de quedarse colgada.</summary>
    public void ForgetTaxRate(Guid taxRateId)
    {
        // A different id leaves the default as it is, and a second call with the same id has no
        // further effect.
        if (DefaultTaxRateId == taxRateId)
        {
            DefaultTaxRateId = null;
        }
    }

    public bool SugaryDrinkTaxEnabled { get; private set; }
    public bool UltraProcessedTaxEnabled { get; private set; }

    public bool LiquorTaxInvoiced { get; private set; } = true;

    public void UpdateTaxDefaults(
        Guid? defaultTaxRateId, bool liquorTax, bool sugaryDrinkTax, bool ultraProcessedTax,
        bool liquorTaxInvoiced = true)
    {
        LiquorTaxInvoiced = liquorTaxInvoiced;
        // Guid.Empty is treated as no default and stored as null.
        DefaultTaxRateId = defaultTaxRateId == Guid.Empty ? null : defaultTaxRateId;
        LiquorTaxEnabled = liquorTax;
        SugaryDrinkTaxEnabled = sugaryDrinkTax;
        UltraProcessedTaxEnabled = ultraProcessedTax;
    }
    /// <summary>
    /// The value that initializes BrowserInactivityMinutes below.
    /// </summary>
    public const int DefaultBrowserInactivityMinutes = 30;

    /// <summary>Tiempos de inactividad permitidos, en minutos; 0 es nunca.</summary>
    public static readonly IReadOnlyList<int> InactivityChoices = new[] { 0, 15, 30, 60, 480 };

    /// <summary>
    /// Starts at 0, which in InactivityChoices means never. Both limits change only through
    /// SetInactivityLimits, which accepts exactly 0, 15, 30, 60 or 480 minutes, 480 being the eight
    /// hours of its message.
    /// </summary>
    public int AppInactivityMinutes { get; private set; }
    public int BrowserInactivityMinutes { get; private set; } = DefaultBrowserInactivityMinutes;

    public void SetInactivityLimits(int appMinutes, int browserMinutes)
    {
        if (!InactivityChoices.Contains(appMinutes) || !InactivityChoices.Contains(browserMinutes))
        {
            throw new DomainException("security.inactivity", "Elija nunca, 15 min, 30 min, 1 hora u 8 horas.");
        }

        AppInactivityMinutes = appMinutes;
        BrowserInactivityMinutes = browserMinutes;
    }
    /// <summary>Cuentas contables, en JSON. Null cuando no hay.</summary>
    public string? AccountingAccounts { get; private set; }

    /// <summary>
    /// Blank text becomes null. The JSON is stored without being parsed.
    /// </summary>
    public void SetAccountingAccounts(string? json) => AccountingAccounts = string.IsNullOrWhiteSpace(json) ? null : json;
    /// <summary>Reglas de alerta de fraude, en JSON.</summary>
    public string? FraudRules { get; private set; }

    /// <summary>
    /// Same rule as the accounting accounts: blank becomes null, and the content is not parsed.
    /// </summary>
    public void SetFraudRules(string? json) => FraudRules = string.IsNullOrWhiteSpace(json) ? null : json;

    /// <summary>
    /// Amount per point and point value must stay above zero. Only this method changes them and
    /// they start at 1000 and 10, so PointsFor and PointsToPay never divide by zero. A redeem
    /// minimum of zero is allowed.
    /// </summary>
    public void UpdateLoyalty(bool enabled, decimal amountPerPoint, decimal pointValue, int minRedeem)
    {
        if (amountPerPoint <= 0m)
        {
            throw new DomainException("loyalty.amount", "Indique cuánto hay que comprar para ganar un punto.");
        }

        if (pointValue <= 0m)
        {
            throw new DomainException("loyalty.value", "Indique cuánto vale cada punto al pagar.");
        }

        if (minRedeem < 0)
        {
            throw new DomainException("loyalty.min", "El mínimo para redimir no puede ser negativo.");
        }

        // With the defaults, a 2,999 sale earns 2 points, since earning rounds down. Paying 95
        // takes 10 points, since paying rounds up. PointsToPay does not look at LoyaltyEnabled.
        // Both casts to int throw OverflowException when the quotient exceeds the int range.
        LoyaltyEnabled = enabled;
        LoyaltyAmountPerPoint = amountPerPoint;
        LoyaltyPointValue = pointValue;
        LoyaltyMinRedeem = minRedeem;
    }

    /// <summary>
    /// Puntos que gana una venta. Sin fracción: un punto a medio hacer no se le da al cliente.
    /// </summary>
    public int PointsFor(decimal amount) => LoyaltyEnabled && amount > 0m
        ? (int)Math.Floor(amount / LoyaltyAmountPerPoint)
        : 0;

    /// <summary>Puntos que mueve un importe que se está pagando con ellos.</summary>
    public int PointsToPay(decimal amount) => (int)Math.Ceiling(amount / LoyaltyPointValue);

    /// <summary>
    /// Blank or whitespace becomes null; anything else is trimmed.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
