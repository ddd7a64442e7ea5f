/*
 * Declares snake_case string keys for tax, identity, division and document terms. It also declares
 * a seller mode update record and a branch report record.
 */
namespace Lanverex.Contracts;

/// <summary>
/// The keys are const strings, so referencing assemblies get a copy at compile time and must be
/// rebuilt to see a changed value.
/// </summary>
public static class Terms
{
    public const string TaxAuthority = "autoridad_tributaria";
    public const string TaxId = "id_tributario";
    public const string TaxRegistry = "registro_tributario";
    public const string PersonalId = "id_personal";
    public const string Division1 = "division_1";
    public const string Division2 = "division_2";
    public const string Division3 = "division_3";
    public const string Vat = "iva";
    public const string Invoice = "factura";
    public const string FiscalCode = "codigo_fiscal";
    public const string NumberingAuthorization = "autorizacion_numeracion";
    public const string FinalConsumer = "consumidor_final";
    /// <summary>The sale screen's fixed document label (overrides the Invoice term there).</summary>
    public const string PosDocument = "documento_pos";
    /// <summary>The sale screen's fixed return label.</summary>
    public const string PosReturn = "devolucion_pos";
}
/// <summary>
/// Every field is nullable, unlike in SellerModeDto, so a caller can supply some settings and leave
/// the others null.
/// </summary>
public sealed record SellerModeUpdate(SellerModeKind? Mode, bool? ChangeBetweenSales, bool? OnePerRegister, decimal? VolumeDiscountPercent);

public sealed record BranchReport(
    Guid BranchId,
    string BranchName,
    Guid? WarehouseId,
    string? WarehouseName,
    Guid? CashRegisterId,
    string? CashRegisterName);
