/*
 * Manages the ads that a till's customer display loops through. Management calls (list, upload,
 * edit, reorder) require the "settings.manage" permission, while the playlist and file lookups
 * take no actor and serve the display device. An upload checks the file's kind, size, leading
 * bytes and branch, then stores the file in the vault before adding the metadata row, and deletes
 * the stored file again if saving the row fails. Sort order is a 1-based position: uploads append
 * after the current maximum, and reordering rewrites every position. DTOs and playlist items carry
 * a version cut from the vaulted file name.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Publicity shown on the customer display while the till is idle.
/// The version of each ad is taken from its vaulted file name, so a replaced file is a new URL.
/// </summary>
public sealed class DisplayAdService(
    IDataStore data, IUnitOfWork uow, IAuditLog audit, IClock clock, IFileVault files, ReferenceData reference)
{
    /// <summary>
    /// Vault folder passed to every save, resolve and delete call, so all ad files live in one
    /// place.
    /// </summary>
    public const string Folder = "displayads";

    /// <summary>Management list, ordered as the device shows it. Branch names are denormalized onto
    /// each row (the internal list read is unpaged: a deployment holds a handful of ads).</summary>
    public async Task<IReadOnlyList<DisplayAdDto>> ListAsync(CancellationToken ct = default)
    {
        // Ties on SortOrder fall back to creation time, so the order stays stable when positions
        // collide.
        var ads = await data.ListAsync(
            data.Query<DisplayAd>().OrderBy(a => a.SortOrder).ThenBy(a => a.CreatedUtc), ct);
        // Branch names are loaded once into a dictionary, and each row then looks up its own
        // branch.
        var branches = await BranchNamesAsync(ct);
        return ads.Select(a => ToDto(a, branches)).ToList();
    }

    /// <summary>Uploads an image or video and registers its metadata. A seekable stream's leading bytes
    /// are checked against the file's extension before anything reaches disk.</summary>
    public async Task<DisplayAdDto> UploadAsync(
        Actor actor, Stream content, string fileName, long length, SaveDisplayAdRequest r,
        CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        // A null kind means the extension is unsupported, and it is reported before the length or
        // content is looked at.
        var kind = DisplayAdRules.KindOf(fileName)
            ?? throw new AppException(
                AppErrorKind.Validation,
                "displayad.format",
                "Imágenes JPG, PNG o WEBP de hasta 5 MB; videos MP4 o WEBM de hasta 50 MB.");
        if (length <= 0)
        {
            throw new AppException(AppErrorKind.Validation, "displayad.empty", "El archivo está vacío.");
        }
        // The limit depends on the kind, so the same length can pass as an image and fail as a
        // video, or the reverse.
        if (length > DisplayAdRules.MaxBytes(kind))
        {
            throw new AppException(
                AppErrorKind.Validation,
                "displayad.too_large",
                kind == DisplayAdKind.Video
                    ? "El video supera 50 MB. Acórtelo o bájele la resolución."
                    : "La imagen supera 5 MB.");
        }

        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        // Runs before the branch check and before anything is saved, and rewinds a seekable stream
        // so the vault receives the whole file.
        if (!await LooksLikeAsync(content, ext, ct))
        {
            throw new AppException(
                AppErrorKind.Validation,
                "displayad.content",
                "El archivo no corresponde a su extensión. Imágenes JPG, PNG o WEBP de hasta 5 MB; "
                + "videos MP4 o WEBM de hasta 50 MB.");
        }
        await RequireBranchAsync(r.BranchId, ct);

        // The next position is the largest existing SortOrder plus one, or 1 when there are no
        // ads; for orders 1, 2 and 5 it is 6. The AnyAsync guard is needed because Max throws on
        // an empty sequence.
        var next = (await data.AnyAsync(data.Query<DisplayAd>(), ct)
            ? (await data.ListAsync(data.Query<DisplayAd>().Select(a => a.SortOrder), ct)).Max()
            : 0) + 1;
        // The extension is kept as given, without lowercasing, and the returned vault name is what
        // Version later slices.
        var name = await files.SaveAsync(Folder, Path.GetExtension(fileName), content, ct);
        try
        {
            // A blank title falls back to the uploaded file name without its extension.
            var ad = new DisplayAd(
                string.IsNullOrWhiteSpace(r.Title) ? Path.GetFileNameWithoutExtension(fileName) : r.Title,
                name,
                kind == DisplayAdKind.Video,
                length,
                next,
                r.DurationSeconds,
                r.IsActive,
                r.BranchId,
                clock.UtcNow);
            data.Add(ad);
            audit.Add(new AuditEntry(
                clock.UtcNow, "displayad.uploaded", actor.UserId, null, actor.Terminal, ad.Title, null));
            await uow.SaveChangesAsync(ct);
            return ToDto(ad, await BranchNamesAsync(ct));
        }
        catch
        {
            // Removes the already-saved file so that a failed row save leaves no file without
            // metadata, then rethrows the original exception.
            files.Delete(Folder, name);
            throw;
        }
    }

    /// <summary>
    /// Edits metadata only: the stored file, its size and its sort position stay unchanged.
    /// </summary>
    public async Task<DisplayAdDto> SaveAsync(
        Actor actor, Guid id, SaveDisplayAdRequest r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var ad = await RequireAsync(id, ct);
        await RequireBranchAsync(r.BranchId, ct);
        ad.Update(r.Title, r.DurationSeconds, r.IsActive, r.BranchId);
        await uow.SaveChangesAsync(ct);
        return ToDto(ad, await BranchNamesAsync(ct));
    }

    /// <summary>Reorder from arrows: ads missing from <paramref name="r"/> keep their relative order at
    /// the end, so a stale client list can never make an ad vanish.</summary>
    public async Task<IReadOnlyList<DisplayAdDto>> ReorderAsync(
        Actor actor, ReorderDisplayAdsRequest r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var ads = await data.ListAsync(
            data.Query<DisplayAd>().OrderBy(a => a.SortOrder).ThenBy(a => a.CreatedUtc), ct);
        // Maps each requested id to the index of its first occurrence, so duplicates do not break
        // ToDictionary; for [C, A, C] it gives C→0 and A→1.
        var position = r.Ids.Select((id, i) => (id, i)).GroupBy(x => x.id).ToDictionary(g => g.Key, g => g.First().i);
        // OrderBy is stable, so ads absent from the request all share int.MaxValue and keep their
        // current relative order after the listed ones. Ids that match no ad are ignored.
        var ordered = ads.OrderBy(a => position.TryGetValue(a.Id, out var i) ? i : int.MaxValue).ToList();
        // Reassigns contiguous positions 1..n, which also closes any gaps left by deletions or
        // earlier appends.
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].MoveTo(i + 1);
        }
        await uow.SaveChangesAsync(ct);
        return await ListAsync(ct);
    }

    /// <summary>The enabled ads a till's customer display loops through while it is idle. Takes no
    /// actor: the display hardware that asks for it holds no user session.</summary>
    public async Task<DisplayPlaylistDto> PlaylistAsync(Guid? registerId, CancellationToken ct = default)
    {
        // The branch is null when no register id is given or when the register does not exist.
        Guid? branch = registerId is { } rid
            ? await data.FirstOrDefaultAsync(
                data.Query<CashRegister>().Where(c => c.Id == rid).Select(c => (Guid?)c.BranchId), ct)
            : null;
        // Ads with no branch qualify on every till; branch-specific ads are added only for the
        // register's own branch.
        var ads = await data.ListAsync(
            data.Query<DisplayAd>()
                .Where(a => a.IsActive && (a.BranchId == null || a.BranchId == branch))
                .OrderBy(a => a.SortOrder)
                .ThenBy(a => a.CreatedUtc),
            ct);
        var profile = await reference.BusinessAsync(ct);
        // A null message text yields no lines; "Hola\n\n  Oferta " becomes ["Hola", "Oferta"].
        var lines = (profile.CustomerDisplayMessages ?? "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The trade name is shown when it is set, and the legal name otherwise.
        return new DisplayPlaylistDto(
            profile.TradeName ?? profile.Name,
            lines,
            ads.Select(a => new DisplayPlaylistItemDto(a.Id, a.IsVideo ? DisplayAdKind.Video : DisplayAdKind.Image, a.DurationSeconds, Version(a))).ToList());
    }

    /// <summary>The vaulted file for serving, or null. Missing metadata OR missing file is the same 404
    /// to the caller, so the URL space keeps no existence oracle.</summary>
    public async Task<(string Physical, string ContentType)?> FileAsync(Guid id, CancellationToken ct = default)
    {
        var name = await data.FirstOrDefaultAsync(
            data.Query<DisplayAd>().Where(a => a.Id == id).Select(a => a.FileName), ct);
        // Resolve may also return null, and that case is folded into the same null result as a
        // missing row.
        var physical = name is null ? null : files.Resolve(Folder, name);
        return physical is null ? null : (physical, ContentType(name!));
    }

    /// <summary>
    /// Any extension not listed, including .jpg and .jpeg, maps to image/jpeg.
    /// </summary>
    public static string ContentType(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".mp4" => "video/mp4",
        ".webm" => "video/webm",
        _ => "image/jpeg",
    };

    /// <summary>
    /// Takes the last eight characters of the stored name without its extension, so it relies on
    /// vaulted names being at least that long.
    /// </summary>
    private static string Version(DisplayAd a) =>
        Path.GetFileNameWithoutExtension(a.FileName)[^8..];

    /// <summary>Checks the file's magic bytes against the extension it claims.</summary>
    private static async Task<bool> LooksLikeAsync(Stream content, string ext, CancellationToken ct)
    {
        // A non-seekable stream cannot be rewound after a peek, so it is accepted without the byte
        // check.
        if (!content.CanSeek)
        {
            return true;
        }
        var head = new byte[12];
        var read = 0;
        // Loops because ReadAsync may return fewer bytes than requested; a return of 0 means the
        // stream has ended.
        while (read < head.Length)
        {
            var n = await content.ReadAsync(head.AsMemory(read), ct);
            if (n <= 0)
            {
                break;
            }
            read += n;
        }
        content.Position = 0;
        // Files shorter than 12 bytes cannot hold any of the checked signatures, so they are
        // rejected.
        if (read < 12)
        {
            return false;
        }
        bool Sig(int offset, byte[] sig) => head.AsSpan(offset, sig.Length).SequenceEqual(sig);
        // WEBP needs "RIFF" at offset 0 and "WEBP" at offset 8. For MP4, "ftyp" is checked at
        // offset 4 because a four-byte box size comes first.
        return ext switch
        {
            ".jpg" or ".jpeg" => Sig(0, [0xFF, 0xD8, 0xFF]),
            ".png" => Sig(0, [0x89, 0x50, 0x4E, 0x47]),
            ".webp" => Sig(0, "RIFF"u8.ToArray()) && Sig(8, "WEBP"u8.ToArray()),
            ".mp4" => Sig(4, "ftyp"u8.ToArray()),
            ".webm" => Sig(0, [0x1A, 0x45, 0xDF, 0xA3]),
            _ => false,
        };
    }

    private async Task RequireBranchAsync(Guid? branchId, CancellationToken ct)
    {
        // A null or empty branch id means no branch is required, and the lookup is skipped.
        if (branchId is { } b && b != Guid.Empty
            && !await data.AnyAsync(data.Query<Branch>().Where(x => x.Id == b), ct))
        {
            throw AppException.NotFound("branch.not_found", "Sucursal no encontrada.");
        }
    }

    private async Task<Dictionary<Guid, string>> BranchNamesAsync(CancellationToken ct) =>
        (await data.ListAsync(data.Query<Branch>(), ct)).ToDictionary(b => b.Id, b => b.Name);

    private async Task<DisplayAd> RequireAsync(Guid id, CancellationToken ct) =>
        await data.FirstOrDefaultAsync(data.Query<DisplayAd>().Where(a => a.Id == id), ct)
        ?? throw AppException.NotFound("displayad.not_found", "Publicidad no encontrada.");

    /// <summary>
    /// The branch name is null when the ad has no branch or when its branch id is missing from the
    /// dictionary.
    /// </summary>
    private static DisplayAdDto ToDto(DisplayAd a, Dictionary<Guid, string> branches) => new(
        a.Id,
        a.Title,
        a.IsVideo ? DisplayAdKind.Video : DisplayAdKind.Image,
        a.DurationSeconds,
        a.SortOrder,
        a.IsActive,
        a.BranchId,
        a.BranchId is { } b ? branches.GetValueOrDefault(b) : null,
        a.SizeBytes,
        Version(a));
}
