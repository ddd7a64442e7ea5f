namespace Lanverex.Hardware.Scales;

/// <summary>
/// Junta las partes de un tiquete desordenadas y con faltantes en un tiquete completo, o dice que
/// todavía faltan. Es una función pura: recibe lo que el escuchador recaudó y devuelve el tiquete o
/// <c>null</c>, sin tocar discos ni sockets, para que la prueba sea mirar el resultado.
/// </summary>
/// <remarks>
/// <para>
/// Las partes pueden llegar sin orden y sin garantía de entrega, y el protocolo no declara cuántas
/// son en total, de modo que el ensamblaje espera la marcada como última y valida lo que llegó.
/// </para>
/// <para>
/// Una parte que falta no es un tiquete completo: faltaría producto y el total no cuadraría, así
/// que sin <paramref name="force"/> se rechaza. Con <paramref name="force"/> se acepta el tiquete
/// con lo que tiene y los faltantes quedan en las advertencias para que la caja lo diga.
/// </para>
/// </remarks>
public static class ScaleTicketAssembler
{
    /// <summary>
    /// Clave que distingue un tiquete de otro: número de tiquete y minuto de la venta.
    /// </summary>
    /// <remarks>
    /// El minuto sale de la fecha que trae la balanza, no de <c>DateTime.Now</c>, para que cada
    /// llamada sobre el mismo tiquete dé la misma clave. Sin fecha basta el número: la hora de
    /// llegada puede cambiar de minuto entre las partes de una misma venta.
    /// </remarks>
    public static string KeyOf(ScaleSalePart p)
        => p.TicketNumber + "|" + p.SaleTime?.ToString("yyyyMMddHHmm");

    /// <summary>
    /// Fecha de la venta, a minutos y sin segundos.
    /// </summary>
    /// <remarks>
    /// Si la balanza no trae fecha, vale la hora a la que llegó la parte.
    /// </remarks>
    public static DateTime EffectiveTime(ScaleSalePart p)
    {
        // Without a scale date the arrival time counts. Seconds are dropped: 10:41:37 and
        // 10:41:58 both become 10:41.
        var t = p.SaleTime ?? p.ReceivedAt;
        return new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0);
    }

    /// <summary>
    /// El tiquete completo con sus productos, o <c>null</c> si no hay partes o si —salvo con
    /// <paramref name="force"/>— falta alguna parte o la última todavía no llegó.
    /// </summary>
    public static ScaleTicketData? TryAssemble(IEnumerable<ScaleSalePart> parts, bool force = false)
    {
        var warnings = new List<string>();
        // Sorted by part number, so items and the raw capture follow part order, not arrival
        // order.
        var byPart = new SortedDictionary<int, ScaleSalePart>();

        foreach (var p in parts)
        {
            // On a repeated part number the first copy wins, and identical retransmissions pass
            // without a warning.
            if (byPart.TryGetValue(p.Part, out var previous))
            {
                if (!string.Equals(previous.Raw, p.Raw, StringComparison.Ordinal))
                    warnings.Add($"La parte {p.Part} llegó repetida con datos distintos; se usa la primera.");
                continue;
            }
            byPart[p.Part] = p;
        }

        if (byPart.Count == 0)
            return null;

        // Las partes numeradas van de 0 a la última. La marca de última parte manda sobre el
        // contador: la última puede haber llegado aunque falten intermedias.
        var last = byPart.Values.Where(p => p.IsLastPart).OrderBy(p => p.Part).FirstOrDefault();
        // Without a last-part mark, the highest number received bounds the range. Parts 0, 1 and
        // 3, with 3 marked last, give missing [2].
        var upTo = last?.Part ?? byPart.Keys.Max();
        var missing = Enumerable.Range(0, upTo + 1).Where(i => !byPart.ContainsKey(i)).ToList();
        // A ticket is complete only with the last-part mark and no gaps below it.
        var complete = last != null && missing.Count == 0;

        if (!complete && !force)
            return null;

        if (!complete)
            warnings.Add(last == null
                ? "No llegó la última parte del tiquete: revise los artículos con el tiquete impreso."
                : $"Faltan partes del tiquete ({string.Join(", ", missing)}): revise los artículos con el tiquete impreso.");

        // Parts numbered above the last-marked one are left out of the items, the total and the
        // raw capture.
        var used = byPart.Values.Where(p => p.Part <= upTo).ToList();
        // used is never empty here. Without a mark, the tail is the highest-numbered part.
        var tail = last ?? used[^1];

        var items = used.SelectMany(p => p.Items).ToList();
        var total = tail.Total;

        if (used.Any(p => p.Total != total))
            warnings.Add("El total no coincide en todas las partes; se usa el de la última.");

        var itemSum = items.Sum(i => i.Amount);
        // The item sum is compared only on complete tickets, since a partial one lacks items.
        if (complete && itemSum != total)
            warnings.Add($"La suma de los artículos ({itemSum:0.00}) no coincide con el total del tiquete ({total:0.00}).");

        foreach (var item in items.Where(i => !i.IsConsistent))
            warnings.Add($"PLU {item.Plu}: el importe {item.Amount:0.00} no es precio {item.UnitPrice:0.00} × peso {item.WeightKg:0.000}.");

        return new ScaleTicketData(
            Key: KeyOf(tail),
            Number: tail.TicketNumber,
            SaleTime: EffectiveTime(tail),
            Total: total,
            Items: items,
            Raw: string.Join("\n", used.Select(p => p.Raw)),
            Warnings: warnings,
            Complete: complete);
    }
}
