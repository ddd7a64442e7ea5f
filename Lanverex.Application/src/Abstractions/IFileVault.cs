namespace Lanverex.Application.Abstractions;

/// <summary>Stores uploaded files outside the database; only the name goes in the row.</summary>
public interface IFileVault
{
    /// <summary>Returns the stored name.</summary>
    Task<string> SaveAsync( string folder, string extension, Stream content, CancellationToken ct = default );
    /// <summary>
    /// Both take the folder and the name SaveAsync returned.
    /// </summary>
    string Resolve( string folder, string name );
    void Delete( string folder, string name );
}
