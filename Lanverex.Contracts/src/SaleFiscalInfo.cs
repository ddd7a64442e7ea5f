namespace Lanverex.Contracts;

/// <summary>
/// Bloque fiscal legible de una venta para el comprobante impreso: título electrónico,
/// códigos, QR y datos de la factura fiscal. Solo redacción, sin reglas fiscales.
/// </summary>
public sealed record SaleFiscalInfo
{
    /// <summary>Leyenda del ambiente de pruebas (prefijo del título electrónico).</summary>
    public const string TestNote = "AMBIENTE DE PRUEBAS - SIN VALIDEZ FISCAL";

    /// <summary>Título del comprobante electrónico con validez fiscal; nulo si no aplica. En pruebas lleva la leyenda de ambiente.</summary>
    public string? ElectronicTitle { get; init; }

    /// <summary>Dato de la resolución electrónica (rango y periodo); nulo si no informa.</summary>
    public string? Resolution { get; init; }

    /// <summary>True si se emitió contra el ambiente de pruebas del proveedor.</summary>
    public bool TestEnvironment { get; init; }

    /// <summary>Etiqueta del código fiscal; nulo si no aplica.</summary>
    public string? CodeLabel { get; init; }

    /// <summary>Código fiscal (p. ej. serial de la impresora fiscal o serie de la factura); nulo si no hay.</summary>
    public string? Code { get; init; }

    /// <summary>Texto del código QR del comprobante; nulo si no hay.</summary>
    public string? Qr { get; init; }

    /// <summary>Leyenda de estado que acompaña al QR; nulo si no aplica.</summary>
    public string? StatusNote { get; init; }

    /// <summary>Sistema de emisión que figura en el pie; nulo si no hay.</summary>
    public string? Software { get; init; }

    /// <summary>Proveedor del servicio de emisión que figura en el pie; nulo si no hay.</summary>
    public string? Provider { get; init; }

    /// <summary>Título del bloque fiscal impreso (p. ej. «Factura N°»); nulo si no corresponde.</summary>
    public string? FiscalTitle { get; init; }

    /// <summary>Segunda línea del bloque fiscal (número fiscal o estado de espera); nulo si no aplica.</summary>
    public string? FiscalNumberLine { get; init; }

    /// <summary>Número de control del comprobante; nulo si no hay.</summary>
    public string? ControlNumber { get; init; }

    /// <summary>Datos adicionales de la impresora fiscal; nulo si no hay.</summary>
    public string? PrinterNote { get; init; }

    /// <summary>True si el comprobante es electrónico fiscal en cualquier país.</summary>
    public bool IsElectronic => ElectronicTitle is not null;

    /// <summary>True si el comprobante lleva bloque fiscal impreso (Venezuela).</summary>
    public bool IsVenezuelanFiscal => FiscalTitle is not null;
}
