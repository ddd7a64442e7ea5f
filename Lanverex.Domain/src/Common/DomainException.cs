namespace Lanverex.Domain.Common;

/// <summary>
/// Error de una regla del negocio, con un código corto que la identifica.
/// </summary>
public class DomainException : Exception
{
    /// <summary>
    /// Code is the stable key, for example "business.regime"; the message is user-facing text.
    /// </summary>
    public DomainException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}
