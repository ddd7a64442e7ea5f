using Lanverex.Application.Abstractions;
using SourceAFIS;

namespace Lanverex.Infrastructure.Security;

/// <summary>
/// Adaptador del motor de huellas SourceAFIS: extrae plantillas de imágenes
/// de lectores y compara una huella contra plantillas guardadas. El umbral de
/// coincidencia es 40; sin resolución conocida se asumen 500 dpi.
/// </summary>
public sealed class SourceAfisMatcher : IFingerprintMatcher
{
    public double Threshold => 40;

    public byte[] Extract(int width, int height, byte[] pixels, int dpi)
    {
        // A dpi of zero or below is treated as unknown and falls back to 500.
        var image = new FingerprintImage(width, height, pixels, new FingerprintImageOptions { Dpi = dpi > 0 ? dpi : 500 });
        return new FingerprintTemplate(image).ToByteArray();
    }

    public IFingerprintProbe Probe(byte[] template)
        => new SourceAfisProbe(new FingerprintMatcher(new FingerprintTemplate(template)));

    private sealed class SourceAfisProbe : IFingerprintProbe
    {
        private readonly FingerprintMatcher matcher;

        public SourceAfisProbe(FingerprintMatcher matcher) => this.matcher = matcher;

        public double Score(byte[] candidate)
        {
            try
            {
                return this.matcher.Match(new FingerprintTemplate(candidate));
            }
            catch (Exception exception) when (exception is ArgumentException or FormatException or InvalidOperationException)
            {
                // A candidate template that cannot be parsed scores 0, below the threshold of 40,
                // and counts as a non-match instead of throwing.
                return 0d;
            }
        }
    }
}
