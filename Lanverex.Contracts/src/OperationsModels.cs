namespace Lanverex.Contracts;

/// <summary>
/// Nota opcional del gerente al marcar como revisado un patrón del panel de fraude.
/// </summary>
public sealed record ReviewFraudAlertRequest(string? Note);

/// <summary>Texto en español neutro para las clases de patrón (la UI no lo traduce).</summary>
public static class FraudLabels
{
    /// <summary>
    /// Any kind without a case here, including values added to the enum later, falls back to its
    /// identifier name instead of throwing, so that label shows untranslated.
    /// </summary>
    public static string Of(FraudPatternKind kind) => kind switch
    {
        FraudPatternKind.Returns => "Devoluciones o anulaciones",
        FraudPatternKind.Discounts => "Descuentos",
        FraudPatternKind.DrawerNoSale => "Cajón abierto sin venta",
        FraudPatternKind.LinesRemoved => "Productos quitados de la venta",
        FraudPatternKind.PriceChanges => "Cambios de precio",
        FraudPatternKind.VoidedItems => "Platos anulados",
        FraudPatternKind.Courtesies => "Cortesías",
        FraudPatternKind.DraftsCancelled => "Ventas vaciadas",
        FraudPatternKind.QuantityReduced => "Cantidades reducidas",
        FraudPatternKind.AfterPreBill => "Anulaciones después de la precuenta",
        FraudPatternKind.SameAuthorizer => "Autorizaciones del mismo supervisor",
        _ => kind.ToString(),
    };
}
