using System.Text.Json;
using System.Text.RegularExpressions;
using Lanverex.Application.Platform;
namespace Lanverex.Server.Companies;
public sealed class CompanyRecord
{
    public required string Code { get; set; }
    public required string Name { get; set; }
    public required string Database { get; set; }
    public int Port { get; set; }
    public bool Stopped { get; set; }
    public DateTime CreatedUtc { get; set; }
}
public sealed class CompanyCatalogData
{
    public string? MainName { get; set; }
    public int MainPort { get; set; }
    /// <summary>
    /// Which database owns the network scales.
    /// </summary>
    public string ScalesOwner { get; set; } = "principal";
    public List<CompanyRecord> Companies { get; set; } = [];
}
public sealed partial class CompanyCatalog(string mainDataDirectory)
{
    public string Root => Path.Combine(mainDataDirectory, "empresas");
    public string File => Path.Combine(Root, "empresas.json");
    /// <summary>
    /// Serializes Load and Update among callers that share this instance.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>
    /// The one validation. A code is a directory name under the companies
    /// directory — reserved words and weird characters end here, once.
    /// </summary>
    [GeneratedRegex("^[a-z0-9](?:[a-z0-9-]{0,18}[a-z0-9])?$")]
    private static partial Regex ValidCode();
    /// <summary>
    /// Allows one to twenty characters of lowercase letters, digits and hyphens, with no hyphen at
    /// either end. "principal" is refused because it names the main instance as scales owner.
    /// </summary>
    public static bool IsValidCode(string? code) =>
        code is not null && code != "principal" && ValidCode().IsMatch(code);
    public string FolderOf(string code) => Path.Combine(Root, code);
    public string DataDirectoryOf(string code) => Path.Combine(FolderOf(code), "datos");
    public string SettingsFileOf(string code) => Path.Combine(FolderOf(code), "empresa.json");
    public CompanyCatalogData Load()
    {
        using var _ = _gate.EnterScope();
        return Read(File) ?? new CompanyCatalogData();
    }
    /// <summary>
    /// One lock, one file: every change is a load-and-save under the same lock, so no
    /// change can lose another's rewrite.
    /// </summary>
    public T Update<T>(Func<CompanyCatalogData, T> change)
    {
        using var _ = _gate.EnterScope();
        var data = Read(File) ?? (System.IO.File.Exists(File)
            ? throw new IOException("The company catalog could not be read.")
            : new CompanyCatalogData());
        // If the change throws, nothing is written.
        var result = change(data);
        // The directory may not exist yet on the first save.
        Directory.CreateDirectory(Root);
        var tmp = File + ".tmp";
        // Writing a temporary file and moving it over the old one means a reader never sees a
        // half-written catalog.
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(data, Json));
        System.IO.File.Move(tmp, File, overwrite: true);
        return result;
    }
    public static CompanyCatalogData? Read(string file)
    {
        try
        {
            return System.IO.File.Exists(file)
                ? JsonSerializer.Deserialize<CompanyCatalogData>(System.IO.File.ReadAllText(file), Json)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A missing, unreadable or malformed file gives null; Load then starts from an empty
            // catalog, and Update does not overwrite a file that exists.
            return null;
        }
    }
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
}
