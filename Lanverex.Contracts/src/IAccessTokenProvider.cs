namespace Lanverex.Contracts;

/// <summary>El token de acceso actual de la sesión y el aviso cuando el servidor lo rechaza.</summary>
public interface IAccessTokenProvider
{
    /// <summary>
    /// This is nullable because there may be no token to send.
    /// </summary>
    string? AccessToken { get; }
    void OnUnauthorized();
}
