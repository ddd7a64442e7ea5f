namespace Lanverex.Contracts;

/// <summary>Maestros (y gestores) operables desde la administración.</summary>
public enum MasterKind
{
    /// <summary>
    /// Members take implicit values in declaration order, starting at 0 with Subfamily, so
    /// inserting or reordering members changes the number of every later kind wherever kinds travel
    /// as integers.
    /// </summary>
    Subfamily, Supplier, Customer, Unit, Presentation,
    /// <summary>
    /// Manager is last, with value 9; adding kinds after it keeps existing numbers unchanged.
    /// </summary>
    PaymentMethod, Tariff, PromotionType, ProductCustomField, Manager
}
