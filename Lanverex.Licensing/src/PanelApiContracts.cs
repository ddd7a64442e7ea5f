namespace Lanverex.Licensing;

/// <summary>Respuesta del panel al emitir o renovar el token de app-a-panel.</summary>
public sealed record PanelTokenResponse(
    string AccessToken,
    DateTime ExpiresUtc,
    string RefreshToken,
    DateTime RefreshExpiresUtc);

/// <summary>Datos mínimos con los que el cliente abre su cuenta del panel.</summary>
public sealed record PanelOwnerAccount(string Name, string Email, string Password);
