using System.Collections.Generic;

namespace Lanverex.UI.Layout;

/// <summary>
/// Activo indexado: candidato del search modal. <c>IsSetting</c> marca paginas de configuracion.
/// </summary>
public sealed record SearchEntry(
    string Key,
    string Title,
    string Path,
    string Icon,
    string Href,
    IReadOnlyList<string> Keywords,
    bool IsSetting = false);

/// <summary>Resultado de una consulta: activo + score + marcas de coincidencia (highlight).</summary>
public sealed record SearchHit(
    SearchEntry Entry,
    double Score,
    IReadOnlyList<(int Start, int End)> Marks);
