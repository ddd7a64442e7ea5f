namespace Lanverex.Infrastructure;

/// <summary>Opciones de la aplicación, tomadas desde appsettings.json.</summary>
public sealed class LanverexOptions
{
    /// <summary>
    /// This is the configuration section name these options are bound from.
    /// </summary>
    public const string Section = "Lanverex";

    /// <summary>Carpeta base de datos local donde crear la carpeta Lanverex.</summary>
    public string? DataDirectory { get; set; }

    /// <summary>Carpeta de registros duradera. Por omisión vive dentro de DataDirectory,
    /// para conservarse entre actualizaciones.</summary>
    public string? LogsDirectory { get; set; }

    /// <summary>
    /// A blank or whitespace value falls back to CommonApplicationData/Lanverex. A relative value
    /// resolves against the process working directory.
    /// </summary>
    public string ResolveDataDirectory() => !string.IsNullOrWhiteSpace(DataDirectory)
        ? Path.GetFullPath(DataDirectory)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanverex");

    /// <summary>
    /// By default, logs go to the "logs" folder under the resolved data directory.
    /// </summary>
    public string ResolveLogsDirectory() => !string.IsNullOrWhiteSpace(LogsDirectory)
        ? Path.GetFullPath(LogsDirectory)
        : Path.Combine(ResolveDataDirectory(), "logs");
    public BrandOptions Brand { get; set; } = new();
    public BackupOptions Backup { get; set; } = new();
    public TaxxaDemoOptions TaxxaDemo { get; set; } = new();
}

/// <summary>Credenciales del proveedor TaxxaDIAN, guardadas en el servidor.</summary>
public sealed class TaxxaDemoOptions
{
    private string? _username;
    private string? _password;

    /// <summary>
    /// The setter stores the result of ConfigSecret.Unprotect, so the getter never returns the raw
    /// configured text.
    /// </summary>
    public string? Username { get => _username; set => _username = ConfigSecret.Unprotect(value); }
    public string? Password { get => _password; set => _password = ConfigSecret.Unprotect(value); }
    public string? Domain { get; set; } = "demo1";

    /// <summary>
    /// Domain is not checked. This flag alone decides whether the demo fiscal and payroll providers
    /// are registered.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password);
}

public sealed class BrandOptions
{
    /// <summary>Ruta de la carpeta del paquete de marca. Relativa a la raíz de la app o absoluta.</summary>
    public string Path { get; set; } = "brand/default";
}

public sealed class BackupOptions
{
    public bool Enabled { get; set; } = true;
    /// <summary>Hora local (0-23) a la que corre la copia diaria.</summary>
    public int DailyHour { get; set; } = 23;
    public string? Directory { get; set; }
    public string? SecondaryDirectory { get; set; }
    public int Retention { get; set; } = 10;
    /// <summary>Días entre pruebas de restauración automáticas; 0 desactiva.</summary>
    public int RestoreTestDays { get; set; } = 7;
    /// <summary>Carpeta de pg_dump/pg_restore; vacío = usar el PATH.</summary>
    public string? PostgresBinPath { get; set; }
}
