using System.IO.Compression;

namespace Lanverex.Contracts;

/// <summary>
/// Imagen de un bit por punto, tal como la imprime la térmica: filas de <see cref="RowBytes"/>
/// bytes, el bit más alto primero, 1 = negro.
/// </summary>
public sealed record RasterImage(int Width, int Height, byte[] Bits)
{
    public int RowBytes => (Width + 7) / 8;

    public bool IsBlack(int x, int y) => (Bits[y * RowBytes + x / 8] & (0x80 >> x % 8)) != 0;

    /// <summary>La misma imagen reducida (vecino más cercano) a lo sumo a <paramref name="maxWidth"/> puntos.</summary>
    public RasterImage FitWidth(int maxWidth)
    {
        if (Width <= maxWidth || maxWidth <= 0) return this;
        var h = Math.Max(1, (int)((long)Height * maxWidth / Width));
        var rowBytes = (maxWidth + 7) / 8;
        var bits = new byte[rowBytes * h];
        for (var y = 0; y < h; y++)
        {
            var sy = (int)((long)y * Height / h);
            for (var x = 0; x < maxWidth; x++)
                if (IsBlack((int)((long)x * Width / maxWidth), sy))
                    bits[y * rowBytes + x / 8] |= (byte)(0x80 >> x % 8);
        }
        return new RasterImage(maxWidth, h, bits);
    }

    /// <summary>Las filas <paramref name="top"/> a <paramref name="top"/> + <paramref name="rows"/> − 1.</summary>
    public RasterImage Slice(int top, int rows) =>
        new(Width, rows, Bits.AsSpan(top * RowBytes, rows * RowBytes).ToArray());

    /// <summary>PNG de 1 bit con paleta negro/blanco, como data URL (el 0 es negro).</summary>
    public string ToPngDataUrl() => "data:image/png;base64," + Convert.ToBase64String(ToPng());

    /// <summary>Los bytes del mismo PNG.</summary>
    public byte[] ToPng()
    {
        var raw = new byte[(RowBytes + 1) * Height];
        for (var y = 0; y < Height; y++)
            for (var i = 0; i < RowBytes; i++)
                raw[y * (RowBytes + 1) + 1 + i] = (byte)~Bits[y * RowBytes + i];
        using var deflated = new MemoryStream();
        using (var z = new ZLibStream(deflated, CompressionLevel.Optimal, true)) z.Write(raw);

        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, Width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), Height);
        header[8] = 1; // bits por punto
        header[9] = 3; // tipo de color 3 = paleta (negro, blanco): PDFsharp no lee grises de 1 bit
        Chunk(png, "IHDR", header);
        Chunk(png, "PLTE", [0, 0, 0, 255, 255, 255]);
        Chunk(png, "IDAT", deflated.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var body = new byte[4 + data.Length];
        System.Text.Encoding.ASCII.GetBytes(type, body);
        data.CopyTo(body, 4);
        Span<byte> number = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(body);
        var crc = 0xFFFFFFFFu;
        foreach (var b in body)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
        png.Write(number);
    }
}
