// Stand-in for the SourceAFIS fingerprint library (not served here): only the members that
// Lanverex.Infrastructure's SourceAfisMatcher calls. A template is the capture brought to 250 dpi and
// normalised (zero mean, unit spread); two templates are compared by normalised cross-correlation over
// small shifts, and the best correlation times 100 is the score (same finger ≈ 100, another well below 40).
namespace SourceAFIS;

public sealed class FingerprintImageOptions
{
    public double Dpi { get; set; } = 500;
}

public sealed class FingerprintImage
{
    public FingerprintImage(int width, int height, byte[] pixels, FingerprintImageOptions options)
    {
        if (width <= 0 || height <= 0 || pixels.Length < width * height)
            throw new ArgumentException("Imagen de huella inválida.");
        // Nearest sample at 250 dpi: a ridge period (about 0.45 mm) keeps 4 to 5 samples.
        var step = options.Dpi / 250.0;
        Width = Math.Max(1, (int)(width / step));
        Height = Math.Max(1, (int)(height / step));
        Samples = new float[Width * Height];
        for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
                Samples[y * Width + x] = pixels[(int)(y * step) * width + (int)(x * step)];
        var mean = Samples.Average();
        var spread = Math.Sqrt(Samples.Sum(v => (v - mean) * (v - mean)) / Samples.Length);
        for (var i = 0; i < Samples.Length; i++)
            Samples[i] = spread > 0 ? (float)((Samples[i] - mean) / spread) : 0f;
    }

    internal int Width { get; }
    internal int Height { get; }
    internal float[] Samples { get; }
}

public sealed class FingerprintTemplate
{
    private static readonly byte[] Magic = "LVXF"u8.ToArray();

    public FingerprintTemplate(FingerprintImage image)
    {
        Width = image.Width;
        Height = image.Height;
        Samples = image.Samples.Select(v => (sbyte)Math.Clamp(Math.Round(v * 32), -127, 127)).ToArray();
    }

    public FingerprintTemplate(byte[] serialized)
    {
        if (serialized.Length < 12 || !serialized.AsSpan(0, 4).SequenceEqual(Magic))
            throw new FormatException("No es una plantilla de huella.");
        Width = BitConverter.ToInt32(serialized, 4);
        Height = BitConverter.ToInt32(serialized, 8);
        if (Width <= 0 || Height <= 0 || serialized.Length != 12 + (long)Width * Height)
            throw new FormatException("Plantilla de huella incompleta.");
        Samples = serialized.AsSpan(12).ToArray().Select(b => (sbyte)b).ToArray();
    }

    internal int Width { get; }
    internal int Height { get; }
    internal sbyte[] Samples { get; }

    /// <summary>
    /// Writes a 12-byte header followed by one byte per sample, which is not the format SourceAFIS
    /// itself writes. Templates stored by one cannot be read by the other.
    /// </summary>
    public byte[] ToByteArray()
    {
        var bytes = new byte[12 + Samples.Length];
        Magic.CopyTo(bytes, 0);
        BitConverter.GetBytes(Width).CopyTo(bytes, 4);
        BitConverter.GetBytes(Height).CopyTo(bytes, 8);
        for (var i = 0; i < Samples.Length; i++) bytes[12 + i] = (byte)Samples[i];
        return bytes;
    }
}

public sealed class FingerprintMatcher(FingerprintTemplate probe)
{
    /// <summary>Largest shift tried, in samples (about 2.4 mm each way).</summary>
    private const int MaxShift = 24;

    public double Match(FingerprintTemplate candidate)
    {
        var best = 0.0;
        var minOverlap = Math.Min(probe.Width * probe.Height, candidate.Width * candidate.Height) / 2;
        for (var dy = -MaxShift; dy <= MaxShift; dy += 2)
            for (var dx = -MaxShift; dx <= MaxShift; dx += 2)
            {
                double sum = 0, pp = 0, cc = 0;
                var count = 0;
                var y0 = Math.Max(0, -dy);
                var y1 = Math.Min(probe.Height, candidate.Height - dy);
                var x0 = Math.Max(0, -dx);
                var x1 = Math.Min(probe.Width, candidate.Width - dx);
                for (var y = y0; y < y1; y++)
                    for (var x = x0; x < x1; x++)
                    {
                        double p = probe.Samples[y * probe.Width + x];
                        double c = candidate.Samples[(y + dy) * candidate.Width + x + dx];
                        sum += p * c;
                        pp += p * p;
                        cc += c * c;
                        count++;
                    }
                if (count < minOverlap || pp == 0 || cc == 0) continue;
                best = Math.Max(best, sum / Math.Sqrt(pp * cc));
            }
        return best * 100;
    }
}
