namespace Lanverex.Application.Abstractions;

// Sin ocultamiento: el texto sale tal como entra.
public sealed class NoHostPrivacy : IHostPrivacy
{
    public string Hide(string text) => text;
}

// Toda petición es local: sin dirección de cliente y sin acceso remoto.
public sealed class LocalRequestOrigin : IRequestOrigin, IRemoteAccessSettings
{
    public bool IsRemote => false;
    public string? ClientAddress => null;
    /// <summary>
    /// One class answers both interfaces; remote access and AllowPos are always off.
    /// </summary>
    public bool Enabled => false;
    public bool AllowPos => false;
}
