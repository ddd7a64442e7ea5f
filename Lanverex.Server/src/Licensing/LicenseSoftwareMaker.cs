using Lanverex.Application.Abstractions;

namespace Lanverex.Server.Licensing;

/// <summary>El maker del software, tomado de los datos del fabricante guardados con la licencia.</summary>
public sealed class LicenseSoftwareMaker : ISoftwareMaker
{
    private readonly SupportContactStore _store;

    public LicenseSoftwareMaker(SupportContactStore store) => _store = store;

    public SoftwareMakerDto? Current
    {
        get
        {
            var m = _store.Manufacturer;
            // A manufacturer without a legal name reports its plain name instead; no stored
            // manufacturer gives null.
            return m is null ? null : new SoftwareMakerDto(m.LegalName ?? m.Name, m.TaxId);
        }
    }
}
