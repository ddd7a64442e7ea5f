using System.Runtime.InteropServices;

namespace Lanverex.Contracts;

/// <summary>Marca de capacitación que la caja pinta sobre toda impresión
/// mientras la impresora se clasifica <c>Training</c>.
///
/// La regla vive acá, junto al documento, y se aplica en el core antes de
/// convertir texto a tira: un solo choke point cubre el recibo inmediato, la
/// cola del scheduler, la reimpresión, la prueba y el cierre de caja. La
/// clasificación nunca se deriva de este contenido — al revés: la marca se
/// deriva de la clasificación.</summary>
public static class TrainingPrint
{
    /// <summary>Renglón de cabecera de la marca.</summary>
    public const string Banner = "*** CAPACITACION ***";

    /// <summary>Renglón que sigue a la cabecera: el documento de práctica no tiene validez.</summary>
    public const string Notice = "Documento de práctica, sin validez";

    /// <summary>Entrega el mismo documento con la marca incorporada. Idempotente:
    /// una segunda pasada (recibo inmediato, cola y reintentos comparten el
    /// mismo punto de entrada) deja el documento intacto.</summary>
    public static PrintDocumentDto Mark(PrintDocumentDto document)
    {
        // Only a first line equal to Banner counts as already marked. Returning the document
        // unchanged keeps the shared entry point from stacking banners on repeated passes.
        if (document.Lines.Count > 0 && document.Lines[0].Text == Banner)
            return document;

        PrintLine[] marks =
        [
            new(PrintLineKind.Text, Banner, PrintAlign.Center, Bold: true, Separator: true),
            new(PrintLineKind.Text, Notice, PrintAlign.Center)
        ];

        // El corte es barrera: un pedido nuevo jamás se imprime a continuación,
        // así que la marca va antes del PRIMER corte. Un documento sin corte
        // recibe la marca al final.
        var lines = document.Lines.ToList();
        var cut = lines.FindIndex(static l => l.Kind == PrintLineKind.Cut);
        lines.InsertRange(cut < 0 ? lines.Count : cut, marks);

        // The marks appear twice, at the top and again before the first cut. For example, [A, B,
        // Cut, C] becomes [Banner, Notice, A, B, Banner, Notice, Cut, C].
        return document with { Lines = [.. marks, .. CollectionsMarshal.AsSpan(lines)] };
    }
}
