using System.Security.Cryptography;

namespace Lanverex.Tunnel;

/// <summary>Lo que el Vigía y el relevo acuerdan: por dónde se encuentran y qué nombres
/// de tienda son válidos.</summary>
public static class TunnelRoutes
{
    /// <summary>Ruta del endpoint del panel que entrega el pase del túnel.</summary>
    public const string Pass = "api/v1/tunel/pase";

    /// <summary>Punto de encuentro en el relevo: el Vigía lo abre para esperar saltos.</summary>
    public const string Connect = "/tunel/v1/conectar";

    /// <summary>Panel del Vigía en el relevo.</summary>
    public const string Dashboard = "/tunel/v1/tablero";

    /// <summary>Ruta reservada del tablero local.</summary>
    public const string OfflineDashboard = "/_lanverex/tablero";

    /// <summary>Nombre de tienda: minúsculas, números y guion medio, sin guion al
    /// principio ni al final.</summary>
    public static bool IsValidStore(string? name) =>
        name is { Length: >= 1 and <= 50 }
        && name[0] != '-' && name[^1] != '-'
        && name.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-');
}
