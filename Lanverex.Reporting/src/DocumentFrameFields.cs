using Lanverex.Contracts;

namespace Lanverex.Reporting;

/// <summary>
/// Los campos del marco de todo documento impreso (negocio, NIT, sede, encabezado y pie), leídos de
/// su <see cref="DocumentFrame"/>. Van primero en cada esquema, así el diseñador los ofrece igual en
/// todos y <see cref="DocumentHeaders"/> los coloca.
/// </summary>
public static class DocumentFrameFields
{
    public static DocumentSchema<T> Frame<T>(this DocumentSchema<T> schema, Func<T, DocumentFrame> frame) => schema
        .Image("Logo", "Logo del negocio", x => frame(x).Logo is { Length: > 0 } logo ? logo : null)
        .Text("Negocio", "Nombre del negocio", x => frame(x).BusinessName)
        .Text("RazonSocial", "Razón social", x => frame(x).LegalName)
        .Text("Nit", "Identificación tributaria del negocio", x => frame(x).TaxIdText)
        .Text("Regimen", "Régimen tributario", x => frame(x).TaxRegime)
        .Text("Calidades", "Calidades tributarias", x => frame(x).Qualities)
        .Text("NotaImpuestos", "Nota de impuestos", x => frame(x).TaxNote)
        .Text("Sede", "Sede", x => frame(x).SiteName)
        .Text("Direccion", "Dirección", x => frame(x).Address)
        .Text("Telefono", "Teléfono", x => frame(x).Phone)
        .Text("Correo", "Correo", x => frame(x).Email)
        .Text("EncabezadoNegocio", "Encabezado del negocio", x => frame(x).TicketHeader)
        .Text("PieNegocio", "Pie del negocio", x => frame(x).TicketFooter)
        .Text("PieMarca", "Línea de cierre", x => frame(x).BrandFooter)
        .Text("Software", "Software y fabricante", x => frame(x).Software)
        .DateTime("Impreso", "Fecha de impresión", x => frame(x).PrintedLocal);
}
