namespace Lanverex.Contracts;

/// <summary>Crear o editar un anuncio (la imagen/video se sube aparte).</summary>
public sealed record SaveDisplayAdRequest(string Title, int DurationSeconds, bool IsActive, Guid? BranchId);

/// <summary>Reordenar la playlist: lista de ids en el orden final.</summary>
public sealed record ReorderDisplayAdsRequest(IReadOnlyList<Guid> Ids);

/// <summary>Un archivo de la playlist; <see cref="Version"/> es su sha (caché).</summary>
public sealed record DisplayPlaylistItemDto(Guid Id, DisplayAdKind Kind, int DurationSeconds, string Version);

/// <summary>Lo que el aparato renderiza: nombre del negocio, mensajes del acceso y los anuncios
/// activos en orden.</summary>
public sealed record DisplayPlaylistDto(
    string BusinessName,
    IReadOnlyList<string> Messages,
    IReadOnlyList<DisplayPlaylistItemDto> Ads);

/// <summary>Reglas compartidas de los anuncios (tamaños, duraciones y formatos).</summary>
public static class DisplayAdRules
{
    public const long MaxImageBytes = 5 * 1024 * 1024;  // 5 MB
    public const long MaxVideoBytes = 50 * 1024 * 1024; // 50 MB
    /// <summary>
    /// DefaultSeconds must stay within MinSeconds..MaxSeconds.
    /// </summary>
    public const int MinSeconds = 3;
    public const int MaxSeconds = 120;
    public const int DefaultSeconds = 8;

    public static readonly IReadOnlyList<string> ImageExtensions = [".jpg", ".jpeg", ".png", ".webp"];
    public static readonly IReadOnlyList<string> VideoExtensions = [".mp4", ".webm"];

    /// <summary>
    /// Keep in step with both extension lists and FormatsLabel when adding a format.
    /// </summary>
    public const string Accept = ".jpg,.jpeg,.png,.webp,.mp4,.webm,image/jpeg,image/png,image/webp,video/mp4,video/webm";
    public const string FormatsLabel = "Imágenes JPG, PNG o WEBP de hasta 5 MB; videos MP4 o WEBM de hasta 50 MB.";

    /// <summary>Clasifica el archivo por extensión; null si el formato no está permitido.</summary>
    public static DisplayAdKind? KindOf(string fileName)
    {
        // The extension keeps its leading dot and is lowercased, so "Promo.JPG" gives ".jpg" and
        // matches. A name with no extension matches neither list and returns null.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        if (ImageExtensions.Contains(ext)) return DisplayAdKind.Image;
        if (VideoExtensions.Contains(ext)) return DisplayAdKind.Video;
        return null;
    }

    /// <summary>
    /// Every kind other than Video gets the image limit, 5,242,880 bytes.
    /// </summary>
    public static long MaxBytes(DisplayAdKind kind) =>
        kind == DisplayAdKind.Video ? MaxVideoBytes : MaxImageBytes;
}
