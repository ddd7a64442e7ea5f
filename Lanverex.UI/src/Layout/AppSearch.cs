namespace Lanverex.UI.Layout;

/// <summary>
/// Piensa en lo que tiene en la cabeza – la pantalla, el ajuste, lo que quería
/// hacer –, no en la categoría donde el diseñador lo puso. Sin motor de búsqueda:
/// es un puñado de miles de entradas, y un índice en memoria responde en un tic
/// sin sumarle nada a la pantalla.
/// </summary>
public static class AppSearch
{
    /// <summary>
    /// Las pestañas de configuración no son direcciones: abren sobre
    /// /configuracion/general, así que se cuelgan por parámetro de consulta.
    /// </summary>
    private static readonly Dictionary<string, string> SettingTabs = new()
    {
        ["ajuste.bodegas"] = "?pestana=bodegas",
        ["ajuste.cajas"] = "?pestana=cajas"
    };

    /// <summary>
    /// Los ajustes no tienen ruta propia: son interruptores de una sola pantalla
    /// de configuración. Se indexan con la pantalla a la que pertenecen, y al
    /// elegir uno se abre ESA pantalla.
    ///
    /// Campo a campo, con lo que el cajero escribiría si los buscara – cliente
    /// sí, correo obligatorio no. Por eso viven aquí y no como palabras sueltas
    /// en Synonyms: esos secundan, no matchean; una búsqueda de "cliente"
    /// multiplicaba su 75% y empataba hasta el valor del artículo, que sigue en
    /// Venta Ágil. Aquí la entrada entera se empareja palabra por palabra: "cliente"
    /// solo da cliente, y "pos en mostrador" da el interruptor suyo y no la Venta Ágil.
    ///
    /// Solo los ajustes que cambian cómo se trabaja entran a este buscador: el
    /// resto – el nombre del negocio, montos mínimos, marcas de tiempo, honduras
    /// que solo tocan el que monta el sistema – no son algo que "buscaría " alguien
    /// y no se publican aquí.
    /// </summary>
    private static readonly (string Key, string Path, string Title, string[] Words)[] Settings =
    [
        ("ajuste.agrupar", "config.ventas", "Agrupar el mismo producto en una sola línea", ["acumular", "sumar cantidad", "lineas repetidas"]),
        ("ajuste.papel", "config.ventas", "Ancho del papel del tiquete", ["58 mm", "80 mm", "rollo"]),
        ("ajuste.espera", "config.ventas", "Ventas en espera por caja", ["suspender venta", "pausar"]),
        ("ajuste.puntos", "config.ventas", "Puntos de clientes", ["fidelizacion", "lealtad", "acumular puntos"]),
        ("ajuste.correo-cliente", "config.ventas", "Correo obligatorio del cliente", ["datos del cliente"]),

        ("ajuste.salida-cocina", "restaurante.ajustes", "Cómo le llegan los pedidos a la cocina", ["kds", "pantalla de cocina", "comanda impresa", "solo pantalla", "solo impresos"]),
        ("ajuste.comanda-cobrar", "restaurante.ajustes", "Enviar a cocina al cobrar", ["comanda al facturar", "comanda automatica"]),
        ("ajuste.propina", "restaurante.ajustes", "Propina sugerida", ["servicio", "porcentaje propina", "10%"]),
        ("ajuste.comensales", "restaurante.ajustes", "Preguntar cuántas personas al abrir la mesa", ["comensales", "personas"]),
        ("ajuste.mostrador", "restaurante.ajustes", "Vender también por mostrador", ["venta rapida", "sin mesa"]),
        ("ajuste.tiempos-cocina", "restaurante.ajustes", "Tiempo de espera en la pantalla de cocina", ["amarilla", "roja", "minutos", "atraso"]),
        ("ajuste.impresora-estacion", "restaurante.estaciones", "Impresora de cada estación de cocina", ["comandera", "respaldo"]),

        ("ajuste.cajon", "config.dispositivos", "Cajón monedero", ["abrir cajon", "gaveta"]),
        ("ajuste.balanza", "config.dispositivos", "Balanza o báscula", ["pesar", "peso", "dibal"]),

        ("ajuste.valoracion", "config.inventario", "Método de costo del inventario", ["promedio ponderado", "peps"]),
        ("ajuste.bodegas", "config.sucursales", "Bodegas de cada sucursal", ["bodega", "almacen", "deposito", "crear bodega", "bodega de venta"]),
        ("ajuste.cajas", "config.sucursales", "Cajas registradoras", ["caja", "crear caja", "punto de venta"]),

        ("ajuste.resolucion", "config.numeracion", "Resolución y consecutivos de facturación", ["prefijo", "rango", "numeracion dian"])
    ];

    /// <summary>
    /// Lo que el cajero escribe y no es el nombre de nada. Por entrada, no por
    /// familia – cocina y pos llaman distinto a casi todo –, así que cada parte
    /// dice lo suyo: la comida es del restaurante, "combo" y "ajuste de
    /// inventario" son del inventario. Lo que no camina solo queda fuera: "tabla
    /// con plata" no le dice nada a nadie.
    /// </summary>
    private static readonly Dictionary<string, string[]> Synonyms = new()
    {
        ["vender"] = ["caja", "pos", "facturar", "nueva venta", "cobrar", "mostrador", "mesas"],
        ["cocina"] = ["kds", "pantalla de cocina", "comandas", "pedidos", "monitor"],
        ["reservas"] = ["reservar", "mesas reservadas", "agenda"],

        ["inventario.productos"] = ["articulos", "items", "catalogo", "platos", "codigos", "precios", "recetas", "combos"],
        ["inventario.categorias"] = ["grupos", "familias", "lineas"],
        ["ventas.promociones"] = ["descuentos", "ofertas", "cupones", "2x1", "happy hour"],
        ["inventario.ingresos"] = ["entradas", "ajuste de inventario"],
        ["inventario.egresos"] = ["salidas", "mermas", "bajas", "consumo interno"],
        ["inventario.produccion"] = ["preparaciones", "lotes de produccion", "cocinar"],
        ["inventario.conteos"] = ["inventario fisico", "toma fisica", "auditoria de inventario"],
        ["inventario.existencias"] = ["stock", "saldos", "cuanto hay", "bodegas"],
        ["inventario.reposicion-sedes"] = ["reponer sedes", "surtir tiendas", "que enviar", "reposicion"],
        ["inventario.kardex"] = ["movimientos", "historial de inventario"],
        ["inventario.etiquetas"] = ["codigos de barras", "habladores", "precios en gondola", "rotulos"],

        ["ventas.documentos"] = ["facturas", "tiquetes", "reimprimir", "anular venta", "devoluciones", "notas credito"],
        ["ventas.analisis"] = ["estadisticas", "graficas", "rendimiento"],
        ["ventas.clientes"] = ["terceros", "compradores", "nit", "cedula"],
        ["ventas.cartera"] = ["credito", "fiados", "deudores", "cobros"],
        ["ventas.tarjetas"] = ["gift card", "bonos", "regalo"],
        ["ventas.electronicos"] = ["dian", "factura electronica", "cufe", "rechazos"],

        ["compras.entradas"] = ["factura de compra", "recibir mercancia", "compra"],
        ["compras.ordenes"] = ["pedido a proveedor", "orden de compra"],
        ["compras.reposicion"] = ["que comprar", "faltantes", "minimos"],
        ["compras.pagar"] = ["deudas", "proveedores por pagar", "pagos a proveedores"],

        ["reportes.turnos"] = ["cierre de caja", "cuadre", "arqueo", "turnos"],
        ["reportes.tablero"] = ["en vivo", "dashboard", "tiempo real"],
        ["reportes.impuestos"] = ["iva", "inc", "impoconsumo", "declaracion"],
        ["reportes.propinas"] = ["servicio", "cortesias", "propina"],
        ["reportes.libro"] = ["contabilidad", "asientos", "libro diario"],
        ["reportes.puc"] = ["cuentas contables", "puc"],

        ["nomina.liquidar"] = ["pagar sueldos", "salarios", "quincena"],
        ["nomina.empleados"] = ["trabajadores", "personal"],
        ["nomina.seguridad"] = ["pila", "eps", "pension", "arl", "parafiscales"],

        ["restaurante.plano"] = ["mesas", "salon", "zonas", "sillas"],
        ["restaurante.meseros"] = ["mesero", "camarero", "traspaso", "seccion", "pin mesero"],
        ["reportes.meseros"] = ["ventas por mesero", "ticket promedio", "tiempos", "rendimiento"],
        ["restaurante.carta"] = ["menu", "agotados", "disponibles", "platos", "tiempos"],
        ["restaurante.modificadores"] = ["modificadores", "terminos", "sin cebolla", "extras", "acompanantes", "quitar"],
        ["restaurante.estaciones"] = ["impresora de cocina", "comandera", "bar", "estacion", "kds"],
        ["restaurante.ajustes"] = ["propina", "comensales", "personas", "cocina", "mostrador"],

        ["config.usuarios"] = ["cajeros", "pin", "clave", "empleados"],
        ["config.roles"] = ["permisos", "perfiles", "accesos"],
        ["config.asistencia"] = ["huella", "entrada y salida", "horario", "marcar"],

        ["config.negocio"] = ["empresa", "nit", "razon social", "logo", "direccion", "regimen"],
        ["config.sucursales"] = ["cajas", "tiendas", "sedes", "puntos de venta", "bodegas", "almacenes"],
        ["config.numeracion"] = ["consecutivos", "prefijos", "resolucion"],
        ["config.datos"] = ["habeas data", "privacidad", "proteccion de datos"],

        ["config.ventas"] = ["tiquete", "recibo", "encabezado", "pie de pagina", "puntos", "fidelizacion"],
        ["config.pagos"] = ["formas de pago", "efectivo", "tarjeta", "nequi", "daviplata", "transferencia", "qr"],
        ["config.impuestos"] = ["iva", "inc", "impoconsumo", "tarifas", "retenciones"],
        ["config.facturacion"] = ["dian", "factura electronica", "resolucion", "certificado", "taxxa"],

        ["config.inventario"] = ["costo promedio", "peps", "vencimientos", "balanza"],
        ["config.unidades"] = ["kilo", "gramo", "litro", "medidas"],
        ["config.dispositivos"] = ["impresora", "cajon monedero", "lector", "balanza", "bascula", "datafono", "huellero"],
        ["config.visor"] = ["visor", "segunda pantalla", "pantalla cliente"],
        ["config.equipos"] = ["terminales", "computadores", "celulares", "autorizar equipo"],
        ["config.mensajeria"] = ["email", "correo", "whatsapp", "smtp"],
        ["config.integraciones"] = ["api", "tienda en linea", "conectar", "webhooks"],
        ["config.sistema"] = ["backup", "copia de seguridad", "actualizar", "version"],
        ["config.licencia"] = ["plan", "suscripcion", "activar"],

        ["auditoria"] = ["bitacora", "log", "registro de acciones", "quien hizo"]
    };

    // Palabras que no aportan y solo meten ruido: "abrir caja" debe sentirse
    // como "caja", no perderse entre "abrir" y "de".
    private static readonly HashSet<string> StopWords =
        ["de", "del", "la", "las", "el", "los", "y", "en", "por", "para", "a", "un", "una", "al", "se", "con"];

    public static List<SearchEntry> Build(IEnumerable<NavNode> menu, Func<NavNode, bool> visible)
    {
        var entries = new List<SearchEntry>();

        foreach (var node in menu.Where(visible))
        {
            if (node.IsGroup)
            {
                // Only one level below a group is indexed: a child without Href is skipped even if
                // it has children of its own.
                foreach (var child in node.Children!.Where(c => c.Href is not null && visible(c)))
                    entries.Add(Screen(child, node.Icon, child.Topic is not null && child.Topic != node.Title
                        ? $"{node.Title} › {child.Topic}"
                        : node.Title, node.Title));
                continue;
            }

            // Las únicas hojas de primer nivel llevan a una sección (Venta en
            // General, Panel): las rutas propias viven bajo un módulo.
            if (node.Href is not null)
                entries.Add(Screen(node, node.Icon, "Menú principal"));
        }

        // Los ajustes se atan a la entrada que ya indexamos arriba: si el rol no
        // ve el módulo el ajuste tampoco aparece, y al elegirlo se conserva el sabor.
        var byKey = entries.ToDictionary(e => e.Key);
        // Settings are appended after the screens and never added to byKey, so a setting's owner
        // is always a screen. If the owner's screen is hidden or missing, the setting is left out
        // too.
        foreach (var (key, screen, title, words) in Settings)
        {
            if (!byKey.TryGetValue(screen, out var owner))
                continue;

            // The setting reuses the owner's icon and Href, which Screen always sets. Only keys in
            // SettingTabs get a query string; the rest open the owner's page as is.
            entries.Add(new SearchEntry(key, title, $"{owner.Path} › {owner.Title}", owner.Icon,
                owner.Href! + SettingTabs.GetValueOrDefault(key, ""), words, IsSetting: true));
        }

        return entries;
    }

    private static SearchEntry Screen(NavNode node, string icon, string path, string? group = null)
    {
        string[] words = Synonyms.GetValueOrDefault(node.Key) ?? [];
        // The spread builds a new array, so the shared arrays in Synonyms are never changed when
        // the group or topic is added.
        if (group is not null)
            words = [.. words, group];
        if (node.Topic is not null)
            words = [.. words, node.Topic];

        return new SearchEntry(node.Key, node.Title, path, icon, node.Href!, words);
    }

    /// <summary>
    /// Puntaje por palabra, no por caracter: "domicilios" no es "domili" más diez
    /// letras sueltas sino un solo término con pesos suyos.
    /// </summary>
    public static List<SearchHit> Find(IReadOnlyList<SearchEntry> entries, string query, IReadOnlyList<string> recent, int max = 8)
    {
        // A query made only of stop words or separators leaves nothing typed and returns an empty
        // list.
        var typed = Words(query);
        if (typed.Count == 0)
            return [];

        var hits = new List<SearchHit>();
        foreach (var entry in entries)
        {
            var title = Words(entry.Title);
            var phrase = string.Join(' ', title);
            // Cada eco se salta sus separadores: "todos-los-items" tiene un guion
            // y sin esto "los" enganchaba como prefijo y metía la palabra entera
            // como candidata. Lo que queda pisando la puerta son sus palabras.
            var keywords = entry.Keywords.SelectMany(Words).Distinct().ToList();
            var keyphrases = entry.Keywords.Select(k => string.Join(' ', Words(k))).ToList();
            double score = 0;
            var matched = true;

            foreach (var t in typed)
            {
                // El eco secunda al título: "pedido" encuentra a Invitación
                // QR Cliente por su eco pero no le gana a Órdenes de Compra,
                // que se llama igual. No es una página encontrada hasta la mitad.
                var s = Math.Max(WordScore(t, title), WordScore(t, keywords) * 0.75);
                if (s <= 0) { matched = false; break; }
                score += s;
            }

            if (matched)
            {
                // Stop words were removed from both sides, so "abrir la caja" is compared as
                // "abrir caja". Only the first phrase rule that holds adds its bonus.
                var joined = string.Join(' ', typed);
                // Que la app empiece como se escribe pesa más que encontrar la
                // frase en cualquier lado: se reserva "home" y aparece antes
                // Restaurante: Plano de Mesas. Lo mismo por el título y por el eco.
                if (phrase.StartsWith(joined, StringComparison.Ordinal)) score += 40;
                else if (phrase.Contains(joined, StringComparison.Ordinal)) score += 20;
                else if (keyphrases.Contains(joined)) score += 30; // "qr" es el título del eco: una sola palabra entera
                else if (keyphrases.Any(k => k.StartsWith(joined, StringComparison.Ordinal))) score += 15;
                // Una página le gana a un ajuste de igual puntaje: "pedidos" llega
                // tanto al módulo de cocina como a la comanda impresa de un interruptor.
                if (!entry.IsSetting) score += 5;

                // Use of the recent list: position 0 adds 12, position 1 adds 11, and position 10
                // or later adds 2, so a recent pick still needs a real match to appear at all.
                var at = IndexOf(recent, entry.Key);
                if (at >= 0)
                    score += 12 - Math.Min(at, 10);

                hits.Add(new SearchHit(entry, score, Marks(entry.Title, typed)));
            }
        }

        // Ties on score go to the shorter title. LINQ ordering is stable, so remaining ties keep
        // index order, with screens before settings.
        return hits
            .OrderByDescending(h => h.Score)
            .ThenBy(h => h.Entry.Title.Length)
            .Take(max)
            .ToList();
    }

    private static int IndexOf(IReadOnlyList<string> list, string key)
    {
        // Returns the first occurrence, so a key listed twice in recent gets the higher bonus.
        for (var i = 0; i < list.Count; i++)
            if (list[i] == key) return i;
        return -1;
    }

    /// <summary>
    /// Letra puesta: pesa más. Prefijo vale casi lo mismo – es como empieza el
    /// nombre – y el texto suelto queda al final, porque "codigo" pertenece a
    /// cuatro palabras que no son el artículo. Cuatro letras: con tres, el rescate
    /// por fragmento –"timp" por "tiempos"– metía a cada módulo de la lista porque
    /// "ite" cae en "suscripción"; con cuatro solo se hablan entre una misma
    /// familia de errores.
    /// </summary>
    private static int WordScore(string typed, IReadOnlyList<string> words)
    {
        var best = 0;
        foreach (var w in words)
        {
            // A single letter scores only as a prefix, at 40 (30 through a keyword). Substring and
            // typo matches need four letters.
            int score =
                w == typed ? 100 :
                w.StartsWith(typed, StringComparison.Ordinal) ? (typed.Length >= 2 ? 80 : 40) : // "r" es la prefija de "restaurante": una letra sola no abre nada
                typed.Length >= 4 && w.Contains(typed, StringComparison.Ordinal) ? 50 :
                typed.Length >= 4 && CloseEnough(typed, w) ? 35 :
                0;

            if (score > best)
                best = score;
        }

        return best;
    }

    /// <summary>
    /// La palabra del cajero contra un arranque de la del catálogo, nunca la
    /// palabra entera: "bodga" le iba a todo lo que contenía "bodega" porque allí
    /// entraba como cualquier otra subcadena.
    /// </summary>
    private static bool CloseEnough(string typed, string word)
    {
        // Length 4 to 6 allows one edit, 7 or more allows two. Shorter words never reach this,
        // since WordScore needs four letters.
        var tolerance = typed.Length >= 7 ? 2 : 1; // "domicilos" por "domicilios", no por "dominio": eso ya era otra palabra
        // The word is cut to the typed length plus the tolerance so its remaining letters don't
        // count as edits: "bodga" is compared with "bodega", distance 1.
        var head = word.Length > typed.Length + tolerance ? word[..(typed.Length + tolerance)] : word;
        // The second check covers a wrong last letter that the head check counts twice: "bodefa"
        // against "bodegas" gives 2 on the head but 1 on "bodega".
        return Distance(typed, head) <= tolerance || word.Length > typed.Length && Distance(typed, word[..typed.Length]) <= tolerance;
    }

    private static int Distance(string a, string b)
    {
        // The table holds (a+1)×(b+1) cells. Row and column zero are the cost of building either
        // string from nothing.
        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) d[0, j] = j;

        for (var i = 1; i <= a.Length; i++)
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                // Optimal string alignment: two adjacent letters swapped cost one edit, so "ab"
                // against "ba" is 1, not 2.
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1); // "taslas" por "tasas": dos letras cruzadas cuentan una falla
            }

        return d[a.Length, b.Length];
    }

    /// <summary>
    /// Dónde arrancan las palabras que el cajero escribió, sobre el texto tal
    /// cual se muestra: "posventa" no es "POS".
    /// </summary>
    private static List<(int Start, int Length)> Marks(string title, IReadOnlyList<string> typed)
    {
        var marks = new List<(int, int)>();
        // Normalize emits exactly one char per input char, so offsets found in the normalized text
        // are valid positions in the displayed title; a normalization that changed the length
        // would shift every highlight.
        var text = Normalize(title);
        var i = 0;

        while (i < text.Length)
        {
            while (i < text.Length && !char.IsLetterOrDigit(text[i])) i++;
            var end = i;
            while (end < text.Length && char.IsLetterOrDigit(text[end])) end++;

            if (end > i)
            {
                var word = text[i..end];
                // Highlights only mark prefixes, using the longest typed word that starts this
                // title word. A typo match, a substring match or a keyword-only match leaves the
                // title unmarked.
                var matched = typed.Where(t => word.StartsWith(t, StringComparison.Ordinal)).Select(t => t.Length).DefaultIfEmpty(0).Max();
                if (matched > 0) marks.Add((i, matched));
            }

            i = end;
        }

        return marks;
    }

    /// <summary>
    /// Normalizing before the stop-word check drops "Del" as well as "del". Characters outside the
    /// split list, such as ':', stay inside the word.
    /// </summary>
    private static List<string> Words(string text) =>
        Normalize(text ?? "").Split([' ', ',', '.', '/', '(', ')', '-', '›', '«', '»'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !StopWords.Contains(w))
            .ToList();

    /// <summary>
    /// Sin tildes – "ordenes" encuentra "Órdenes" – y en minúscula.
    /// </summary>
    public static string Normalize(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var ch in text)
        {
            // A char whose decomposition is only marks keeps its original value. "ñ" reduces to
            // "n", so "acompanantes" in Synonyms matches "Acompañantes".
            var baseChar = ch.ToString().Normalize(System.Text.NormalizationForm.FormD).FirstOrDefault(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark);
            // ToLowerInvariant keeps the case folding the same whatever the server culture.
            sb.Append(char.ToLowerInvariant(baseChar == default ? ch : baseChar));
        }

        return sb.ToString();
    }
}
