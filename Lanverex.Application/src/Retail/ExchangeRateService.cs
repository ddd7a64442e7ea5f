using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Common;
using Lanverex.Domain.Currencies;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>Currencies and exchange rates of the business: the currencies with their symbol and decimals, the kinds of rate, their values over time and the proposals sent by the cloud. The legal currency never changes; the reference currency changes only while there are no sales.</summary>
public sealed class ExchangeRateService
{
    private IDataStore _data;

    private IUnitOfWork _uow;

    private IClock _clock;

    private ReferenceData _reference;

    private IAuditLog _audit;

    /// <summary>How many values of a rate's own history are shown.</summary>
    private const int HistoryRows = 200;

    public ExchangeRateService(IDataStore data, IUnitOfWork uow, IClock clock, ReferenceData reference, IAuditLog audit)
    {
        _data = data;
        _uow = uow;
        _clock = clock;
        _reference = reference;
        _audit = audit;
    }

    /// <summary>Returns the currencies of the business, the kinds of rate, how things are kept, and the pending proposals the cloud sent.</summary>
    public async Task<CurrenciesOverviewDto> GetAsync(Actor actor, CancellationToken ct = default)
    {
        RequireView(actor);
        BusinessProfile business = await _reference.BusinessAsync(ct);
        // Inactive currencies are listed here, unlike for the till, so they can be reactivated.
        List<Currency> currencies = await _data.ListAsync(_data.Query<Currency>().Where(c => c.DeletedUtc == null).OrderBy(c => c.Code), ct);
        IReadOnlyList<ExchangeRateTypeDto> types = await RateTypesAsync(false, ct);

        // The legal currency comes first, then the reference currency, then the rest by code.
        return new CurrenciesOverviewDto(Settings(business), currencies.Select(c => ToDto(c, business)).OrderByDescending(c => c.IsLegal).ThenByDescending(c => c.IsReference).ThenBy(c => c.Code).ToList(), types, await ProposalsAsync(types, ct));
    }

    /// <summary>Creates a currency (or changes one, by id) with its symbol and decimals. A code that is taken is never taken over.</summary>
    public async Task<CurrencyDto> SaveCurrencyAsync(Actor actor, Guid? id, SaveCurrencyRequest r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        string code = (r.Code ?? "").Trim().ToUpperInvariant();
        // Deleted currencies do not count, so their code can be reused. On create, id is null and
        // every live currency with the code conflicts.
        if (await _data.AnyAsync(_data.Query<Currency>().Where(c => c.Code == code && c.Id != id && c.DeletedUtc == null), ct))
            throw AppException.Conflict("currency.code_taken", "La moneda " + code + " ya está creada.");
        BusinessProfile business = await _reference.BusinessAsync(ct);
        Currency currency;
        if (id == null)
        {
            // The constructor has no active flag, so an inactive currency is created and then
            // switched off through Update.
            currency = new Currency(code, r.Name, r.Symbol, r.Decimals);
            if (!r.IsActive)
                currency.Update(code, r.Name, r.Symbol, r.Decimals, false);

            _data.Add(currency);
        }
        else
        {
            currency = await _data.FirstOrDefaultAsync(_data.Query<Currency>().Where(c => c.Id == id && c.DeletedUtc == null), ct) ?? throw AppException.NotFound("currency.not_found", "La moneda no existe.");
            // For the legal or reference currency, the name, symbol and decimals may still change.
            // Only a code change or deactivation is refused, since the business settings refer to
            // it by code.
            if (IsInUseByBusiness(currency.Code, business))
                if (code != currency.Code || !r.IsActive)
                    throw AppException.Conflict("currency.in_use", currency.Name + " es la moneda " + (currency.Code == business.LegalCurrency ? "legal" : "de referencia") + " del negocio: no se le cambia el código ni se desactiva.");

            // Kinds of rate refer to the currency by code. This check also counts deleted kinds,
            // so any kind ever created pins the code.
            if (code != currency.Code && await RateTypeUsesAsync(currency.Code, ct))
                throw AppException.Conflict("currency.in_use", "Hay tasas de cambio de " + currency.Code + ": no se le cambia el código. Cree otra moneda.");

            currency.Update(code, r.Name, r.Symbol, r.Decimals, r.IsActive);
        }

        _audit.Add(new AuditEntry(_clock.UtcNow, id == null ? "currencies.created" : "currencies.updated", actor.UserId, terminal: actor.Terminal, details: currency.Code + " " + currency.Name));
        await _uow.SaveChangesAsync(ct);
        return ToDto(currency, business);
    }

    /// <summary>Creates a kind of rate (or changes one, by id).</summary>
    public async Task<ExchangeRateTypeDto> SaveRateTypeAsync(Actor actor, Guid? id, SaveExchangeRateTypeRequest r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        BusinessProfile business = await _reference.BusinessAsync(ct);
        string code = (r.Code ?? "").Trim().ToUpperInvariant();
        string currencyCode = (r.CurrencyCode ?? "").Trim().ToUpperInvariant();
        if (!Enum.IsDefined(r.Source))
            throw new AppException(AppErrorKind.Validation, "rate_type.source", "Elija de dónde sale la tasa.");

        // A rate converts some currency into the legal one, so a kind of rate for the legal
        // currency itself is meaningless.
        if (currencyCode == business.LegalCurrency)
            throw new AppException(AppErrorKind.Validation, "rate_type.legal", "La tasa convierte otra moneda a la legal: elija una moneda distinta de la legal.");

        if (!await _data.AnyAsync(_data.Query<Currency>().Where(c => c.Code == currencyCode && c.DeletedUtc == null), ct))
            throw AppException.NotFound("rate_type.currency", "La moneda " + currencyCode + " no está creada.");

        if (await _data.AnyAsync(_data.Query<ExchangeRateType>().Where(t => t.Code == code && t.Id != id && t.DeletedUtc == null), ct))
            throw AppException.Conflict("rate_type.code_taken", "El código " + code + " ya lo tiene otra tasa.");

        ExchangeRateType type;
        if (id == null)
        {
            type = new ExchangeRateType(code, r.Name, currencyCode, (ExchangeRateSource)r.Source, r.IsOfficial);
            if (!r.IsActive)
                type.Update(code, r.Name, currencyCode, (ExchangeRateSource)r.Source, r.IsOfficial, false);

            _data.Add(type);
        }
        else
        {
            type = await _data.FirstOrDefaultAsync(_data.Query<ExchangeRateType>().Where(t => t.Id == id && t.DeletedUtc == null), ct) ?? throw AppException.NotFound("rate_type.not_found", "La tasa no existe.");
            // Once a kind has any recorded value, its currency is fixed, because those values are
            // amounts of that currency. The history is checked, not pending proposals.
            if (currencyCode != type.CurrencyCode && await _data.AnyAsync(_data.Query<ExchangeRate>().Where(x => x.RateTypeId == type.Id), ct))
                throw AppException.Conflict("rate_type.has_history", "Esta tasa ya tiene valores cargados: no se le cambia la moneda. Cree otra tasa.");

            // The kind used to convert prices cannot be deactivated. Otherwise PosRatesAsync,
            // which lists only active kinds, would hand tills a price rate id that has no rate.
            if (!r.IsActive && business.PriceRateTypeId == type.Id)
                throw AppException.Conflict("rate_type.in_use", "Con esta tasa se convierten los precios del negocio: elija otra en las monedas del negocio antes de desactivarla.");

            // Its currency cannot change either, since it must stay the reference currency.
            if (currencyCode != type.CurrencyCode && business.PriceRateTypeId == type.Id)
                throw AppException.Conflict("rate_type.in_use", "Con esta tasa se convierten los precios del negocio: no se le cambia la moneda.");

            type.Update(code, r.Name, currencyCode, (ExchangeRateSource)r.Source, r.IsOfficial, r.IsActive);
        }

        // A currency has at most one official kind of rate. Marking this one clears the flag on
        // every other kind of the same currency, including inactive and deleted ones, since this
        // query does not filter them.
        if (type.IsOfficial)
            foreach (ExchangeRateType other in await _data.ListAsync(_data.Query<ExchangeRateType>().Where(t => t.CurrencyCode == currencyCode && t.Id != type.Id && t.IsOfficial), ct))
                other.SetOfficial(false);

        _audit.Add(new AuditEntry(_clock.UtcNow, id == null ? "rate_types.created" : "rate_types.updated", actor.UserId, terminal: actor.Terminal, details: type.Code + " " + type.Name));
        await _uow.SaveChangesAsync(ct);
        // The saved kind is read back with its current value and staleness. It is never filtered
        // out, because inactive kinds are included.
        return (await RateTypesAsync(false, ct)).First(t => t.Id == type.Id);
    }

    /// <summary>Saves the currency settings of the business: the reference currency, the rate prices are converted with, the IGTF and how rates are fetched. The legal currency stays; the reference currency changes only while there are no sales.</summary>
    public async Task<CurrenciesOverviewDto> SaveSettingsAsync(Actor actor, CurrencySettingsDto r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        BusinessProfile business = await _reference.BusinessAsync(ct);

        string referenceCode = (r.ReferenceCurrency ?? "").Trim().ToUpperInvariant();
        // The legal currency is compared trimmed and case-insensitively, so " ves" matches "VES".
        // Any other value is refused rather than ignored.
        if (!string.Equals((r.LegalCurrency ?? "").Trim(), business.LegalCurrency, StringComparison.OrdinalIgnoreCase))
            throw new AppException(AppErrorKind.Validation, "currency.legal_fixed", "La moneda legal la fija el país del negocio y no se cambia.");

        if (!await _data.AnyAsync(_data.Query<Currency>().Where(c => c.Code == referenceCode && c.DeletedUtc == null && c.IsActive), ct))
            throw AppException.NotFound("currency.not_found", "La moneda " + referenceCode + " no está creada o está inactiva.");

        // Only a change of reference currency is blocked, and any sale at all blocks it. Saving
        // the same reference again still goes through, so the other settings stay editable after
        // the first sale.
        if (referenceCode != business.ReferenceCurrency && await _data.AnyAsync(_data.Query<Sale>(), ct)) throw AppException.Conflict("currency.reference_locked", "Ya hay ventas con los precios en la moneda de referencia actual: cambiarla cambiaría el valor de todos los precios cargados.");
        Guid? priceRateTypeId = null;
        // When the reference currency is the legal one, prices need no conversion, so the price
        // rate stays null and any PriceRateTypeId sent is ignored.
        if (referenceCode != business.LegalCurrency)
        {
            ExchangeRateType? priceType = r.PriceRateTypeId is { } typeId ? await _data.FirstOrDefaultAsync(_data.Query<ExchangeRateType>().Where(t => t.Id == typeId && t.DeletedUtc == null && t.IsActive), ct) : null;
            // The price rate must be live, active and of the reference currency itself. A rate of
            // another currency would convert prices with the wrong money.
            if (priceType == null || priceType.CurrencyCode != referenceCode)
                throw new AppException(AppErrorKind.Validation, "currency.price_rate", "Elija con qué tasa de " + referenceCode + " se convierten los precios.");

            priceRateTypeId = priceType.Id;
        }

        business.SetCurrencies(business.LegalCurrency, referenceCode, priceRateTypeId, r.RequireCurrentRate, r.IgtfPercent);
        business.SetRateFeed(r.RateCheckHours, r.AutoApplyRates);
        _audit.Add(new AuditEntry(_clock.UtcNow, "currencies.settings", actor.UserId, terminal: actor.Terminal, details: $"Referencia {referenceCode}, IGTF {r.IgtfPercent:0.##} %, tasas cada {r.RateCheckHours} h{(r.AutoApplyRates ? " y se aplican solas" : " y se aplican al aceptarlas")}"));
        await _uow.SaveChangesAsync(ct);
        return await GetAsync(actor, ct);
    }

    /// <summary>Records a value of a rate entered by hand, ruling from the given moment (or now), at most four days ahead.</summary>
    public async Task<ExchangeRateTypeDto> SetRateAsync(Actor actor, SetExchangeRateRequest r, CancellationToken ct = default)
    {
        actor.Require("rates.edit");
        ExchangeRateType type = await _data.FirstOrDefaultAsync(_data.Query<ExchangeRateType>().Where(t => t.Id == r.RateTypeId && t.DeletedUtc == null), ct) ?? throw AppException.NotFound("rate_type.not_found", "La tasa no existe.");
        DateTime now = _clock.UtcNow;
        // The given time is relabelled as UTC, not converted. A value sent with local kind keeps
        // its clock digits.
        DateTime effective = r.EffectiveUtc is { } e ? DateTime.SpecifyKind(e, DateTimeKind.Utc) : now;

        // A value may rule up to four days ahead, and any time in the past is accepted. A past
        // value can slot into history before later values and leave the current value unchanged.
        if (effective > now.AddDays(4))
            throw new AppException(AppErrorKind.Validation, "rate.future", "La tasa puede regir desde hoy o desde un día próximo, no más adelante.");

        if (r.Value <= 0)
            throw new AppException(AppErrorKind.Validation, "rate.value", "La tasa debe ser mayor que cero.");

        // The previous value shown in the audit is the one ruling now, not at the new value's
        // effective time.
        ExchangeRate? previous = await CurrentRateAsync(type.Id, now, ct);
        _data.Add(new ExchangeRate(type.Id, effective, r.Value, ExchangeRateSource.Manual, actor.UserId, r.Note));
        _audit.Add(new AuditEntry(now, "rates.set", actor.UserId, terminal: actor.Terminal, details: $"{type.Name}: {(previous == null ? "" : $"{previous.Value:0.########} → ")}{r.Value:0.########}{(string.IsNullOrWhiteSpace(r.Note) ? "" : " (" + r.Note.Trim() + ")")}"));
        await _uow.SaveChangesAsync(ct);
        return (await RateTypesAsync(false, ct)).First(t => t.Id == type.Id);
    }

    /// <summary>How a rate moved, the most recent first, with who entered each value.</summary>
    public async Task<IReadOnlyList<ExchangeRateDto>> HistoryAsync(Actor actor, Guid rateTypeId, CancellationToken ct = default)
    {
        RequireView(actor);
        // Future-dated values appear here too, ordered like CurrentRateAsync, capped at
        // HistoryRows.
        List<ExchangeRate> rates = await _data.ListAsync(_data.Query<ExchangeRate>().Where(x => x.RateTypeId == rateTypeId).OrderByDescending(x => x.EffectiveUtc).ThenByDescending(x => x.Id).Take(HistoryRows), ct);
        List<Guid> userIds = rates.Where(x => x.UserId.HasValue).Select(x => x.UserId!.Value).Distinct().ToList();
        Dictionary<Guid, string> names = (await _data.ListAsync(_data.Query<Lanverex.Domain.Users.User>().Where(u => userIds.Contains(u.Id)).Select(u => new { u.Id, u.DisplayName }), ct)).ToDictionary(u => u.Id, u => u.DisplayName);
        // Imported values have no user. A user id not found among the users gives a null name
        // instead of failing.
        return rates.Select(x => new ExchangeRateDto(x.Id, x.RateTypeId, x.EffectiveUtc, x.Value, (ExchangeRateSourceKind)x.Source, x.UserId == null ? null : names.GetValueOrDefault(x.UserId.Value), x.Note)).ToList();
    }

    /// <summary>What the point of sale needs to work: the active currencies, how the total in legal money is computed, and the active rates.</summary>
    public async Task<PosRatesDto> PosRatesAsync(Actor actor, CancellationToken ct = default)
    {
        // Both the till and the table service read the rates.
        if (!actor.Has("sales.create") && !actor.Has("tables.operate"))
            actor.Require("sales.create");

        BusinessProfile business = await _reference.BusinessAsync(ct);
        // Tills see only active currencies and, below, only active kinds of rate.
        List<Currency> currencies = await _data.ListAsync(_data.Query<Currency>().Where(c => c.DeletedUtc == null && c.IsActive).OrderBy(c => c.Code), ct);
        string legal = business.LegalCurrency;
        string reference = business.ReferenceCurrency;
        Guid? priceRateTypeId = business.PriceRateTypeId;
        decimal igtfPercent = business.IgtfPercent;
        bool requireCurrentRate = business.RequireCurrentRate;
        IReadOnlyList<CurrencyInfoDto> currencyInfos = currencies.Select(c => new CurrencyInfoDto(c.Code, c.Name, c.Symbol, c.Decimals)).ToList();
        IReadOnlyList<ExchangeRateTypeDto> types = await RateTypesAsync(true, ct);
        return new PosRatesDto(legal, reference, priceRateTypeId, igtfPercent, requireCurrentRate, currencyInfos, types);
    }

    /// <summary>The value a rate had at a moment (its latest value ruling then), or nothing before its first value.</summary>
    public Task<ExchangeRate?> CurrentRateAsync(Guid rateTypeId, DateTime atUtc, CancellationToken ct = default) => _data.FirstOrDefaultAsync(_data.Query<ExchangeRate>().Where(x => x.RateTypeId == rateTypeId && x.EffectiveUtc <= atUtc).OrderByDescending(x => x.EffectiveUtc).ThenByDescending(x => x.Id), ct);

    /// <summary>The active official kind of rate of a currency, or nothing if it has none.</summary>
    public Task<ExchangeRateType?> OfficialTypeAsync(string currencyCode, CancellationToken ct = default) => _data.FirstOrDefaultAsync(_data.Query<ExchangeRateType>().Where(t => t.CurrencyCode == currencyCode && t.IsOfficial && t.DeletedUtc == null && t.IsActive), ct);

    /// <summary>The source and currency pairs of the active kinds of rate that are not entered by hand.</summary>
    public async Task<IReadOnlyList<(ExchangeRateSource Source, string CurrencyCode)>> AutomaticFeedsAsync(CancellationToken ct = default) =>
        (await _data.ListAsync(_data.Query<ExchangeRateType>().Where(t => t.DeletedUtc == null && t.IsActive && t.Source != ExchangeRateSource.Manual).Select(t => new { t.Source, t.CurrencyCode }), ct)).Select(t => (t.Source, t.CurrencyCode)).Distinct().ToList();

    /// <summary>Records the rates sent by the cloud: applied at once when the business applies them automatically, otherwise kept as pending proposals. Values already recorded are skipped.</summary>
    /// <returns>How many rates arrived.</returns>
    public async Task<int> ImportAsync(IReadOnlyList<ImportedRate> rates, CancellationToken ct = default)
    {
        BusinessProfile business = await _reference.BusinessAsync(ct);
        // Manual kinds never take imported values. Inactive kinds still do, because only deleted
        // ones are left out.
        List<ExchangeRateType> types = await _data.ListAsync(_data.Query<ExchangeRateType>().Where(t => t.DeletedUtc == null && t.Source != ExchangeRateSource.Manual), ct);
        int received = 0;
        // Zero or negative values are dropped before anything is counted.
        foreach (ImportedRate rate in rates.Where(x => x.Value > 0))
        {
            DateTime effective = DateTime.SpecifyKind(rate.EffectiveUtc, DateTimeKind.Utc);
            // One incoming rate lands on every kind with the same source and currency. received
            // counts these per kind, so two matching kinds count one rate twice.
            foreach (ExchangeRateType type in types.Where(t => t.Source == rate.Source && t.CurrencyCode == rate.CurrencyCode))
            {
                // Rounding to 8 places happens before the duplicate checks, so 36.123456789 is
                // stored and compared as 36.12345679.
                decimal value = Math.Round(rate.Value, 8);
                // The same value for the same moment is already recorded.
                if (await _data.AnyAsync(_data.Query<ExchangeRate>().Where(x => x.RateTypeId == type.Id && x.EffectiveUtc == effective && x.Value == value), ct)) continue;
                // Applied values are recorded with no user.
                if (business.AutoApplyRates)
                    _data.Add(new ExchangeRate(type.Id, effective, value, rate.Source, null, rate.Note));
                else if (!await _data.AnyAsync(_data.Query<ExchangeRateProposal>().Where(x => x.RateTypeId == type.Id && x.EffectiveUtc == effective && x.Value == value), ct))
                    _data.Add(new ExchangeRateProposal(type.Id, effective, value, rate.Source, rate.Note, _clock.UtcNow));
                else
                    continue;

                received++;
            }
        }

        // Nothing received, nothing recorded.
        if (received > 0)
        {
            _audit.Add(new AuditEntry(_clock.UtcNow, "rates.imported", null, null, null, $"{received} tasa{(received == 1 ? "" : "s")} recibida{(received == 1 ? "" : "s")} de la nube{(business.AutoApplyRates ? "" : ", por aplicar")}"));
            await _uow.SaveChangesAsync(ct);
        }

        return received;
    }

    /// <summary>How often the rates are checked.</summary>
    /// <returns>How many hours.</returns>
    public async Task<int> CheckHoursAsync(CancellationToken ct = default) => (await _reference.BusinessAsync(ct)).RateCheckHours;

    /// <summary>Puts a proposal in place or discards it. The other pending proposals of the same kind of rate are discarded.</summary>
    public async Task<CurrenciesOverviewDto> ResolveProposalAsync(Actor actor, Guid proposalId, bool apply, CancellationToken ct = default)
    {
        actor.Require("rates.edit");
        ExchangeRateProposal proposal = await _data.FirstOrDefaultAsync(_data.Query<ExchangeRateProposal>().Where(x => x.Id == proposalId), ct) ?? throw AppException.NotFound("rate.proposal_not_found", "Esa tasa propuesta ya no existe.");
        if (!proposal.IsPending)
            throw AppException.Conflict("rate.proposal_resolved", "Esta tasa ya se aplicó o se ignoró.");

        ExchangeRateType type = await _data.FirstOrDefaultAsync(_data.Query<ExchangeRateType>().Where(t => t.Id == proposal.RateTypeId), ct) ?? throw AppException.NotFound("rate_type.not_found", "La tasa no existe.");
        DateTime now = _clock.UtcNow;
        // Every other open proposal of this kind is discarded together with this one, whatever its
        // date or value. They are resolved by the same user at the same moment.
        List<ExchangeRateProposal> others = await _data.ListAsync(_data.Query<ExchangeRateProposal>().Where(x => x.RateTypeId == proposal.RateTypeId && x.ResolvedUtc == null && x.Id != proposal.Id), ct);
        proposal.Resolve(apply, actor.UserId, now);
        foreach (ExchangeRateProposal other in others)
            other.Resolve(false, actor.UserId, now);

        if (apply)
            _data.Add(new ExchangeRate(type.Id, proposal.EffectiveUtc, proposal.Value, proposal.Source, actor.UserId, proposal.Note));

        _audit.Add(new AuditEntry(now, apply ? "rates.proposal_applied" : "rates.proposal_ignored", actor.UserId, terminal: actor.Terminal, details: $"{type.Name} {proposal.Value:0.########} desde {proposal.EffectiveUtc:yyyy-MM-dd HH:mm} UTC: {(apply ? "aplicada" : "ignorada")}"));
        await _uow.SaveChangesAsync(ct);
        return await GetAsync(actor, ct);
    }

    /// <summary>The pending proposals, the latest one per kind of rate, for the kinds given.</summary>
    private async Task<IReadOnlyList<RateProposalDto>> ProposalsAsync(IReadOnlyList<ExchangeRateTypeDto> types, CancellationToken ct)
    {
        // After this ordering, the first proposal of each kind is the one ruling latest, with ties
        // going to the one received last.
        List<ExchangeRateProposal> pending = await _data.ListAsync(_data.Query<ExchangeRateProposal>().Where(x => x.ResolvedUtc == null).OrderByDescending(x => x.EffectiveUtc).ThenByDescending(x => x.ReceivedUtc), ct);
        return pending.GroupBy(x => x.RateTypeId).Select(g => g.First()).Select(x =>
        {
            // Proposals of kinds absent from the list, such as deleted kinds, are dropped.
            ExchangeRateTypeDto? type = types.FirstOrDefault(t => t.Id == x.RateTypeId);
            return type == null ? null : new RateProposalDto(x.Id, type.Id, type.Name, type.CurrencyCode, x.Value, x.EffectiveUtc, type.Current, x.ReceivedUtc);
        }).OfType<RateProposalDto>().ToList();
    }

    /// <summary>Who may see the currencies and rates: whoever manages the settings, edits rates or views reports.</summary>
    private static void RequireView(Actor actor)
    {
        // Require is reached only when the actor holds none of the three permissions.
        if (!actor.Has("settings.manage") && !actor.Has("rates.edit") && !actor.Has("reports.view"))
            actor.Require("settings.manage");
    }

    /// <summary>Kinds of rate with their current value, each marked stale when it has no value or its latest value is from before today (local time).</summary>
    private async Task<IReadOnlyList<ExchangeRateTypeDto>> RateTypesAsync(bool activeOnly, CancellationToken ct)
    {
        BusinessProfile business = await _reference.BusinessAsync(ct);

        DateTime now = _clock.UtcNow;
        // Staleness is judged by calendar day in the business's time zone, not in UTC.
        DateOnly today = DateOnly.FromDateTime(_clock.ToLocal(now, business.TimeZoneId));
        List<ExchangeRateType> types = await _data.ListAsync(_data.Query<ExchangeRateType>().Where(t => t.DeletedUtc == null && (!activeOnly || t.IsActive)).OrderByDescending(t => t.IsOfficial).ThenBy(t => t.CurrencyCode).ThenBy(t => t.Name), ct);
        List<ExchangeRateTypeDto> list = new(types.Count);
        foreach (ExchangeRateType t in types)
        {
            ExchangeRate? current = await CurrentRateAsync(t.Id, now, ct);
            // A value ruling from 23:30 local yesterday is stale at 00:10 today. Future-dated
            // values are not current yet, so a kind with only those counts as stale.
            bool stale = current == null || DateOnly.FromDateTime(_clock.ToLocal(current.EffectiveUtc, business.TimeZoneId)) < today;
            list.Add(new ExchangeRateTypeDto(t.Id, t.Code, t.Name, t.CurrencyCode, (ExchangeRateSourceKind)t.Source, t.IsOfficial, t.IsActive, current == null ? null : current.Value, current == null ? null : current.EffectiveUtc, stale));
        }

        return list;
    }

    /// <summary>Are there kinds of rate for the currency?</summary>
    private async Task<bool> RateTypeUsesAsync(string currencyCode, CancellationToken ct) => await _data.AnyAsync(_data.Query<ExchangeRateType>().Where(t => t.CurrencyCode == currencyCode), ct);

    /// <summary>Is the currency the legal one or this business's reference one?</summary>
    private static bool IsInUseByBusiness(string code, BusinessProfile business) => code == business.LegalCurrency || code == business.ReferenceCurrency;

    /// <summary>The currency settings of the business.</summary>
    private static CurrencySettingsDto Settings(BusinessProfile b) => new(b.LegalCurrency, b.ReferenceCurrency, b.PriceRateTypeId, b.RequireCurrentRate, b.IgtfPercent, b.RateCheckHours, b.AutoApplyRates);

    private static CurrencyDto ToDto(Currency c, BusinessProfile b) => new(c.Id, c.Code, c.Name, c.Symbol, c.Decimals, c.IsActive, c.Code == b.LegalCurrency, c.Code == b.ReferenceCurrency);
}
