using Lanverex.Contracts;
using Lanverex.Reporting;

namespace Lanverex.Reporting
{
    /// <summary>
    /// Una venta lista para imprimir: la venta, su información fiscal, el marco del documento
    /// y si se imprime como copia.
    /// </summary>
    public sealed record SalePrint(SaleDto Sale, SaleFiscalInfo? Fiscal, DocumentFrame Frame, bool Copy)
    {
        /// <summary>
        /// Documento electrónico: la venta tiene tipo electrónico y la información fiscal
        /// lo marca como tal.
        /// </summary>
        public bool Electronic =>
            Sale.ElectronicKind.HasValue && (Fiscal?.IsElectronic ?? false);

        /// <summary>
        /// El nombre del documento: el electrónico, si lo es; si no, el fiscal; y a falta de
        /// éste, el término del país para una venta o una devolución.
        /// </summary>
        public string Title =>
            Electronic
                ? Fiscal!.ElectronicTitle!
                : Fiscal?.FiscalTitle
                  ?? (Sale.Type != SaleType.Sale
                      ? CountryFormat.Term("devolucion_pos", "DEVOLUCIÓN POS")
                      : CountryFormat.Term("documento_pos", "DOCUMENTO POS"));

        /// <summary>
        /// The electronic number is used only when both the sale's electronic kind and the fiscal
        /// flag are set. It falls back to the plain number when the electronic number is null.
        /// Electronic is false when Fiscal is null.
        /// </summary>
        public string Number => Electronic ? Sale.ElectronicNumber ?? Sale.Number : Sale.Number;
    }

    public sealed record SaleTaxRow(string Name, decimal Percent, decimal Base, decimal Tax);
}
