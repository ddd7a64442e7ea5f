namespace Lanverex.Contracts;

/// <summary>
/// Validation of tenant logos. The same validation runs on the admin
/// service and in the cloud: the PNG/JPEG signature is read from the
/// file, never trusted from the name or the client.
/// </summary>
public static class LogoImage
{
    /// <summary>Enough for a corner logo rendered at ~150×60.</summary>
    public const int MaxBytes = 1048576;

    /// <summary>Accepted only by extension; it never becomes a content type.</summary>
    public static bool IsAllowed(string fileName)
    {
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        return extension is ".png" or ".jpg" or ".jpeg";
    }

    /// <summary>Content type chosen on the server, never taken from the client.</summary>
    public static string ContentType(string fileName)
    {
        return Path.GetExtension(fileName).ToLowerInvariant() == ".png"
            ? "image/png"
            : "image/jpeg";
    }

    /// <summary>
    /// Reads the dimensions from the binary without decoding it: the
    /// format is verified through its signature, not through its name.
    /// </summary>
    public static (int Width, int Height)? Size(ReadOnlySpan<byte> b)
    {
        if (b.Length >= 24 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
        {
            // PNG IHDR holds width at byte 16 and height at 20, big-endian.
            return Positive(BigEndian(b, 16), BigEndian(b, 20));
        }

        if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
        {
            var p = 2;
            // Keeps p + 8 in range for the frame-header read below.
            while (p + 9 < b.Length)
            {
                if (b[p] != 0xFF)
                {
                    // Fill bytes between markers.
                    p++;
                    continue;
                }

                var marker = b[p + 1];
                // Standalone markers carry no length; a repeated 0xFF is padding, so step one
                // byte.
                if (marker is (>= 0xD0 and <= 0xD7) or 0x01 or 0xD8 or 0xFF)
                {
                    p += marker == 0xFF ? 1 : 2;
                    continue;
                }

                var block = (b[p + 2] << 8) | b[p + 3];
                // Start-of-frame markers; C4, C8 and CC share the range but are not frames.
                if (marker is (>= 0xC0 and <= 0xCF) and not 0xC4 and not 0xC8 and not 0xCC)
                {
                    // The frame header stores height before width, hence the swapped offsets.
                    return Positive((b[p + 7] << 8) | b[p + 8], (b[p + 5] << 8) | b[p + 6]);
                }

                // The length counts its own two bytes; less would stall or rewind the scan.
                if (block < 2)
                {
                    return null;
                }

                p += 2 + block;
            }
        }

        return null;
    }

    /// <summary>
    /// Dimensions for which the logo fits inside the frame, preserving
    /// proportions. Without dimensions, it falls back to the frame itself.
    /// </summary>
    public static (double Width, double Height) Fit(ReadOnlySpan<byte> image, double maxWidth, double maxHeight)
    {
        if (Size(image) is not var (width, height))
        {
            return (maxWidth, maxHeight);
        }

        // Also enlarges: 300×120 in 150×60 gives factor 0.5, so 150×60; 50×50 gives 1.2, so 60×60.
        var factor = Math.Min(maxWidth / width, maxHeight / height);
        return (width * factor, height * factor);
    }

    private static int BigEndian(ReadOnlySpan<byte> b, int at)
    {
        return (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];
    }

    private static (int Width, int Height)? Positive(int w, int h)
    {
        return w > 0 && h > 0 ? (w, h) : null;
    }
}
