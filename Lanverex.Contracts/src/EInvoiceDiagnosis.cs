namespace Lanverex.Contracts;

/// <summary>Qué parte de la factura hay que ajustar para que la DIAN la acepte.</summary>
public enum EInvoiceFixArea
{
    /// <summary>Los datos del negocio (NIT, correo, ubicación): se ajustan en Configuración › Datos del negocio.</summary>
    Seller,
    /// <summary>Los datos del cliente (documento, nombre, correo): se corrigen al reenviar.</summary>
    Buyer,
    /// <summary>La resolución o el rango: se corrige en la configuración de la facturación electrónica.</summary>
    Numbering,
    /// <summary>El número ya lo usó la DIAN: conviene reenviarla con otro número del mismo rango.</summary>
    Duplicate,
    /// <summary>No se reconoce el motivo: se lee el mensaje del rechazo.</summary>
    Other,
}

/// <summary>
/// Lo que el sistema concluye de lo que la DIAN le respondió a una factura: qué parte hay que
/// ajustar y una sugerencia para el propietario sobre cómo dejarla lista y reenviarla.
/// </summary>
public sealed record EInvoiceFix(EInvoiceFixArea Area, string Suggestion);

/// <summary>
/// Busca, en el texto que devolvió la DIAN, el motivo del rechazo y decide qué parte de la factura
/// hay que ajustar. Es código puro: se prueba sin la red y le da al propietario una guía concreta
/// sin que tenga que leer el reporte técnico. Los textos buscados no traen acentos para coincidir
/// sin importar cómo se escriba el mensaje.
/// </summary>
public static class EInvoiceDiagnosis
{
    /// <summary>Clasifica un mensaje de error de la DIAN. <c>null</c> si el mensaje está vacío.</summary>
    public static EInvoiceFix? For(string? error)
    {
        // Null, empty or blank text yields no diagnosis at all, rather than the Other fix.
        if (string.IsNullOrWhiteSpace(error)) return null;
        // Upper-casing with the invariant culture makes matching case-insensitive whatever the
        // machine's culture. Search terms are upper case and stop before any accented letter, so
        // "RESOLUCI" matches both "resolución" and "RESOLUCION".
        var text = error.ToUpperInvariant();

        // The order of checks decides the area: the first group that matches wins. Duplicate goes
        // first, so "el documento ya existe en el rango" gives Duplicate, not Numbering.
        if (Has(text, "YA EXISTE", "PROCESADO ANTERIORMENTE", "DUPLICAD", "REPETID",
            "YA FUE REGISTRAD", "YA SE ENCUENTRA", "ALREADY EXISTS", "DUPLICATE", "REGLA: 90"))
            return new EInvoiceFix(EInvoiceFixArea.Duplicate,
                "La DIAN ya tiene un documento con ese número. Reenvíelo con otro número del rango con "
                + "«Reenviar con otro número».");

        // Codes such as "FAK" match as plain substrings anywhere in the text, not only as whole
        // words. Buyer is checked before Seller and Numbering, so a message naming both the buyer
        // and the range gives Buyer.
        if (Has(text, "BUYER", "ADQUIRIENTE", "COMPRADOR", "FAK", "CAK", "RECEPTOR"))
            return new EInvoiceFix(EInvoiceFixArea.Buyer,
                "El problema está en los datos del cliente (documento, nombre o correo). Corríjalos con «Corregir y "
                + "reenviar»; los documentos colombianos van solo con números y el NIT sin dígito de verificación.");

        if (Has(text, "SELLER", "EMISOR", "OTORGANTE", "FAJ", "CAJ", "DEAJ"))
            return new EInvoiceFix(EInvoiceFixArea.Seller,
                "El problema está en los datos del negocio (NIT, correo, ubicación o responsabilidades). "
                + "Corríjalos en Configuración › Datos del negocio y reenvíe.");

        // Numbering is only reached when no duplicate, buyer or seller term appeared.
        if (Has(text, "RANGO", "PREFIJO", "RESOLUCI", "NUMERACI", "FAD05", "FAB10",
            "FAB07", "FAB08", "FAB09", "FAB11", "FAB12", "AUTORIZ"))
            return new EInvoiceFix(EInvoiceFixArea.Numbering,
                "El número o el prefijo no coinciden con la resolución que la DIAN tiene registrada. Revise el rango en "
                + "Configuración › Facturación electrónica (use «Traer del proveedor»); si el rango estaba mal, "
                + "corríjalo y reenvíe.");

        // Any non-blank message that matches nothing still gets a fix, so a non-blank message
        // never returns null.
        return new EInvoiceFix(EInvoiceFixArea.Other,
            "Revise el motivo del rechazo; si es un dato del producto, del impuesto o del pago, corríjalo en su "
            + "ficha y reenvíe. Si no sabe qué corregir, comuníquese con soporte con este mensaje.");
    }

    /// <summary>
    /// Contains is an ordinal comparison, so case is handled only by the upper-casing above. Any
    /// stops at the first term found.
    /// </summary>
    private static bool Has(string text, params string[] words) =>
        words.Any(text.Contains);
}
