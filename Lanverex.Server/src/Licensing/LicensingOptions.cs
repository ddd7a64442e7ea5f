namespace Lanverex.Server.Licensing;

/// <summary>Configuración de licenciamiento del servidor (appsettings, sección Lanverex:Licensing).</summary>
public sealed class LicensingOptions
{
    /// <summary>
    /// Configuration section bound to these options.
    /// </summary>
    public const string Section = "Lanverex:Licensing";

    /// <summary>URL del panel central.</summary>
    public string? PanelUrl { get; set; }

    /// <summary>Clave del distribuidor.</summary>
    public string? DistributorCode { get; set; }

    /// <summary>Huella a usar en vez de la real. Sólo para calcular huellas de otra máquina (copias de la base).</summary>
    public string? FingerprintOverride { get; set; }

    /// <summary>Instancia de despliegue propio.</summary>
    public string? Instance { get; set; }

    /// <summary>Clave de activación del producto (la que reparte el agente u oficina).
    /// Sirve para encender la licencia de la tienda, no sólo para que conecte.</summary>
    public string? ActivationKey { get; set; }

    /// <summary>Días de evaluación al primer inicio (15 por defecto).</summary>
    public int DemoDays { get; set; } = 15;

    /// <summary>
    /// Hours between panel syncs; the sync service treats anything below 1 as 1.
    /// </summary>
    public int SyncIntervalHours { get; set; } = 6;

    /// <summary>Hora local en que arranca la ventana de actualizaciones autónomas (por defecto, 23:00).</summary>
    public int UpdateWindowStartHour { get; set; } = 23;

    /// <summary>Hora local en que termina la ventana de actualizaciones autónomas (por defecto, 05:00; cruza la medianoche).</summary>
    public int UpdateWindowEndHour { get; set; } = 5;
}
