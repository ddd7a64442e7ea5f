using System.Collections.Generic;

namespace Lanverex.Application.Retail {
    /// <summary>
    /// Opciones de envío de códigos de barras a la balanza etiquetadora.
    /// </summary>
    /// <param name="Prefix">Prefijo de la marca/proveedor.</param>
    /// <param name="PluDigits">Largo del PLU centralizado.</param>
    /// <param name="ValueIsPrice">True: el resto del código es un precio; false: es un peso.</param>
    /// <param name="Keys">Conjunto de teclas de balanza disponibles. Cada
    /// elemento es (KeysString, NamesCsv) donde NamesCsv es la lista de
    /// alias separados por coma.</param>
    public sealed record LabelScaleSendOptions(
        int Prefix,
        int PluDigits,
        bool ValueIsPrice,
        IReadOnlyList<(string KeysString, string NamesCsv)> Keys);
}
