using System;
using System.Collections.Generic;
using System.Linq;
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class TraceabilityService
{
    /// <summary>La marca que precede a las series al final de la razón de un movimiento.</summary>
    private const string SerialsMark = "Series: ";
    private const int ReasonMax = 300;

    /// <summary>
    /// La razón del movimiento con las series al final, tantas como quepan; si no
    /// caben todas, termina en «, …». Es lo que luego liga el movimiento con la serie.
    /// </summary>
    internal static string? WithSerials(string? reason, IReadOnlyList<string> serials)
    {
        if (serials.Count == 0) return reason;

        const string mark = SerialsMark;
        var prefix = string.IsNullOrWhiteSpace(reason) ? "" : $"{reason.Trim()} · ";
        // If the prefix and mark leave no room, the loop adds nothing and the reason comes back
        // unchanged.
        var budget = ReasonMax - prefix.Length - mark.Length;
        var shown = new List<string>();
        var used = 0;
        foreach (var serial in serials)
        {
            // Every serial after the first costs its length plus two for ", ".
            var add = (shown.Count == 0 ? 0 : 2) + serial.Length;
            // Stops at the first serial that doesn't fit and keeps the given order. Serials left
            // out can't later be found through the reason. Example: "Merma" with ["A1","B2"] gives
            // "Merma · Series: A1, B2".
            if (used + add > budget - 2) break;
            shown.Add(serial);
            used += add;
        }
        if (shown.Count == 0) return reason;
        return prefix + mark + string.Join(", ", shown) + (shown.Count < serials.Count ? ", …" : "");
    }

    /// <summary>Los tipos de movimiento cuya razón lleva las series al final.</summary>
    internal static bool KeepsSerialsInReason(MovementType type) => type switch
    {
        MovementType.Initial or MovementType.AdjustmentIn or MovementType.AdjustmentOut or
            MovementType.LayawayReserve or MovementType.LayawayRelease or
            MovementType.PhysicalCount or MovementType.VoucherIn or MovementType.VoucherOut => true,
        _ => false,
    };

    /// <summary>Si la razón, tras la marca de series, nombra esta serie.</summary>
    private static bool NamesSerial(string? reason, string serial)
    {
        if (reason == null) return false;
        // Only the last mark counts, so the same text earlier in the free reason is ignored.
        var i = reason.LastIndexOf(SerialsMark, StringComparison.Ordinal);
        return i >= 0 && reason[(i + SerialsMark.Length)..]
            .Split(',').Any(s => string.Equals(s.Trim(), serial, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>La razón sin las series del final; null si no queda texto.</summary>
    private static string? WithoutSerials(string? reason)
    {
        if (reason == null) return null;
        var i = reason.LastIndexOf(SerialsMark, StringComparison.Ordinal);
        // Also drops the " · " between the reason and the mark. "Merma · Series: A1" gives
        // "Merma", and "Series: A1" gives null.
        var text = (i >= 0 ? reason[..i].TrimEnd().TrimEnd('·') : reason).Trim();
        return text.Length == 0 ? null : text;
    }
}
