/*
 * Stores, finds and deletes files under a "files" folder in the configured data directory, with
 * one subfolder per sanitized folder name; saved files get generated names, and callers use those
 * names later to resolve or delete them.
 */
using Microsoft.Extensions.Options;
using Lanverex.Application.Abstractions;

namespace Lanverex.Infrastructure.Files;

internal sealed class DiskFileVault(IOptions<LanverexOptions> options) : IFileVault
{
    private string Root(string folder)
    {
        // Only letters and digits remain, so "a/../b" becomes "ab"; the folder is created on every
        // call, including Resolve and Delete.
        string safe = new(folder.Where(char.IsLetterOrDigit).ToArray());
        string path = Path.Combine(options.Value.ResolveDataDirectory(), "files", safe);
        Directory.CreateDirectory(path);
        return path;
    }

    public async Task<string> SaveAsync(string folder, string extension, Stream content, CancellationToken ct = default)
    {
        string ext = new([.. extension.TrimStart('.').Where(char.IsLetterOrDigit).Take(5)]);
        // A version 7 GUID in N format, followed by up to five letters or digits of the extension
        // in lowercase.
        string name = $"{Guid.CreateVersion7():N}.{ext.ToLowerInvariant()}";
        await using FileStream file = File.Create(Path.Combine(Root(folder), name));
        await content.CopyToAsync(file, ct);
        return name;
    }

    public string? Resolve(string folder, string name)
    {
        // GetFileName drops any directory part of the name.
        string path = Path.Combine(Root(folder), Path.GetFileName(name));
        return File.Exists(path) ? path : null;
    }

    public void Delete(string folder, string name)
    {
        string path = Path.Combine(Root(folder), Path.GetFileName(name));
        if (File.Exists(path)) File.Delete(path);
    }
}
