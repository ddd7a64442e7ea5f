namespace Lanverex.UI.Layout;

/// <param name="Key">Estable e independiente del texto: lo usan la búsqueda y
/// la configuración, y un sinónimo se le cuelga por este nombre.</param>
/// <param name="Permission">Null = visible para todos los que entran al panel; varios separados por «|»: basta uno.</param>
/// <param name="ExactMatch">La app principal coincide solo en su propia ruta;
/// de lo contrario /cocina/estaciones dejaría encendida a la entrada de cocina.</param>
/// <param name="Module">El módulo de la licencia al que pertenece la entrada:
/// un plan que no lo tiene no la muestra – no por ocultarla sino porque detrás
/// no hay nada que venderle, ni cubrir hasta arriba, ni comprar lo que ya está
/// pagado. Lo que no lleva módulo (el tablero, la operación del día) se queda.
/// </param>
/// <param name="Topic">Un tema dentro de la pantalla: el Panel es UNA sola página
/// con dos pestañas (el Panel y los indicadores), así que en el índice y en la
/// búsqueda vive como dos entradas que abren la misma ruta.</param>
public sealed record NavNode(
    string Key,
    string Section,
    string Title,
    string Icon,
    string? Href = null,
    string? Permission = null,
    IReadOnlyList<NavNode>? Children = null,
    bool ExactMatch = false,
    string? Module = null,
    string? Topic = null,
    bool FoldTopics = false)
{
    /// <summary>
    /// A non-null but empty Children list counts as a leaf. Build then indexes the node by its own
    /// Href, and only a true group proves Children non-null for the `!` there.
    /// </summary>
    public bool IsGroup => Children is { Count: > 0 };
}
