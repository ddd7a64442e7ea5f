namespace Lanverex.Contracts;

/// <summary>Campo que un módulo ofrece para colocar en una plantilla.</summary>
/// <param name="Name">Nombre usado para enlazar el campo: entre llaves en la fórmula, p. ej. {Usuario}.</param>
/// <param name="Label">Nombre visible en el diseñador.</param>
/// <param name="Type">Texto, número, dinero o fecha.</param>
public sealed record ReportFieldDto(string Name, string Label, ReportFieldType Type);

/// <summary>Lista del origen: cada renglón se llena con una tira de campos propia.</summary>
/// <param name="Key">Llave de la lista, p. ej. «Products».</param>
/// <param name="Name">Nombre visible en el diseñador, p. ej. «Productos movidos».</param>
/// <param name="Fields">Campos disponibles por cada renglón de la lista.</param>
public sealed record ReportListDto(string Key, string Name, IReadOnlyList<ReportFieldDto> Fields);

/// <summary>
/// Origen de datos con el que el módulo anuncia un reporte imprimible.
/// El cliente diseña la plantilla con estos campos sin tocar el código.
/// Un origen con <see cref="Group"/> produce un documento (ventas, cobros,
/// inventario); el que no lo tiene es una hoja o una nota de impresora.
/// </summary>
/// <param name="Key">Llave única entre todos los orígenes, p. ej. «sales.receipt.thermal».</param>
/// <param name="Name">Nombre visible en el catálogo de reportes.</param>
/// <param name="Description">Para qué sirve.</param>
/// <param name="UsesDateRange">True si el reporte se puede acotar por fechas.</param>
/// <param name="Fields">Campos disponibles en el origen.</param>
/// <param name="Lists">Listas del origen; vacía si es un reporte plano.</param>
/// <param name="Group">Familia del reporte, p. ej. «Ventas», «Cobros». Null = sin familia.</param>
/// <param name="DefaultPage">Tamaño sugerido al abrir el diseñador por primera vez.</param>
public sealed record ReportSourceDto(
    string Key,
    string Name,
    string Description,
    bool UsesDateRange,
    IReadOnlyList<ReportFieldDto> Fields,
    IReadOnlyList<ReportListDto>? Lists = null,
    string? Group = null,
    ReportPageSize DefaultPage = ReportPageSize.Letter)
{
    /// <summary>True si el origen tiene familia, es decir, produce un documento.</summary>
    public bool IsDocument => Group is not null;
}
