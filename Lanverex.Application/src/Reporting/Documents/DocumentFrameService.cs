using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// Arma el marco que todo documento diseñable lleva: los datos del
/// negocio y del local, la parte fiscal y el pie del software.
/// </summary>
public sealed class DocumentFrameService(ReferenceData reference, IBrandProvider brand, ISoftwareMaker maker, IClock clock, IDataStore data)
{
    private ReferenceData _reference = reference;
    private IBrandProvider _brand = brand;
    private ISoftwareMaker _maker = maker;
    private IClock _clock = clock;
    private IDataStore _data = data;

    /// <summary>
    /// El marco del documento. Cuando el negocio tiene varios locales y se
    /// conoce el terminal o el local del documento, ese local va en la
    /// cabecera; con un solo local el marco no cambia.
    /// </summary>
    public async Task<DocumentFrame> BuildAsync(Guid? registerId = null, Guid? branchId = null, CancellationToken ct = default)
    {
        var business = await _reference.BusinessAsync(ct);
        var site = await SiteAsync(registerId, branchId, ct);
        // With country rules, no responsibilities are listed. Otherwise the ';'-separated codes
        // (trimmed) are matched against the catalog, R-99-PN is left out, and the order follows
        // TaxCatalog, not the stored string.
        List<string> responsibilities = CustomerDocuments.CountryRules is not null
            ? new List<string>()
            : [.. TaxCatalog.Responsibilities.Where(r => r.Code != "R-99-PN" && business.Responsibilities.Split(';', StringSplitOptions.TrimEntries).Contains(r.Code)).Select(r => r.Code + " " + r.Name)];

        var rules = CustomerDocuments.CountryRules;
        // With country rules, the ID is prefixed by the country term (falling back to "RIF").
        // Otherwise it reads "NIT {digits}-{check digit}". The result is null when the ID is blank
        // or has no digits.
        var taxId = rules is not null
            ? (string.IsNullOrWhiteSpace(business.TaxId) ? null : $"{CountryFormat.Term("id_tributario", "RIF")} {rules.Display(Lanverex.Domain.Customers.DocumentType.Nit, business.TaxId)}")
            : (TaxIds.Digits(business.TaxId) is { Length: > 0 } digits ? $"NIT {digits}-{TaxIds.CheckDigit(digits)}" : null);
        // The site address wins. Otherwise the business address and city are joined with " · ",
        // skipping nulls. An empty result becomes null in the frame.
        var address = site?.Address ?? string.Join(" · ", new[] { business.Address, business.City }.Where(x => x is not null));
        var issuer = _maker.Current;
        // The software maker, with its NIT only when it has a tax ID. Without a maker, the brand's
        // manufacturer is used.
        var software = issuer is not null
            ? issuer.TaxId is { Length: > 0 } ? $"{issuer.Name} NIT {Nit(issuer.TaxId)}" : issuer.Name
            : _brand.Current.Manufacturer;

        return new DocumentFrame(
            _reference.BusinessLogo(business),
            business.TradeName ?? business.Name,
            business.Name,
            taxId,
            business.TaxRegime,
            responsibilities.Count > 0 ? string.Join(" · ", responsibilities) : null,
            business.TaxNote,
            site?.Name,
            address.Length > 0 ? address : null,
            site?.Phone ?? business.Phone,
            business.Email,
            business.TicketHeader,
            business.TicketFooter,
            _brand.Current.TicketFooter ?? _brand.Current.ProductName,
            "Software " + _brand.Current.ProductName + " · Fabricante " + software,
            _clock.ToLocal(_clock.UtcNow, business.TimeZoneId),
            business.TimeZoneId,
            business.ShowTaxBreakdown);
    }

    /// <summary>El NIT con su dígito de verificación.</summary>
    private static string Nit(string value)
    {
        string? digits = TaxIds.Digits(value);
        // A value without digits is returned unchanged.
        return digits is not { Length: > 0 } ? value : $"{digits}-{TaxIds.CheckDigit(digits)}";
    }

    /// <summary>El local al que pertenece el documento, o <c>null</c> con un solo local.</summary>
    private async Task<Branch?> SiteAsync(Guid? registerId, Guid? branchId, CancellationToken ct)
    {
        // With neither a branch nor a terminal there is nothing to look up.
        if (branchId is null && registerId is null)
        {
            return null;
        }

        // With fewer than two active branches the frame never names a site, even when branchId is
        // given.
        if (await _data.CountAsync(_data.Query<Branch>().Where(x => x.IsActive), ct) < 2)
        {
            return null;
        }

        // An explicit branchId wins over the terminal's branch.
        branchId ??= await _data.FirstOrDefaultAsync(_data.Query<CashRegister>()
            .Where(x => x.Id == registerId).Select(x => x.BranchId), ct);

        return branchId is null
            ? null : await _data.FirstOrDefaultAsync(_data.Query<Branch>().Where(x => x.Id == branchId), ct);
    }

    /// <summary>El local del terminal, o <c>null</c> sin terminal.</summary>
    public Task<Guid?> BranchOfRegisterAsync(Guid? registerId, CancellationToken ct)
        => registerId is not { } rid
            ? Task.FromResult<Guid?>(null)
            : _data.FirstOrDefaultAsync(_data.Query<CashRegister>().Where(x => x.Id == rid).Select(x => (Guid?)x.BranchId), ct);
}
