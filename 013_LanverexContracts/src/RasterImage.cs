namespace Lanverex.Contracts;

/// <summary>
/// Mapa de bits de 1 bit por punto, MSB primero, una fila de bytes por fila de puntos; 1 = negro.
/// </summary>
public sealed record RasterImage(int Width, int Height, byte[] Bits)
{
    public int RowBytes => (Width + 7) / 8;

    public bool IsBlack(int x, int y) => (Bits[y * RowBytes + x / 8] & (0x80 >> x % 8)) != 0;

    /// <summary>La imagen reducida (vecino más cercano) a <paramref name="dots"/> de ancho; si ya cabe, la misma.</summary>
    public RasterImage FitWidth(int dots)
    {
        if (Width <= dots || dots <= 0) return this;
        var h = Math.Max(1, (int)((long)Height * dots / Width));
        var rowBytes = (dots + 7) / 8;
        var bits = new byte[rowBytes * h];
        for (var y = 0; y < h; y++)
        {
            var sy = (int)((long)y * Height / h);
            for (var x = 0; x < dots; x++)
                if (IsBlack((int)((long)x * Width / dots), sy))
                    bits[y * rowBytes + x / 8] |= (byte)(0x80 >> x % 8);
        }
        return new RasterImage(dots, h, bits);
    }

    /// <summary>Las filas de <paramref name="y"/> a <paramref name="y"/> + <paramref name="rows"/>.</summary>
    public RasterImage Slice(int y, int rows) => new(Width, rows, Bits[(y * RowBytes)..((y + rows) * RowBytes)]);
}
