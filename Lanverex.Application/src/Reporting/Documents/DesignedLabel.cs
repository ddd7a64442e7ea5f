namespace Lanverex.Application.Reporting.Documents;

using Lanverex.Contracts;

/// <summary>Una etiqueta ya dibujada: el lienzo y las copias con que se imprime.</summary>
public sealed record DesignedLabel(RasterImage Image, int Copies);
