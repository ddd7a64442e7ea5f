using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;

namespace Lanverex.Domain.Restaurant;

/// <summary>
/// Promoción automática — happy hour, o un producto con descuento.
/// </summary>
/// <remarks>
/// El precio NO se copia al producto: la regla se evalúa al momento de facturar.
/// </remarks>
public class PriceRule : Entity
{
    /// <summary>
    /// Máscara con todos los días.
    /// </summary>
    public const int AllDays = 0b1111111;

    private PriceRule() { Name = string.Empty; }

    public PriceRule(string name)
    {
        Name = string.Empty;
        // The default promotion is 10 % off all products, every day from 17:00 to 19:00, and
        // active.
        Update(name, PriceRuleScope.AllProducts, null, PriceRuleKind.PercentOff, 10, AllDays, new TimeOnly(17, 0), new TimeOnly(19, 0), null, null, true);
    }

    public string Name { get; private set; }
    public PriceRuleScope Scope { get; private set; }
    /// <summary>
    /// Producto o categoría — según <see cref="Scope"/>.
    /// </summary>
    public Guid? TargetId { get; private set; }
    /// <summary>
    /// Marcas, si el alcance es <see cref="PriceRuleScope.Brand"/>.
    /// </summary>
    public string? BrandIds { get; private set; }

    public IReadOnlyList<Guid> Brands =>
        (BrandIds ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();
    public PriceRuleKind Kind { get; private set; }
    /// <summary>
    /// El porcentaje, o el precio fijo.
    /// </summary>
    public decimal Value { get; private set; }
    /// <summary>
    /// Los días en que corre, lunes en el bit menos significativo.
    /// </summary>
    public int DaysMask { get; private set; }
    public TimeOnly StartTime { get; private set; }
    /// <summary>
    /// Exclusivo. Si es menor que el inicio, la ventana cruza la medianoche.
    /// </summary>
    public TimeOnly EndTime { get; private set; }
    /// <summary>
    /// Desde cuándo — vacío, desde siempre.
    /// </summary>
    public DateOnly? ValidFrom { get; private set; }
    /// <summary>
    /// Hasta cuándo — vacío, para siempre.
    /// </summary>
    public DateOnly? ValidTo { get; private set; }

    public bool IsActive { get; private set; }

    /// <summary>
    /// Cambia la promoción.
    /// </summary>
    /// <param name="name">El nombre.</param>
    /// <param name="scope">Dónde aplica.</param>
    /// <param name="targetId">El producto o la categoría — según el alcance.</param>
    /// <param name="kind">El tipo de precio.</param>
    /// <param name="value">El porcentaje o el precio fijo.</param>
    /// <param name="daysMask">Los días.</param>
    /// <param name="start">La hora de inicio.</param>
    /// <param name="end">La hora de fin — exclusiva.</param>
    /// <param name="validFrom">Desde cuándo.</param>
    /// <param name="validTo">Hasta cuándo.</param>
    /// <param name="isActive">Si corre.</param>
    /// <param name="brandIds">Las marcas — solo para <see cref="PriceRuleScope.Brand"/>.</param>
    /// <exception cref="DomainException">
    /// La promoción no es coherente.
    /// </exception>
    public void Update(string name, PriceRuleScope scope, Guid? targetId, PriceRuleKind kind,
        decimal value, int daysMask, TimeOnly start, TimeOnly end, DateOnly? validFrom, DateOnly? validTo, bool isActive,
        IReadOnlyList<Guid>? brandIds = null)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new DomainException("pricerule.name", "Indique el nombre de la promoción.");
        }

        // Duplicate brands are removed here. This list is only stored when the scope is Brand.
        var brands = (brandIds ?? [])
            .Distinct()
            .ToList();

        if (scope == PriceRuleScope.Brand && brands.Count == 0)
        {
            throw new DomainException("pricerule.brands", "Elija al menos una marca.");
        }

        if (scope is PriceRuleScope.Category or PriceRuleScope.Product && targetId is null)
        {
            throw new DomainException("pricerule.target", "Elija el producto o la categoría.");
        }

        // Lleva 3, paga 2 — el descuento lo dan las cantidades, no un número aquí.
        if (kind == PriceRuleKind.BuyXPayY)
        {
            // Value is set to 0 before the percent and price checks, so whatever the caller sent
            // is ignored for quantity rules.
            value = 0;
        }

        // Any value above 0 and up to 100 passes this check.
        if (kind == PriceRuleKind.PercentOff && (value <= 0 || value > 100))
        {
            throw new DomainException("pricerule.percent", "El descuento debe estar entre 1 y 100 %.");
        }

        if (kind == PriceRuleKind.FixedPrice && value < 0)
        {
            throw new DomainException("pricerule.price", "El precio no puede ser negativo.");
        }

        // A fixed price replaces the unit price outright, so it is limited to a single product.
        if (kind == PriceRuleKind.FixedPrice && scope != PriceRuleScope.Product)
        {
            throw new DomainException("pricerule.fixed_scope", "El precio fijo solo aplica a un producto.");
        }

        // Only the low seven bits count. Bits above them are ignored here and removed before
        // DaysMask is stored.
        if ((daysMask & AllDays) == 0)
        {
            throw new DomainException("pricerule.days", "Elija al menos un día.");
        }

        if (validFrom is { } from && validTo is { } to && to < from)
        {
            throw new DomainException("pricerule.dates", "La fecha final es anterior a la inicial.");
        }

        Name = name.Trim().ToUpperInvariant();
        Scope = scope;
        TargetId = scope is PriceRuleScope.Category or PriceRuleScope.Product ? targetId : null;
        // Se guarda sólo en el alcance de marca — no quedan marcados datos que el alcance ya no usa.
        BrandIds = scope == PriceRuleScope.Brand ? string.Join(',', brands) : null;
        Kind = kind;
        // For quantity rules Value is 0, so Apply returns the list price rounded to whole units.
        // For percent off, 9 999 at 10 % gives 8 999.1, which rounds to 8 999.
        Value = value;
        DaysMask = daysMask & AllDays;
        StartTime = start;
        EndTime = end;
        ValidFrom = validFrom;
        ValidTo = validTo;
        IsActive = isActive;
    }

    /// <summary>
    /// Cuántas se llevan.
    /// </summary>
    public int BuyQuantity { get; private set; }

    /// <summary>
    /// Cuántas se pagan.
    /// </summary>
    public int PayQuantity { get; private set; }

    /// <summary>
    /// La prioridad de la promoción, de 0 a 100.
    /// </summary>
    public int Priority { get; private set; }

    /// <summary>
    /// Si se acumula con otras promociones de la misma cuenta.
    /// </summary>
    public bool Stackable { get; private set; }

    /// <summary>Si la promoción funciona por cantidades (lleva 3, paga 2) en vez de por precio.</summary>
    public bool IsQuantityRule => Kind == PriceRuleKind.BuyXPayY;

    /// <summary>Las sedes donde corre la promoción.</summary>
    public string? BranchIds { get; private set; }
    public IReadOnlyList<Guid> Branches => BranchScope.Parse(BranchIds);
    public void SetBranches(IEnumerable<Guid> branchIds) => BranchIds = BranchScope.Format(branchIds);

    /// <summary>Si la promoción aplica en esa sede.</summary>
    public bool AppliesInBranch(Guid? branchId) => BranchScope.Includes(BranchIds, branchId);


    /// <summary>
    /// Pone la regla en cantidades — "lleva 3, paga 2".
    /// </summary>
    /// <param name="buyQuantity">Cuántas se llevan.</param>
    /// <param name="payQuantity">Cuántas se pagan.</param>
    /// <param name="priority">La prioridad, de 0 a 100.</param>
    /// <param name="stackable">Si se acumula con otras promociones de la misma cuenta.</param>
    /// <exception cref="DomainException">
    /// Las cantidades no son coherentes — pagar más de las que se llevan, o una sola unidad.
    /// </exception>
    public void SetPromotion(int buyQuantity, int payQuantity, int priority, bool stackable)
    {
        // Validation reads the Kind that Update stored, so call Update first. For any other kind,
        // the quantities are stored as 0 without being checked.
        if (Kind == PriceRuleKind.BuyXPayY)
        {
            if (buyQuantity < 2 || buyQuantity > 50)
            {
                throw new DomainException("pricerule.buy", "Indique cuántas unidades se llevan (de 2 a 50).");
            }

            if (payQuantity < 1 || payQuantity >= buyQuantity)
            {
                throw new DomainException("pricerule.pay", "Se pagan menos unidades de las que se llevan, y al menos una.");
            }
        }

        BuyQuantity = Kind == PriceRuleKind.BuyXPayY ? buyQuantity : 0;
        PayQuantity = Kind == PriceRuleKind.BuyXPayY ? payQuantity : 0;
        // An out-of-range priority is clamped instead of rejected. For example, 150 becomes 100
        // and -5 becomes 0.
        Priority = Math.Clamp(priority, 0, 100);
        Stackable = stackable;
    }

    /// <summary>
    /// El bit de un día de la semana.
    /// </summary>
    /// <param name="day">El día.</param>
    public static int DayBit(DayOfWeek day) => 1 << (((int)day + 6) % 7);

    /// <summary>
    /// Si la regla corre en esa fecha y hora local.
    /// </summary>
    /// <param name="local">La hora del local.</param>
    public bool IsActiveAt(DateTime local)
    {
        if (!IsActive)
        {
            return false;
        }

        // The date range uses the calendar date of local itself. The after-midnight part of a
        // window that starts on ValidTo is therefore outside the range.
        var today = DateOnly.FromDateTime(local);
        if (ValidFrom is { } from && today < from)
        {
            return false;
        }

        if (ValidTo is { } to && today > to)
        {
            return false;
        }

        var now = TimeOnly.FromDateTime(local);

        // Ventana dentro del día: 17:00→19:00, solo en los días marcados.
        if (StartTime <= EndTime)
        {
            // DayBit puts Monday at bit 0 and Sunday at bit 6; for example, Sunday gives 1 << 6 =
            // 64. If start equals end, this window is empty and the rule never matches.
            return (DaysMask & DayBit(local.DayOfWeek)) != 0 && now >= StartTime && now < EndTime;
        }

        // La que cruza la medianoche: 22:00→02:00 del viernes vale viernes 22:00→23:59 y sábado 00:00→02:00 — manda el día en que arrancó.
        if (now >= StartTime)
        {
            return (DaysMask & DayBit(local.DayOfWeek)) != 0;
        }

        // Before the end time, the check uses the day before. For example, with Friday only and
        // 22:00→02:00, Saturday 01:00 matches but Sunday 01:00 does not.
        return now < EndTime && (DaysMask & DayBit(local.AddDays(-1).DayOfWeek)) != 0;
    }

    /// <summary>
    /// Quita una marca de las que aplican.
    /// </summary>
    /// <param name="brandId">La marca.</param>
    /// <returns>Si ya no queda ninguna — la regla debe atenderse.</returns>
    public bool RemoveBrand(Guid brandId)
    {
        if (Scope != PriceRuleScope.Brand)
        {
            return false;
        }

        // Scope stays Brand. When the last brand is removed, BrandIds becomes an empty string, and
        // AppliesTo then matches no line until the rule is changed.
        var rest = Brands.Where(b => b != brandId).ToList();
        BrandIds = string.Join(',', rest);
        return rest.Count == 0;
    }

    /// <summary>
    /// Si la regla aplica a esa línea.
    /// </summary>
    /// <param name="productId">El producto.</param>
    /// <param name="categoryId">Su categoría — vacío si no tiene.</param>
    /// <param name="brandId">Su marca — vacío si no tiene.</param>
    public bool AppliesTo(Guid productId, Guid? categoryId, Guid? brandId) => Scope switch
    {
        PriceRuleScope.Product => TargetId == productId,
        PriceRuleScope.Category => categoryId is not null && TargetId == categoryId,
        // Lista, no una sola: la regla puede cubrir varias marcas.
        PriceRuleScope.Brand => brandId is not null && Brands.Contains(brandId.Value),
        _ => true,
    };

    /// <summary>
    /// El precio de la unidad con esta regla aplicada.
    /// </summary>
    /// <param name="price">El precio de lista.</param>
    public decimal Apply(decimal price) => Kind == PriceRuleKind.FixedPrice
        ? Value
        : Math.Round(price * (100 - Value) / 100, 0, MidpointRounding.AwayFromZero);
}
