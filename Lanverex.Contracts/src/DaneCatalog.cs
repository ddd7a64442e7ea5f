/*
 * Loads the embedded divipola.json resource into a town list on first use, then answers department
 * and town queries by scanning that list.
 */
namespace Lanverex.Contracts;

/// <summary>Catálogo DIVIPOLA de DANE: municipios por departamento.</summary>
public static class DaneCatalog
{
    public static IReadOnlyList<Town> Towns => _towns.Value;

    /// <summary>
    /// Each department takes its name from the first town in its group and is sorted by name, not
    /// code; the list is rebuilt on every access.
    /// </summary>
    public static IReadOnlyList<(string Code, string Name)> Departments =>
        Towns.GroupBy(t => t.DepartmentCode).Select(g => (g.Key, g.First().Department))
             .OrderBy(d => d.Department).ToList();

    public static IEnumerable<Town> TownsOf(string departmentCode) =>
        Towns.Where(t => t.DepartmentCode == departmentCode).OrderBy(t => t.Name);

    /// <summary>
    /// A null or unknown code returns null.
    /// </summary>
    public static Town? Find(string? code) =>
        code is null ? null : Towns.FirstOrDefault(t => t.Code == code);

    public static string? DepartmentName(string? code) =>
        code is null ? null : Towns.FirstOrDefault(t => t.DepartmentCode == code)?.Department;

    /// <summary>
    /// Lazy runs Load only once, even under concurrent first access.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<Town>> _towns = new(Load);

    private static IReadOnlyList<Town> Load()
    {
        using var stream = typeof(DaneCatalog).Assembly.GetManifestResourceStream("Lanverex.Contracts.divipola.json");
        // A missing resource gives an empty catalog, so the queries return nothing or null.
        if (stream is null) return [];
        using var doc = System.Text.Json.JsonDocument.Parse(stream);
        // The JSON root must be an array of objects with keys d, dn, c and n; a missing key throws
        // on first access.
        return doc.RootElement.EnumerateArray()
            .Select(e => new Town(
                e.GetProperty("d").GetString()!,
                e.GetProperty("dn").GetString()!,
                e.GetProperty("c").GetString()!,
                e.GetProperty("n").GetString()!))
            .ToList();
    }

    public sealed record Town(string DepartmentCode, string Department, string Code, string Name);
}
