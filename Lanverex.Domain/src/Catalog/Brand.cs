using Lanverex.Domain.Common;

namespace Lanverex.Domain.Catalog;

/// <summary>Marca de productos: filtra el catálogo, los reportes y las promociones por marca.</summary>
public class Brand : Entity
{
    private Brand() => Name = string.Empty;

    public Brand(string name)
    {
        Name = string.Empty;
        Update(name, true);
    }

    public string Name { get; private set; }
    public bool IsActive { get; private set; }

    public void Update(string name, bool isActive)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("brand.name_required", "Indique el nombre de la marca.");

        Name = Names.Upper(name);
        IsActive = isActive;
    }
}
