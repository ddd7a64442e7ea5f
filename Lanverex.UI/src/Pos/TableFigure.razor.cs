using System.Globalization;
using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;

namespace Lanverex.UI.Pos;

/// <summary>
/// Figura de una mesa en el plano: forma, medidas y puestos.
///
/// Los puestos no se guardan uno por uno: se derivan de la cantidad, la forma y las
/// medidas de la mesa.
/// </summary>
public partial class TableFigure : ComponentBase
{
    private const int MaxChairs = 14;

    [Parameter] public int Seats { get; set; }
    [Parameter] public TableShapeKind Shape { get; set; }
    [Parameter] public decimal Width { get; set; }
    [Parameter] public decimal Height { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Los puestos, cada uno con su lado y su posición.
    /// </summary>
    private IEnumerable<Chair> Chairs()
    {
        // Seat counts above 14 draw 14; zero or negative draws none.
        int n = Math.Clamp(Seats, 0, MaxChairs);
        if (n == 0)
            return [];

        // Round tables spread seats by angle: 4 seats sit at 0, 90, 180 and 270deg.
        return Shape switch {
            TableShapeKind.Round =>
                Enumerable.Range(0, n)
                    .Select(i => new Chair("round", $"--a:{Inv(360m * i / n)}deg")),

            // Tablero corrido: todos sobre el lado largo.
            TableShapeKind.Bar =>
                Side(Wide() ? "b" : "r", n),

            _ => Both(n),
        };
    }

    /// <summary>Un lado, con sus puestos repartidos a lo largo.</summary>
    private static IEnumerable<Chair> Side(string side, int count)
    {
        // Each seat sits mid-segment: 4 seats give 12.5, 37.5, 62.5 and 87.5%.
        for (int i = 0; i < count; i++)
            yield return new Chair(side, $"--p:{Inv(100m * (i + .5m) / count)}%");
    }

    /// <summary>
    /// Las demás formas: los puestos van en los dos lados largos y, según la
    /// proporción de la mesa, también en los cortos.
    /// </summary>
    private IEnumerable<Chair> Both(int count)
    {
        bool wide = Wide();

        // En una mesa alargada, cada cara corta lleva a lo sumo un puesto.
        int shortEach = Ratio(wide) < 1.5 ? count / 4
                        : count >= 6      ? 1
                        : 0;

        // Two seats always face each other across the long sides.
        if (count == 2)
            shortEach = 0;

        int longSide = count - shortEach * 2;
        // An odd seat goes to the first long side: 7 seats at ratio under 1.5 give 1 per short
        // end, then 3 and 2.
        int longA = (longSide + 1) / 2;
        int longB = longSide / 2;

        if (wide)
        {
            foreach (var c in Side("t", longA))
                yield return c;

            foreach (var c in Side("b", longB))
                yield return c;

            foreach (var c in Side("l", shortEach))
                yield return c;

            foreach (var c in Side("r", shortEach))
                yield return c;
        }
        else
        {
            foreach (var c in Side("l", longA))
                yield return c;

            foreach (var c in Side("r", longB))
                yield return c;

            foreach (var c in Side("t", shortEach))
                yield return c;

            foreach (var c in Side("b", shortEach))
                yield return c;
        }
    }

    /// <summary>
    /// Width is scaled by 16 and Height by 10. Width 2 and Height 3 give 32 against 30, so the
    /// table is wide, and a tie also counts as wide.
    /// </summary>
    private double Across() => (double)Width * 16d;
    private double Down() => (double)Height * 10d;
    private bool Wide() => Across() >= Down();

    /// <summary>
    /// Math.Max keeps a zero measure from dividing by zero.
    /// </summary>
    private double Ratio(bool wide) =>
        wide ? Across() / Math.Max(Down(), 1d) : Down() / Math.Max(Across(), 1d);

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in the CSS values.
    /// </summary>
    private static string Inv(decimal v) =>
        Math.Round(v, 2).ToString(CultureInfo.InvariantCulture);

    private readonly record struct Chair(string Side, string Style);
}
