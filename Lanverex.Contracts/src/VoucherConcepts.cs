/*
 * Sorts voucher concepts into incoming or outgoing by numeric value, lists the concepts for one
 * direction, and gives Spanish display labels for concepts and directions.
 */
namespace Lanverex.Contracts;

public static class VoucherConcepts
{
    /// <summary>
    /// Underlying values below 50 count as incoming; any value of 50 or more counts as outgoing.
    /// </summary>
    public static bool IsIn(VoucherConcept c) => (int)c < 50;

    /// <summary>
    /// Keeps declared enum values whose side matches; any direction other than In yields the
    /// outgoing set.
    /// </summary>
    public static IReadOnlyList<VoucherConcept> For(VoucherDirection d) =>
        Enum.GetValues<VoucherConcept>().Where(c => IsIn(c) == (d == VoucherDirection.In)).ToList();

    public static string Label(VoucherConcept c) => c switch
    {
        VoucherConcept.Surplus => "Sobrante",
        VoucherConcept.Donation => "Donación u obsequio recibido",
        VoucherConcept.Production => "Producción o transformación",
        VoucherConcept.LoanReturned => "Devolución de préstamo",
        VoucherConcept.OpeningBalance => "Saldo inicial",
        VoucherConcept.OtherIn => "Otro ingreso",
        VoucherConcept.Shrinkage => "Merma o faltante",
        VoucherConcept.Damage => "Daño o avería",
        VoucherConcept.Expiration => "Vencimiento",
        VoucherConcept.InternalConsumption => "Consumo interno",
        VoucherConcept.Sample => "Muestra u obsequio entregado",
        VoucherConcept.Loan => "Préstamo",
        _ => "Otro egreso",
    };

    public static string Title(VoucherDirection d) => d == VoucherDirection.In ? "Ingreso" : "Egreso";
}
