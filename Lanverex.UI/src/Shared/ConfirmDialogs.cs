using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Shared;

// "¿Estás seguro? No se puede deshacer." — y un botón que dice SÍ,
// con un color distinto según el caso. Nada se borra por un click.
// Siempre por aquí, así el cuadro se ve igual desde cualquier pantalla.
//
//   await DialogService.ConfirmAsync("Eliminar proveedor",
//       $"¿Eliminar a {Nombre}? No se puede deshacer.", "Eliminar");
public static class ConfirmDialogs
{
    // Con el mensaje en texto simple.
    public static Task<bool?> ConfirmAsync(this IDialogService dialogs,
        string title, string message, string yesText = "Aceptar",
        string? noText = null, string? cancelText = null,
        DialogOptions? options = null, ConfirmTone? tone = null)
        => ShowAsync(dialogs, title, message, null, yesText, noText, cancelText, options, tone);

    // Mismo cuadro, pero con el mensaje en marcado (negritas, por ejemplo).
    public static Task<bool?> ConfirmAsync(this IDialogService dialogs,
        string title, MarkupString message, string yesText = "Aceptar",
        string? noText = null, string? cancelText = null,
        DialogOptions? options = null, ConfirmTone? tone = null)
        => ShowAsync(dialogs, title, null, message, yesText, noText, cancelText, options, tone);

    // El equivalente a ShowMessageBox de MudBlazor, por si alguna pantalla
    // ya arma su MessageBoxOptions.
    public static Task<bool?> ConfirmAsync(this IDialogService dialogs,
        MessageBoxOptions box, DialogOptions? options = null, ConfirmTone? tone = null)
        => ShowAsync(dialogs, box.Title ?? string.Empty, box.Message, box.MarkupMessage,
            box.YesText ?? "Aceptar",
            string.IsNullOrEmpty(box.NoText) ? null : box.NoText,
            string.IsNullOrEmpty(box.CancelText) ? null : box.CancelText,
            options, tone);

    /// <summary>
    /// The text and markup overloads fill only one of message and markup. The MessageBoxOptions
    /// overload passes both as the box holds them.
    /// </summary>
    private static async Task<bool?> ShowAsync(IDialogService dialogs, string title,
        string? message, MarkupString? markup, string yesText, string? noText,
        string? cancelText, DialogOptions? options, ConfirmTone? tone)
    {
        DialogParameters<ConfirmDialog> parameters = new();
        parameters.Add(x => x.Title, title);
        parameters.Add(x => x.Message, message);
        parameters.Add(x => x.Markup, markup);
        parameters.Add(x => x.YesText, yesText);
        parameters.Add(x => x.NoText, noText);
        parameters.Add(x => x.CancelText, cancelText);
        // An explicit tone always wins. Otherwise this is a case-insensitive substring test on the
        // yes text. "Eliminar proveedor" or "QUITAR" make the dialog Danger, while "Aceptar" stays
        // Normal.
        parameters.Add(x => x.Tone, tone ?? (DangerWords.Any(w => yesText.Contains(w, StringComparison.OrdinalIgnoreCase))
            ? ConfirmTone.Danger : ConfirmTone.Normal));

        // The with-expression copies the caller's options, so their object is left untouched.
        // Every dialog gets no header, full width and Escape to close. Only MaxWidth keeps the
        // caller's value, and it defaults to ExtraSmall.
        DialogOptions o = (options ?? new DialogOptions()) with
        {
            NoHeader = true,
            MaxWidth = options?.MaxWidth ?? MaxWidth.ExtraSmall,
            FullWidth = true,
            CloseOnEscapeKey = true,
        };

        IDialogReference dialog = await dialogs.ShowAsync<ConfirmDialog>(title, parameters, o);
        DialogResult? result = await dialog.Result;
        // There are three outcomes. True or false comes back only when the dialog closes
        // uncanceled with a bool. Cancel, Escape or any non-bool result gives null.
        return result is { Canceled: false } && result.Data is bool b ? b : null;
    }

    // Palabras de peligro: cualquiera de ellas en el SÍ del cuadro → el botón
    // sale rojizo. Si quien llama quiere otra cosa, pasa el tono a mano.
    private static readonly string[] DangerWords =
    [
        "eliminar", "vaciar", "anular", "revocar", "quitar", "borrar", "suprimir",
        "descartar", "desactivar", "desautorizar", "cerrar cuenta",
        // Lo que se pierde al irse.
        "salir sin guardar",
    ];
}
