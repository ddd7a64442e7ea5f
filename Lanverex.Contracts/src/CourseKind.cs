namespace Lanverex.Contracts;

/// <summary>
/// Tiempo de servicio de un ítem de mesa.
/// </summary>
public enum CourseKind
{
    /// <summary>Sin asignar — bebidas, complementos y cualquier ítem que no es un tiempo de comida.</summary>
    None = 0,

    /// <summary>Entrantes — tiempo 1.</summary>
    Starter = 1,

    /// <summary>Comidas principales — tiempo 2.</summary>
    Main = 2,

    /// <summary>Postres — tiempo 3.</summary>
    Dessert = 3
}
