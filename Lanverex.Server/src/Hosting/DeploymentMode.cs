namespace Lanverex.Server.Hosting;

/// <summary>Dónde corre este servidor: en la red del local (por defecto) o alojado en la nube.</summary>
public enum DeploymentMode
{
    Local,
    Cloud,
}
