namespace Lanverex.Application.Abstractions;

/// <summary>
/// Una etiqueta a imprimir: nombre del producto, precio con formato de
/// display y código de barras (vacío si el producto no tiene uno asignado).
/// </summary>
public sealed record LabelPdfItem(string Name, string Price, string Barcode, int Copies);
