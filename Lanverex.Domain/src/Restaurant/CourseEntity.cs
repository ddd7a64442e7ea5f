using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;

namespace Lanverex.Domain.Restaurant;

/// <summary>
/// Grupo de modificadores de un producto — los "ADD" de la pizzería.
/// </summary>
public class ModifierGroup : Entity
{
    /// <summary>
    /// Si el grupo agrega algo o retira un ingrediente (sin extra).
    /// </summary>
    public ModifierKind Kind { get; private set; } = ModifierKind.Add;
    /// <summary>
    /// Cómo se cobra la mitad y mitad.
    /// </summary>
    public HalfPricing HalfPricing { get; private set; } = HalfPricing.Highest;

    private readonly List<ModifierOption> _options = [];
    private ModifierGroup() { Name = string.Empty; }

    public ModifierGroup(string name)
    {
        Name = string.Empty;
        // New groups start optional, with 0 to 1 selections, sort order 100 and active; the kind
        // defaults to Add because required is false.
        Update(name, false, 0, 1, 100, true);
    }

    public string Name { get; private set; }
    /// <summary>
    /// Si el producto se vende a mitad y mitad.
    /// </summary>
    /// <remarks>
    /// Solo tiene sentido en grupos de una sola opción — donde elige el sabor.
    /// </remarks>
    public bool AllowsHalves { get; private set; }
    public bool Required { get; private set; }
    public int MinSelect { get; private set; }
    public int MaxSelect { get; private set; }
    public int SortOrder { get; private set; }
    public bool IsActive { get; private set; }
    public IReadOnlyCollection<ModifierOption> Options => _options;

    /// <summary>
    /// Activa o desactiva la mitad y mitad del grupo.
    /// </summary>
    /// <param name="allowed">Si se vende mitad y mitad.</param>
    /// <param name="pricing">Cómo se cobra esa combinación.</param>
    /// <exception cref="DomainException">
    /// El grupo permite más de una opción, o el modo no existe.
    /// </exception>
    public void SetHalves(bool allowed, HalfPricing pricing)
    {
        // The check runs even when halves are being turned off, so an undefined pricing mode is
        // never stored.
        if (!Enum.IsDefined(pricing))
        {
            throw new DomainException("modifier.half_pricing", "Elija cómo se cobra la mitad y mitad.");
        }

        // This is the same condition Update uses to switch halves off. Keep the two in step, or a
        // group could hold halves that Update would then clear.
        if (allowed && (Kind != ModifierKind.Choose || MaxSelect != 1))
        {
            throw new DomainException(
                "modifier.halves",
                "La mitad y mitad solo aplica a grupos donde se elige una sola opción (el sabor de la pizza).");
        }

        AllowsHalves = allowed;
        HalfPricing = pricing;
    }

    /// <summary>
    /// El precio de una pizza que la pidieron mitad y mitad.
    /// </summary>
    /// <param name="first">Valor adicional de la primera mitad.</param>
    /// <param name="second">Valor adicional de la segunda mitad.</param>
    public decimal HalvesPrice(decimal first, decimal second) => HalfPricing switch
    {
        // Se cobra lo más caro — la expectativa habitual: el cliente no puede "mezclar" dos sabores baratos.
        not HalfPricing.Average => Math.Max(first, second),
        // Promedio redondeado a la unidad — COP no maneja centavos, y redondear al decimal daría falsos $0.50.
        _ => Math.Round((first + second) / 2, 0, MidpointRounding.AwayFromZero),
    };

    public void Update(string name, bool required, int minSelect, int maxSelect, int sortOrder, bool isActive, ModifierKind? kind = null)
    {
        if (kind is { } k && !Enum.IsDefined(k))
        {
            throw new DomainException("modifier.kind", "Elija el tipo de grupo.");
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            throw new DomainException("modifier.name", "Indique el nombre del grupo.");
        }

        if (maxSelect < 1)
        {
            throw new DomainException("modifier.max", "El máximo de opciones debe ser al menos 1.");
        }

        // A required group always needs at least one selection. For example, required with
        // minSelect 0 becomes 1, and an optional group with minSelect -3 becomes 0. The
        // min-versus-max check then uses this adjusted value.
        var min = required ? Math.Max(1, minSelect) : Math.Max(0, minSelect);
        if (min > maxSelect)
        {
            throw new DomainException("modifier.min", "El mínimo no puede superar el máximo.");
        }

        Name = name.Trim().ToUpperInvariant();
        Required = required;
        // If no kind is passed, it is worked out again on every call: Choose for required groups,
        // Add otherwise. An update that leaves out kind can therefore change a Remove group into
        // Add or Choose.
        Kind = kind ?? (required ? ModifierKind.Choose : ModifierKind.Add);
        MinSelect = min;
        MaxSelect = maxSelect;
        // Dejar de ser de elección de UN solo sabor apaga la mitad y mitad — no quedan marcados datos que el grupo ya no usa.
        if (Kind != ModifierKind.Choose || MaxSelect != 1)
        {
            AllowsHalves = false;
        }

        SortOrder = sortOrder;
        IsActive = isActive;
    }

    /// <summary>
    /// Reemplaza las opciones con lo que llega del formulario.
    /// </summary>
    /// <remarks>
    /// Las que ya existían conservan su id: una comanda o factura puede apuntarles.
    /// </remarks>
    public void SetOptions(IReadOnlyList<(Guid? Id, string Name, decimal Price, bool IsActive, Guid? ProductId, decimal Quantity)> options)
    {
        if (options.Count == 0)
        {
            throw new DomainException("modifier.options", "Agregue al menos una opción.");
        }

        // Existing options whose id is not in the incoming list are removed. An incoming id that
        // matches no current option gets a new option and a new id, not the id that was sent.
        var keep = options.Where(o => o.Id is not null).Select(o => o.Id!.Value).ToHashSet();
        _options.RemoveAll(o => !keep.Contains(o.Id));

        // Sort order comes from position in the list: 10, 20, 30, and so on. Options with no
        // product store quantity 0, whatever the form sent.
        for (var i = 0; i < options.Count; i++)
        {
            var (id, name, price, isActive, productId, quantity) = options[i];
            if (productId is not null && quantity <= 0)
            {
                throw new DomainException("modifier.option_quantity", $"Indique cuánto insumo consume la opción {name}.");
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new DomainException("modifier.option_name", "Cada opción necesita un nombre.");
            }

            if (price < 0)
            {
                throw new DomainException("modifier.option_price", "El valor adicional no puede ser negativo.");
            }

            var existing = id is null ? null : _options.FirstOrDefault(o => o.Id == id.Value);
            if (existing is null)
            {
                // The group's own Id becomes the option's GroupId.
                existing = new ModifierOption(Id);
                _options.Add(existing);
            }

            // Una opción que QUITA ingredientes no cobra nada aunque en el formulario haya quedado por defecto.
            existing.Set(name.Trim().ToUpperInvariant(),
                Kind == ModifierKind.Remove ? 0m : price,
                (i + 1) * 10, isActive, productId, productId == null ? 0 : quantity);
        }
    }
}

/// <summary>
/// Una opción dentro de un grupo: a la carne le tocan los extras de carne.
/// </summary>
public class ModifierOption : Entity
{
    private ModifierOption() { Name = string.Empty; }

    internal ModifierOption(Guid groupId)
    {
        GroupId = groupId;
        Name = string.Empty;
    }

    public Guid GroupId { get; private set; }
    public string Name { get; private set; }
    public decimal Price { get; private set; }
    public int SortOrder { get; private set; }
    public bool IsActive { get; private set; }
    /// <summary>
    /// El insumo que añade o retira esta opción, si maneja inventario.
    /// </summary>
    public Guid? ProductId { get; private set; }
    /// <summary>
    /// Cuánto consume de ese insumo la opción.
    /// </summary>
    public decimal Quantity { get; private set; }

    internal void Set(string name, decimal price, int sortOrder, bool isActive, Guid? productId, decimal quantity)
    {
        Name = name;
        Price = price;
        SortOrder = sortOrder;
        IsActive = isActive;
        ProductId = productId;
        Quantity = quantity;
    }
}

/// <summary>
/// En qué estación cocina un producto.
/// </summary>
public class ProductKitchenInfo : Entity
{
    private ProductKitchenInfo() { }

    /// <summary>
    /// Los datos de cocina de un producto 1:1.
    /// </summary>
    public ProductKitchenInfo(Guid productId)
    {
        ProductId = productId;
    }

    public Guid ProductId { get; private set; }
    /// <summary>
    /// Estación que prepara el producto.
    /// </summary>
    public Guid? StationId { get; private set; }
    /// <summary>
    /// Tiempo por defecto para pasar a cocina.
    /// </summary>
    public Course Course { get; private set; }
    public string? ModifierGroupIds { get; private set; }
    /// <summary>
    /// Si hoy está agotado.
    /// </summary>
    public bool SoldOut { get; private set; }
    /// <summary>
    /// Minutos de preparación.
    /// </summary>
    public int? PrepMinutes { get; private set; }

    /// <summary>
    /// The list is parsed from the stored comma-separated text on each read and returns a new list.
    /// An entry that is not a valid Guid makes Guid.Parse throw.
    /// </summary>
    public IReadOnlyList<Guid> ModifierGroups =>
        (ModifierGroupIds ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();

    public void Update(Guid? stationId, Course course, IReadOnlyList<Guid> modifierGroups, int? prepMinutes = null)
    {
        // Null means no preparation time is set. Any value given must be between 1 and 240.
        if (prepMinutes is { } mins && (mins < 1 || mins > 240))
        {
            throw new DomainException("product.prep_minutes", "El tiempo de preparación va de 1 a 240 minutos.");
        }

        PrepMinutes = prepMinutes;
        StationId = stationId;
        Course = course;
        // Duplicates are removed before joining. An empty list is stored as null, not as an empty
        // string.
        ModifierGroupIds = modifierGroups.Count == 0 ? null : string.Join(',', modifierGroups.Distinct());
    }

    public void SetSoldOut(bool soldOut)
    {
        SoldOut = soldOut;
    }
}

/// <summary>
/// En qué estación cocina una categoría de productos.
/// </summary>
public class CategoryKitchenInfo : Entity
{
    private CategoryKitchenInfo() { }

    public CategoryKitchenInfo(Guid categoryId)
    {
        CategoryId = categoryId;
    }

    public Guid CategoryId { get; private set; }
    public Guid? StationId { get; private set; }
    /// <summary>
    /// No aparece en la pantalla de cocina.
    /// </summary>
    public bool HiddenFromKitchen { get; private set; }
    /// <summary>
    /// No se reparte en la comanda impresa.
    /// </summary>
    public bool NoPrint { get; private set; }

    public void SetStation(Guid? stationId)
    {
        StationId = stationId;
    }

    public void SetOutput(bool hiddenFromKitchen, bool noPrint)
    {
        // At least one output must stay on: a kitchen screen, a printed ticket, or both.
        if (hiddenFromKitchen && noPrint)
        {
            throw new DomainException(
                "category.kitchen_output",
                "Una categoría no puede salir sin comanda impresa y sin pantalla a la vez.");
        }

        HiddenFromKitchen = hiddenFromKitchen;
        NoPrint = noPrint;
    }
}
