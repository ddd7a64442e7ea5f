namespace Lanverex.Server.Licensing;

/// <summary>
/// Tamaño y composición de un JPEG, leídos de su primer marco de imagen.
/// </summary>
internal static class Jpeg
{
    /// <summary>
    /// <see langword="null"/> si el contenido no es un JPEG o no trae marco de imagen.
    /// </summary>
    public static Info? Size(byte[] data)
    {
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
            return null;

        var i = 2;
        // The check "i + 9 < data.Length" keeps every byte read below in range, up to the
        // component count at i+9.
        while (i + 9 < data.Length)
        {
            if (data[i] != 0xFF)
            {
                i++;
                continue;
            }

            var marker = data[i + 1];
            // Marcadores que no llevan segmento: TEM, reinicios e inicio de imagen.
            var isSegment = marker is not (0x01 or (>= 0xD0 and <= 0xD8));
            if (!isSegment)
            {
                i += 2;
                continue;
            }

            // The big-endian length includes its own two bytes but not the marker.
            var length = (data[i + 2] << 8) | data[i + 3];

            // SOF0..SOF15, salvo DHT, JPG y DAC que comparten rango pero no son marcos.
            var isFrame = marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC;
            if (isFrame)
            {
                // SOF layout: FF Cn, length(2), precision(1), height(2), width(2), components(1).
                // Height is therefore at i+5..6 and width at i+7..8.
                return new Info(
                    Width: (data[i + 7] << 8) | data[i + 8],
                    Height: (data[i + 5] << 8) | data[i + 6],
                    Components: data[i + 9]);
            }

            // Example: with a segment length of 16 at offset i, the next marker is at i + 18.
            i += 2 + length;
        }

        return null;
    }

    /// <summary>
    /// Ancho, alto y número de componentes de color del marco de imagen.
    /// </summary>
    public sealed record Info(int Width, int Height, int Components);
}
