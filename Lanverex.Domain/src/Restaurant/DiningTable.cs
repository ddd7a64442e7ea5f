using Lanverex.Domain.Common;

namespace Lanverex.Domain.Restaurant;

/// <summary>
/// Mesa del restaurante, ubicada en una zona del salón.
/// </summary>
public class DiningTable : Entity, IDeletable
{
    private DiningTable()
    {
        Name = string.Empty;
    }

    public DiningTable(Guid zoneId, string name, int seats, TableShape shape, decimal x, decimal y)
    {
        ZoneId = zoneId;
        Name = string.Empty;
        Update(zoneId, name, seats, shape, isActive: true);
        // The default size is 16×11 for rectangles and 11×11 for other shapes, in percent of the
        // floor plan. Going through Move keeps the starting position clamped too.
        Move(x, y, shape == TableShape.Rectangle ? 16 : 11, 11);
    }

    public Guid ZoneId { get; private set; }
    public string Name { get; private set; }
    public int Seats { get; private set; }
    public TableShape Shape { get; private set; }

    /// <summary>Posición y tamaño en porcentaje del salón (0–100).</summary>
    public decimal X { get; private set; }
    public decimal Y { get; private set; }
    public decimal Width { get; private set; }
    public decimal Height { get; private set; }
    public bool IsActive { get; private set; }
    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        IsActive = false;
        DeletedUtc = nowUtc;
        DeletedById = userId;
    }

    /// <summary>Una mesa que falta limpiar, hasta que se marque lista.</summary>
    public bool NeedsCleaning { get; private set; }

    public void Update(Guid zoneId, string name, int seats, TableShape shape, bool isActive)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new DomainException("table.name", "Indique el nombre o número de la mesa.");
        // The seat count must be 1–60. The name is stored trimmed and upper-cased.
        if (seats is < 1 or > 60) throw new DomainException("table.seats", "La mesa debe tener entre 1 y 60 puestos.");
        ZoneId = zoneId;
        Name = name.Trim().ToUpperInvariant();
        Seats = seats;
        Shape = shape;
        IsActive = isActive;
    }

    /// <summary>Desplaza y redimensiona la mesa, acotada al salón (0–100 % en cada eje).</summary>
    public void Move(decimal x, decimal y, decimal width, decimal height)
    {
        // Width and height are clamped to 4–60 first, because the X and Y limits depend on them.
        Width = Math.Clamp(width, 4, 60);
        Height = Math.Clamp(height, 4, 60);
        // The table is kept fully inside the floor plan. With width 16, X can be at most 84, so x
        // = 95 becomes 84.
        X = Math.Clamp(x, 0, 100 - Width);
        Y = Math.Clamp(y, 0, 100 - Height);
    }

    /// <summary>Marca o desmarca la mesa como pendiente de limpieza.</summary>
    public void SetNeedsCleaning(bool value) => NeedsCleaning = value;

    /// <summary>Mesero asignado a esta mesa; null si no hay ninguno.</summary>
    public Guid? WaiterId { get; private set; }

    /// <summary>
    /// Passing null removes the assigned waiter.
    /// </summary>
    public void AssignWaiter(Guid? waiterId) => WaiterId = waiterId;
}
