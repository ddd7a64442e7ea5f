using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Purchases;

/// <summary>
/// Las etiquetas y los agrupamientos de las devoluciones y notas crédito de
/// compra — una sola vez, para que todas las pantallas digan lo mismo.
/// </summary>
public static class PurchaseReturnTexts
{
    /// <summary>
    /// El tipo de nota crédito de un concepto.
    /// </summary>
    public enum DiscountClass
    {
        /// <summary>
        /// Values are explicit, and Other is kept apart from the two real classes.
        /// </summary>
        Conditional = 1,
        Unconditional = 2,
        Other = 9,
    }

    /// <summary>La clase de un concepto.</summary>
    public static DiscountClass ClassOf(CreditConcept c) => c switch
    {
        CreditConcept.EarlyPayment or CreditConcept.Rebate or CreditConcept.ConditionalDiscount
            => DiscountClass.Conditional,
        CreditConcept.CommercialDiscount or CreditConcept.PriceAdjustment
            => DiscountClass.Unconditional,
        _ => DiscountClass.Other,
    };

    /// <summary>Los conceptos de una clase, en el orden del enum.</summary>
    public static IReadOnlyList<CreditConcept> ConceptsOf(DiscountClass c) =>
        Enum.GetValues<CreditConcept>().Where(x => ClassOf(x) == c).ToList();

    /// <summary>El título de la banda del agrupado por clase.</summary>
    public static string ClassName(DiscountClass c) => c switch
    {
        DiscountClass.Conditional => "Descuento condicionado",
        DiscountClass.Unconditional => "Descuento no condicionado",
        _ => "Otro",
    };

    /// <summary>
    /// Any kind other than annulment or credit note, including an undefined value, reads as a plain
    /// return.
    /// </summary>
    public static string Kind(ReturnKind k) => k switch
    {
        ReturnKind.Annulment => "Anulación de compra",
        ReturnKind.CreditNote => "Nota crédito de proveedor",
        _ => "Devolución de compra",
    };

    /// <summary>
    /// Unlisted reasons, including ReturnReason.Other, share the "Otro" label.
    /// </summary>
    public static string Reason(ReturnReason r) => r switch
    {
        ReturnReason.Damaged => "Mercancía averiada",
        ReturnReason.Expired => "Vencida",
        ReturnReason.OrderError => "Error de pedido",
        ReturnReason.Surplus => "Sobrante",
        _ => "Otro",
    };

    /// <summary>
    /// Concepts without a label of their own fall back to "Otro", the same text ClassName uses.
    /// </summary>
    public static string Concept(CreditConcept c) => c switch
    {
        CreditConcept.EarlyPayment => "Pronto pago",
        CreditConcept.Rebate => "Rebate por volumen o metas",
        CreditConcept.ConditionalDiscount => "Otro descuento condicionado",
        CreditConcept.CommercialDiscount => "Descuento comercial posterior",
        CreditConcept.PriceAdjustment => "Ajuste de precio",
        _ => "Otro",
    };

    /// <summary>El motivo que muestra la lista: la razón, o el concepto en la nota crédito.</summary>
    public static string Why(PurchaseReturnDto r) =>
        r.Kind == ReturnKind.CreditNote && r.Concept is { } c
            ? Concept(c)
            : Reason(r.Reason);

    /// <summary>
    /// Any settlement other than payable credit or cash, including an undefined value, shows as a
    /// transfer.
    /// </summary>
    public static string Settlement(ReturnSettlement s) => s switch
    {
        ReturnSettlement.Account => "Abono a lo que se le debe",
        ReturnSettlement.Cash => "Efectivo a caja",
        _ => "Transferencia",
    };

    /// <summary>Las razones de devolución, en el orden de la pantalla.</summary>
    public static readonly ReturnReason[] Reasons =
        [ReturnReason.Damaged, ReturnReason.Expired, ReturnReason.OrderError, ReturnReason.Surplus, ReturnReason.Other];
}
