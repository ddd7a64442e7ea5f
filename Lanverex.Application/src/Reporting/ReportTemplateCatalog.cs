using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Common;
using Lanverex.Application.Reporting.Documents;

namespace Lanverex.Application.Reporting;

/// <summary>
/// El catalogo de los disenos de fabrica: los que trae Lanverex en cada version, en una
/// aplicacion corriendo.
/// </summary>
public sealed class ReportTemplateCatalog(
    IDataStore data, IUnitOfWork uow, IClock clock, IServiceProvider services)
{
    private IEnumerable<IFactoryDesignProvider> providers => services.GetServices<IFactoryDesignProvider>();

    private IReadOnlyDictionary<string, (FactoryDesign Design, string Hash, string Json)>? _designs;

    /// <summary>Cada diseno de fabrica, su huella y su diseno ya normalizado.</summary>
    public IReadOnlyDictionary<string, (FactoryDesign Design, string Hash, string Json)> Designs
        => _designs ??= Load();

    private IReadOnlyDictionary<string, (FactoryDesign, string, string)> Load()
    {
        // Keys compare ignoring case, and a later design with the same key replaces an earlier
        // one.
        var result = new Dictionary<string, (FactoryDesign, string, string)>(StringComparer.OrdinalIgnoreCase);
        foreach (var design in providers.SelectMany(p => p.FactoryDesigns()))
        {
            var json = Canonical(design.Layout);
            result[design.Key] = (design, Hash(json), json);
        }
        return result;
    }

    /// <summary>
    /// Un diseno puede guardarse con claves ajenas y numeros sin usar; eso cambiaria su huella
    /// sin haberlo tocado. Las claves se renombran en orden y los numeros sueltos se quitan,
    /// para que la misma intencion produzca siempre el mismo JSON.
    /// </summary>
    public static string Canonical(ReportLayout layout)
    {
        // Works on a clone so normalizing and renumbering never alter the caller's layout.
        var l = layout.Clone();
        l.Normalize();

        var band = 0;
        var element = 0;
        foreach (var b in l.Bands)
        {
            // The element counter does not reset per band. Bands of 3 and 2 elements get b1, b2
            // and e1 to e5.
            b.Id = $"b{++band}";
            foreach (var e in b.Elements) e.Id = $"e{++element}";
        }

        return l.ToJson();
    }

    /// <summary>SHA-256 del diseno canonico: su «huella».</summary>
    public static string Hash(string canonicalJson)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalJson))).ToLowerInvariant();

    /// <summary>
    /// ¿Esta plantilla se aparto de la fabrica? Compara con su diseno congelado: si la huella
    /// se perdio no hay contra que comparar, asi que se asume conservada.
    /// </summary>
    public static bool IsModified(ReportTemplate t)
        => t.FactoryHash is not null
            && Hash(Canonical(ReportLayout.FromJson(t.LayoutJson))) != t.FactoryHash;

    /// <summary>Lo que la plantilla sabe de su fabrica, para el catalogo.</summary>
    public ReportFactoryInfo? Info(ReportTemplate t)
    {
        if (t.FactoryKey is null) return null;

        var inFactory = Designs.TryGetValue(t.FactoryKey, out var f);
        return new ReportFactoryInfo(
            t.FactoryKey, t.FactoryVersion, IsModified(t), UpdateAvailable: inFactory && f!.Hash != t.FactoryHash);
    }

    /// <summary>
    /// Incorpora los disenos de fabrica que aun no existen en esta base y actualiza los que
    /// siguen intactos y traen version nueva. Nunca toca los modificados ni los del usuario.
    /// </summary>
    public async Task<bool> SyncAsync(CancellationToken ct = default)
    {
        var existing = await data.ListAsync(data.Query<ReportTemplate>().Where(t => t.FactoryKey != null), ct);
        // Two stored templates whose factory keys differ only by case make ToDictionary throw.
        var byKey = existing.ToDictionary(t => t.FactoryKey!, StringComparer.OrdinalIgnoreCase);

        var now = clock.UtcNow;
        var changed = false;

        foreach (var (key, (design, hash, json)) in Designs)
        {
            if (!byKey.TryGetValue(key, out var t))
            {
                data.Add(ReportTemplate.Factory(key, hash, Name(design.Name, existing), design.Description, design.SourceKey, json, now));
                changed = true;
            }
            else if (t.FactoryHash != hash && !IsModified(t))
            {
                // The user's name and description survive the update.
                t.ApplyFactory(hash, t.Name, t.Description, json, now);
                changed = true;
            }
        }

        // Nothing is saved when every template is current, and the result says whether anything
        // was.
        if (changed) await uow.SaveChangesAsync(ct);
        return changed;
    }

    /// <summary>Vuelve la plantilla a su diseno de fabrica, conservando su nombre y su descripcion.</summary>
    public void Restore(ReportTemplate t)
    {
        if (t.FactoryKey is null || !Designs.TryGetValue(t.FactoryKey, out var f))
            throw new AppException(AppErrorKind.Validation, "report.no_factory", "Este diseño no viene de fábrica en esta versión de Lanverex.");

        // This only changes the template, and saving is left to the caller.
        t.ApplyFactory(f.Hash, t.Name, t.Description, f.Json, clock.UtcNow);
    }

    // El nombre de fabrica, o con «(2)», «(3)»… si ya habia uno igual.
    private static string Name(string name, IReadOnlyList<ReportTemplate> existing)
    {
        var taken = existing.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name)) return name;

        // The loop always ends because the set of taken names is finite. With «X» and «X (2)»
        // taken, it returns «X (3)».
        for (var n = 2; ; n++)
        {
            var candidate = $"{name} ({n})";
            if (!taken.Contains(candidate)) return candidate;
        }
    }
}
