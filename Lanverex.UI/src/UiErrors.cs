using Lanverex.Contracts;

namespace Lanverex.UI;

/// <summary>
/// Traduce cualquier excepción a un motivo legible para mostrarlo al usuario: el mensaje
/// de la API si lo trae, o uno genérico en cualquier otro caso.
/// </summary>
public static class UiErrors
{
    /// <summary>
    /// Only ApiException messages reach the user; the text of any other exception is never shown.
    /// </summary>
    public static string Describe(Exception ex) => ex switch
    {
        ApiException ae => ae.Message,
        _ => "Ocurrió un error inesperado.",
    };
}
