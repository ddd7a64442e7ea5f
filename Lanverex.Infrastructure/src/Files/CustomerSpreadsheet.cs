/*
 * Reads an uploaded customer table through TableReader and builds the blank customer template
 * through TemplateBook. ReadAsync matches the first row's headers against the alias lists in
 * Columns, then turns each later non-blank row into a CustomerSheetRow that keeps its sheet row
 * number. The read needs both the document and the name column to be recognised and fails
 * otherwise. Every other column is optional and comes through as null when it is absent.
 */
using ClosedXML.Excel;
using Lanverex.Application;
using Lanverex.Application.Abstractions;

namespace Lanverex.Infrastructure.Files;

/// <summary>
/// Reads the customers' sheet (Excel, CSV or TXT) and builds its blank template, with the
/// same conventions as the product sheet.
/// </summary>
internal sealed class CustomerSpreadsheet : ICustomerSpreadsheet
{
    /// <summary>Logical columns and the headers each one is recognised by.</summary>
    internal static readonly (string Column, string[] Aliases)[] Columns =
    [
        ("TipoDocumento", ["tipodocumento", "tipodoc", "tipoidentificacion", "tipodeidentificacion",
                           "tipodedocumento", "tipo"]),
        ("Documento", ["documento", "numerodocumento", "numerodedocumento", "nodocumento",
                       "nrodocumento", "numerodeidentificacion", "identificacion",
                       "numeroidentificacion", "nit", "cedula", "cc", "nitcedula", "id"]),
        ("Nombre", ["nombre", "nombrecompleto", "razonsocial", "cliente", "nombrecliente",
                    "nombreorazonsocial", "nombres"]),
        ("Correo", ["correo", "email", "correoelectronico", "e-mail", "mail"]),
        ("Telefono", ["telefono", "celular", "movil", "telefono1", "whatsapp", "tel"]),
        ("Direccion", ["direccion", "direcciondomicilio", "domicilio"]),
        ("Autorizacion", ["autorizaciondatos", "autorizacion", "habeasdata", "aceptadatos",
                          "tratamientodatos"])
    ];

    /// <summary>
    /// Returns one CustomerSheetRow per non-blank data row. A file with no rows at all gives an
    /// empty list instead of a header error.
    /// </summary>
    public async Task<IReadOnlyList<CustomerSheetRow>> ReadAsync(Stream content, string fileName,
        CancellationToken ct = default)
    {
        // Same ceiling as the product import.
        var table = await TableReader.ReadAsync(content, fileName, 20000, ct);
        if (table.Count == 0) return [];

        // idx maps each logical column name to its position in the header row. A negative value
        // means no header matched any of that column's aliases.
        var idx = TableReader.MapColumns(table[0], Columns);
        // Only the document and name columns are mandatory. Any other column can be missing, and
        // its values then read as null.
        if (idx["Documento"] < 0 || idx["Nombre"] < 0)
            throw new AppException(AppErrorKind.Validation, "import.headers",
                "No se reconocieron las columnas de documento y nombre. Use encabezados como " +
                "Documento, NIT o Cédula y Nombre o Razón social.");

        var rows = new List<CustomerSheetRow>();
        // r starts at 1 to skip the header row. Rows with every cell blank are skipped, but r
        // still advances, so later rows keep their true sheet numbers.
        for (var r = 1; r < table.Count; r++)
        {
            var row = table[r];
            if (row.All(string.IsNullOrWhiteSpace)) continue;
            string? At(string col) => CellAt(row, col, idx);

            // r + 1 turns the zero-based table index into the one-based row number the user sees.
            // Table index 1, the first data row, is reported as row 2.
            rows.Add(new CustomerSheetRow(
                r + 1,
                At("TipoDocumento"),
                At("Documento"),
                At("Nombre"),
                At("Correo"),
                At("Telefono"),
                At("Direccion"),
                TableReader.Bool(At("Autorizacion"))));
        }
        return rows;
    }

    /// <summary>
    /// Blank template with headers the import recognises as-is, two example customers (a natural
    /// person and a company) and an instructions tab, styled like the product one.
    /// </summary>
    public byte[] Template() => TemplateBook.Build(
        "Clientes",
        ["TipoDocumento", "Documento", "Nombre", "Correo", "Telefono", "Direccion", "Autorizacion"],
        [
            ["CC", "1020304050", "MARIA GOMEZ", "maria@correo.example", "3001234567",
             "CALLE 10 # 5-20", "SI"],
            ["NIT", "900123456", "DISTRIBUIDORA EL SOL SAS", "compras@elsol.example", "6015551234",
             "CRA 7 # 80-12", "SI"]
        ],
        [
            ("TipoDocumento", "CC, NIT, CE, TI, PA, PEP o PPT. Vacío: CC."),
            ("Documento", "Obligatorio. Sin puntos ni dígito de verificación; si ya existe, el cliente se actualiza."),
            ("Nombre", "Obligatorio. Nombre completo o razón social; se guarda en mayúscula."),
            ("Correo", "Opcional. Para enviar la factura electrónica."),
            ("Telefono", "Opcional. Celular para WhatsApp."),
            ("Direccion", "Opcional."),
            ("Autorizacion", "SI si el cliente autorizó el tratamiento de sus datos (Ley 1581 de 2012).")
        ]);

    /// <summary>
    /// Gives the trimmed cell text, or null when the column is unmapped, when the row is shorter
    /// than the index, or when the cell is blank. For example, with idx["Correo"] = 5 and a row of
    /// only 4 cells, the result is null.
    /// </summary>
    private static string? CellAt(string[] row, string col,
        Dictionary<string, int> idx)
    {
        var i = idx[col];
        return i >= 0 && i < row.Length && !string.IsNullOrWhiteSpace(row[i]) ? row[i].Trim() : null;
    }
}
