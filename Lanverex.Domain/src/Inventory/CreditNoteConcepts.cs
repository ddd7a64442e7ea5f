namespace Lanverex.Domain.Inventory;

/// <summary>
/// Qué significa cada concepto de las notas de crédito de poss.
///
/// Los conceptos no son solo una etiqueta: unos reducen el costo y otros no, uno
/// es un ajuste físico que no toca al proveedor, y unos son condicionados y
/// quedan expectantes a la espera de la condición.
/// </summary>
public static class CreditNoteConcepts
{
    /// <summary>
    /// Los conceptos condicionados. «Expectante» en POSS: la
    /// nota se emite sin aplicarse y solo se aplica cuando se declara la
    /// condición, típicamente el pago puntual.
    /// </summary>
    public static bool IsConditional(CreditNoteConcept c) => c is CreditNoteConcept.EarlyPayment
        or CreditNoteConcept.Rebate or CreditNoteConcept.ConditionalDiscount;

    /// <summary>Si el concepto reduce el costo de la mercancía. El devolutivo no,
    /// porque no se aceptó la mercancía — por eso deja de aparecer en la compra.</summary>
    public static bool ReducesCost(CreditNoteConcept c) => c is CreditNoteConcept.Rebate
        or CreditNoteConcept.CommercialDiscount or CreditNoteConcept.PriceAdjustment;
}
