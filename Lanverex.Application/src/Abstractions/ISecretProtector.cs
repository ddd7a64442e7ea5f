namespace Lanverex.Application.Abstractions;

/// <summary>Protects stored secrets so they can be read back only by this application.</summary>
public interface ISecretProtector
{
    string Protect( string plain );
    /// <summary>
    /// Reverses Protect; give it only values that Protect returned.
    /// </summary>
    string Unprotect( string protectedValue );
}
