using Lanverex.Domain.Common;
using Lanverex.Domain.Fiscal;
using Lanverex.Contracts;
using Lanverex.Application.Abstractions;

namespace Lanverex.Application.Retail;

/// <summary>
/// Datos fiscales legales de una venta para el documento impreso: el documento electrónico
/// emitido a la DIAN, el de la imprenta digital o el de texto libre.
/// </summary>
public sealed class SaleFiscalInfoReader
{
  private readonly IDataStore db;
  private readonly IBrandProvider brand;
  private readonly ISoftwareMaker provider;

  public SaleFiscalInfoReader(IDataStore data, IBrandProvider brand, ISoftwareMaker maker)
  {
    this.db = data;
    this.brand = brand;
    this.provider = maker;
  }

  /// <summary>
  /// Título del documento electrónico según su tipo.
  /// </summary>
  public static string ElectronicTitle(EDocKind kind) => kind switch
  {
    EDocKind.Invoice => "FACTURA ELECTRÓNICA DE VENTA",
    EDocKind.PosEquivalent => "DOCUMENTO EQUIVALENTE ELECTRÓNICO "
      + "TIQUETE DE MÁQUINA REGISTRADORA CON SISTEMA P.O.S.",
    EDocKind.CreditNote => "NOTA CRÉDITO ELECTRÓNICA",
    _ => "NOTA DE AJUSTE DEL DOCUMENTO EQUIVALENTE ELECTRÓNICO"
  };

  /// <summary>
  /// Resuelve los datos fiscales legales de una venta para el documento impreso.
  /// </summary>
  public async Task<SaleFiscalInfo> ReadAsync(SaleDto sale, CancellationToken ct)
  {
    // La venta emitida en documento electrónico sale del documento de la DIAN; el tipo se
    // resuelve por la venta, sin tocar la secuencia.
    if (sale.ElectronicKind is { } kind)
      return await ElectronicAsync(sale, kind, ct);

    // La venta emitida a imprenta digital sale de su documento; si no lo hay, del documento
    // de texto libre.
    var digital = await DigitalPrinterAsync(sale, ct);
    // A digital printer document takes precedence over a free-form one if a sale has both.
    if (digital is not null)
      return digital;
    // The result is null when the sale has neither document.
    return await FreeFormAsync(sale, ct);
  }

  /// <summary>
  /// Documento electrónico: resolución, código y QR del documento de la DIAN, sea factura
  /// electrónica (CUFE) o documento equivalente electrónico (CUDE).
  /// </summary>
  private async Task<SaleFiscalInfo> ElectronicAsync(
    SaleDto sale, EDocKind kind, CancellationToken ct)
  {
    var info = new SaleFiscalInfo { ElectronicTitle = ElectronicTitle(kind) };
    var doc = await this.db.FirstOrDefaultAsync(
      this.db.Query<ElectronicDocument>().Where(
        d => d.SaleId == sale.Id), ct);
    // Without a stored document, only the title is returned, so the receipt still names the
    // document type.
    if (doc is null) return info;
    var range = await this.db.FirstOrDefaultAsync(
      this.db.Query<NumberingRange>().Where(r => r.Id == doc.RangeId), ct);
    // The label follows the stored document's kind, not the kind used for the title. Only invoices
    // get "CUFE"; every other kind gets "CUDE".
    var codeLabel = doc.Kind == ElectronicDocumentKind.Invoice ? "CUFE" : "CUDE";
    var settings = await this.db.FirstOrDefaultAsync(
      this.db.Query<EInvoiceSettings>(), ct);
    // No code or QR is printed until the document has a CUFE, and the status note explains why.
    // Once it has one, the QR falls back to the CUFE itself when no QR data is stored. The
    // resolution line is left out if the numbering range row is missing.
    return info with
    {
      Resolution = range is null ? null
        : $"Resolución DIAN {range.ResolutionNumber} del "
          + $"{range.ResolutionDate:dd/MM/yyyy}. Prefijo {range.Prefix} del "
          + $"{range.FromNumber} al {range.ToNumber}, "
          + $"vigencia {range.ValidFrom:dd/MM/yyyy} a {range.ValidTo:dd/MM/yyyy}.",
      TestEnvironment = doc.Environment == FiscalEnvironment.Test,
      CodeLabel = codeLabel,
      Code = doc.Cufe,
      Qr = doc.Cufe is null ? null : doc.QrData ?? doc.Cufe,
      StatusNote = doc.Cufe is not null ? null
        : doc.Status == ElectronicStatus.Rejected
          ? "Documento pendiente de corrección ante la DIAN."
          : $"Documento en transmisión a la DIAN. Consulte el {codeLabel} con el "
            + $"número {doc.Number}.",
      Software = this.Software(),
      // Proveedor tecnológico que transmite el documento, si hay uno configurado.
      Provider = settings?.Provider is FiscalProvider.Simulator or null
        ? null : "Proveedor tecnológico: Taxxa"
    };
  }

  /// <summary>
  /// Software y fabricante que emiten el documento: el fabricante configurado o, en su
  /// defecto, el de la marca.
  /// </summary>
  public string? Software()
  {
    var b = this.brand.Current;
    var maker = this.provider.Current;
    // A configured maker replaces the brand's manufacturer. Its NIT is appended only when the tax
    // id is non-empty.
    var manufacturer = maker is null ? b.Manufacturer
      : maker.TaxId is { Length: > 0 } nit ? $"{maker.Name} NIT {Nit(nit)}"
      : maker.Name;
    return $"Software {b.ProductName} · Fabricante {manufacturer}";
  }

  private static string Nit(string value)
  {
    var digits = TaxIds.Digits(value);
    // If no digits can be taken from the value, it is printed unchanged without a check digit.
    return digits is null or { Length: 0 } ? value
      : $"{digits}-{TaxIds.CheckDigit(digits)}";
  }

  /// <summary>
  /// Venta emitida a la imprenta digital: número de control y QR del documento emitido.
  /// </summary>
  private async Task<SaleFiscalInfo?> DigitalPrinterAsync(SaleDto sale, CancellationToken ct)
  {
    var doc = await this.db.FirstOrDefaultAsync(
      this.db.Query<DigitalPrinterDocument>().Where(d => d.SaleId == sale.Id), ct);
    if (doc is null) return null;
    // The word in the number line comes from the document's kind, while the title comes from the
    // sale's type, so the two can differ.
    var kind = doc.Kind == FiscalDeviceDocumentKind.CreditNote ? "NOTA DE CRÉDITO" : "FACTURA";
    // The number line, control number and QR appear only once the document is issued. Before that,
    // the status note refers to the sale number instead.
    return new SaleFiscalInfo
    {
      FiscalTitle = sale.Type == SaleType.Sale ? "FACTURA" : "NOTA DE CRÉDITO",
      FiscalNumberLine = doc.IsIssued ? $"{kind} N.º {doc.DocumentNumber ?? sale.Number}" : null,
      ControlNumber = doc.IsIssued ? doc.ControlNumber : null,
      Qr = doc.IsIssued ? doc.Url : null,
      StatusNote = doc.IsIssued ? null
        : doc.Status == DigitalDocumentStatus.Rejected
          ? $"{kind} pendiente de corrección en la imprenta digital."
        : $"{kind} en envío a la imprenta digital: el número de control queda con la venta "
          + $"{sale.Number}.",
      TestEnvironment = doc.Environment == FiscalEnvironment.Test,
      PrinterNote = doc.Provider == DigitalPrinterProvider.TheFactoryHka
        ? "Imprenta digital autorizada: The Factory HKA Venezuela"
        : "Imprenta digital: simulación"
    };
  }

  /// <summary>
  /// Venta emitida en documento de texto libre: datos de la impresión del documento.
  /// </summary>
  private async Task<SaleFiscalInfo?> FreeFormAsync(SaleDto sale, CancellationToken ct)
  {
    var doc = await this.db.FirstOrDefaultAsync(
      this.db.Query<FreeFormDocument>().Where(d => d.SaleId == sale.Id), ct);
    if (doc is null) return null;
    var range = await this.db.FirstOrDefaultAsync(
      this.db.Query<ControlNumberRange>().Where(r => r.Id == doc.RangeId), ct);
    var kind = doc.Kind == FiscalDeviceDocumentKind.CreditNote ? "NOTA DE CRÉDITO" : "FACTURA";
    // Free-form documents always use the sale number. The printer note needs the range row, and
    // the RIF is added only when the printer tax id is non-empty.
    return new SaleFiscalInfo
    {
      FiscalTitle = sale.Type == SaleType.Sale ? "FACTURA" : "NOTA DE CRÉDITO",
      FiscalNumberLine = $"{kind} N.º {sale.Number}",
      ControlNumber = doc.ControlNumber,
      PrinterNote = range is null ? null
        : $"Imprenta {range.PrinterName}"
          + (range.PrinterTaxId.Length > 0 ? $" RIF {range.PrinterTaxId}" : "")
          + $". Providencia {range.Authorization} del "
          + $"{range.AuthorizationDate:dd/MM/yyyy}. Números de control del "
          + $"{range.Format(range.FromNumber)} al {range.Format(range.ToNumber)}."
    };
  }
}
