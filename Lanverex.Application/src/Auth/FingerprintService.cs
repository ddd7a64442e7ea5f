using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Auth;

/// <summary>
/// Registra las huellas de las personas y las reconoce en el lector. La extracción y la
/// comparación de plantillas quedan a cargo del comparador; aquí se cuidan las reglas: que
/// el dedo no esté ya registrado a otra persona, que un dedo no se inscriba dos veces y que
/// las tomas de un mismo dedo coincidan entre sí.
/// </summary>
public sealed class FingerprintService
{
    private readonly IDataStore data;
    private readonly IFingerprintMatcher matcher;
    private readonly IClock clock;

    public FingerprintService(IDataStore data, IFingerprintMatcher matcher, IClock clock)
    {
        this.data = data;
        this.matcher = matcher;
        this.clock = clock;
    }

    /// <summary>Cuántas tomas del mismo dedo se piden para registrarlo.</summary>
    public const int SamplesPerFinger = 3;

    /// <summary>Separa las plantillas guardadas de un mismo dedo.</summary>
    private const char Separator = ';';

    public static string FingerName(int finger) => finger switch
    {
        1 => "pulgar derecho", 2 => "índice derecho", 3 => "medio derecho", 4 => "anular derecho",
        5 => "meñique derecho", 6 => "pulgar izquierdo", 7 => "índice izquierdo", 8 => "medio izquierdo",
        9 => "anular izquierdo", 10 => "meñique izquierdo", _ => $"dedo {finger}",
    };

    public async Task<IReadOnlyList<int>> FingersAsync(Guid userId, CancellationToken ct) =>
        (await data.ListAsync(data.Query<UserFingerprint>()
            .Where(f => f.UserId == userId)
            .Select(f => f.Finger), ct))
            .OrderBy(x => x).ToList();

    /// <summary>
    /// Guarda lo que vino del dispositivo: los dedos tomados de nuevo reemplazan a los
    /// anteriores, los borrados se quitan y lo que no se toca queda como estaba.
    /// </summary>
    public async Task<IReadOnlyList<int>> ApplyAsync(
        Guid userId, IReadOnlyList<FingerEnrollmentDto>? enroll, IReadOnlyList<int>? remove, CancellationToken ct)
    {
        var have = await data.ListAsync(data.Query<UserFingerprint>().Where(f => f.UserId == userId), ct);
        var fingers = have.Select(f => f.Finger).ToHashSet();

        foreach (var finger in remove ?? [])
        {
            var row = have.FirstOrDefault(f => f.Finger == finger);
            if (row is not null)
            {
                data.Remove(row);
                fingers.Remove(finger);
            }
        }

        var enrolls = enroll ?? [];
        // Removals are already queued before this check can reject the request.
        if (enrolls.Select(r => r.Finger).Distinct().Count() != enrolls.Count)
            throw new AppException(AppErrorKind.Validation, "fingerprint.repeated", "Cada dedo se registra una sola vez.");

        if (enrolls.Count > 0)
        {
            // Loaded once before the loop and excluding this user, so the user's own fingers never
            // count as taken.
            var others = await OthersAsync(userId, ct);
            var now = clock.UtcNow;
            foreach (var request in enrolls)
            {
                var name = FingerName(request.Finger);
                if (request.Samples is not { Count: SamplesPerFinger })
                    throw new AppException(AppErrorKind.Validation, "fingerprint.samples",
                        $"Ponga el {name} {SamplesPerFinger} veces para registrarlo.");
                var samples = request.Samples.Select(s => Extract(s, name)).ToList();
                for (var i = 0; i < samples.Count; i++)
                {
                    var probe = matcher.Probe(samples[i]);
                    // Each capture only needs to match at least one other capture, not all of
                    // them. With A~B and B~C, a set where A and C disagree still passes.
                    if (!samples.Where((_, j) => j != i).Any(t => probe.Score(t) >= matcher.Threshold))
                        throw new AppException(AppErrorKind.Validation, "fingerprint.inconsistent",
                            $"Las tomas del {name} no coinciden entre sí. Repita el registro poniendo el mismo dedo, firme y centrado.");
                }
                var mine = matcher.Probe(samples[0]);
                // Only the first capture is compared against other people's stored templates. Here
                // others include inactive and password-only users, unlike in IdentifyAsync.
                var holder = others.Where(o => o.Templates.Any(t => mine.Score(t) >= matcher.Threshold)).Select(o => o.DisplayName).FirstOrDefault();
                if (holder is not null) throw AppException.Conflict("fingerprint.taken", $"Esa huella ya está registrada a {holder}.");

                var previous = have.FirstOrDefault(f => f.Finger == request.Finger);
                // A finger named in both lists was already removed in the loop above and dropped
                // from the set, so it is not removed a second time here.
                if (previous is not null && fingers.Contains(request.Finger)) data.Remove(previous);
                // The Base64 alphabet has no ';', so Templates can split this string back into the
                // three captures.
                data.Add(new UserFingerprint(userId, request.Finger, string.Join(Separator, samples.Select(Convert.ToBase64String)), now));
                fingers.Add(request.Finger);
            }

            // The count covers kept, re-enrolled and new fingers after removals. For example,
            // holding {1, 2}, removing 2 and enrolling 3 leaves {1, 3}, which passes.
            if (fingers.Count > 2)
                throw new AppException(AppErrorKind.Validation, "fingerprint.max", "Se registran máximo 2 dedos por persona.");
        }

        return fingers.OrderBy(x => x).ToList();
    }

    /// <summary>Reconoce al usuario dueño del dedo puesto en el sensor; null si nadie lo tiene registrado.</summary>
    public async Task<User?> IdentifyAsync(FingerImageDto image, CancellationToken ct)
    {
        var probe = matcher.Probe(Extract(image, "dedo"));
        var rows = await data.ListAsync(
            from f in data.Query<UserFingerprint>()
            join u in data.Query<User>() on f.UserId equals u.Id
            where u.IsActive && u.LoginMethod != LoginMethod.Pin
            select new { f.UserId, f.Templates }, ct);
        Guid? best = null;
        // The best score starts at 0, so only a positive score picks a user. On equal scores the
        // first row wins because the comparison is strict.
        var score = 0d;
        foreach (var row in rows)
        {
            var s = Templates(row.Templates).Max(probe.Score);
            if (s > score) { best = row.UserId; score = s; }
        }
        return best is null || score < matcher.Threshold ? null : await data.FirstOrDefaultAsync(data.Query<User>().Where(u => u.Id == best.Value), ct);
    }

    private async Task<List<(string DisplayName, List<byte[]> Templates)>> OthersAsync(Guid userId, CancellationToken ct)
    {
        var rows = await data.ListAsync(
            from f in data.Query<UserFingerprint>()
            join u in data.Query<User>() on f.UserId equals u.Id
            where f.UserId != userId
            select new { u.DisplayName, f.Templates }, ct);
        return rows.Select(r => (r.DisplayName, Templates(r.Templates))).ToList();
    }

    private static List<byte[]> Templates(string stored) =>
        stored.Split(Separator, StringSplitOptions.RemoveEmptyEntries).Select(Convert.FromBase64String).ToList();

    private byte[] Extract(FingerImageDto image, string name)
    {
        byte[] pixels;
        try { pixels = Convert.FromBase64String(image.Pixels); }
        catch (FormatException) { throw new AppException(AppErrorKind.Validation, "fingerprint.image", "La imagen de la huella llegó dañada."); }
        // With both sides capped at 2000, Width * Height stays at or below 4,000,000, so the int
        // product cannot overflow. Each pixel is one byte.
        if (image.Width is < 100 or > 2000 || image.Height is < 100 or > 2000 || pixels.Length != image.Width * image.Height)
            throw new AppException(AppErrorKind.Validation, "fingerprint.image", "La imagen de la huella llegó dañada.");

        // Una imagen casi lisa (sin dedo puesto o sin imagen del lector) no sirve para comparar.
        // Se mide el contraste sobre uno de cada siete píxeles.
        double sum = 0, sumSq = 0;
        for (var i = 0; i < pixels.Length; i += 7) { sum += pixels[i]; sumSq += (double)pixels[i] * pixels[i]; }
        // This is the number of sampled indices, ceil(length/7). For 10,000 pixels that gives
        // indices 0..9996, which is 1,429 samples.
        var n = (pixels.Length + 6) / 7;
        var mean = sum / n;
        // Max(0) keeps rounding error from taking the square root of a small negative variance.
        if (Math.Sqrt(Math.Max(0d, sumSq / n - mean * mean)) < 12d)
            throw new AppException(AppErrorKind.Validation, "fingerprint.blank", $"No se vio bien el {name}. Póngalo firme y centrado en el lector.");
        return matcher.Extract(image.Width, image.Height, pixels, image.Dpi);
    }
}
