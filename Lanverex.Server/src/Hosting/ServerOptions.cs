namespace Lanverex.Server.Hosting;

/// <summary>Cómo está desplegado este servidor.</summary>
public sealed class ServerOptions
{
    public const string Section = "Lanverex:Server";
    /// <summary>Nombre por defecto del servicio de Windows.</summary>
    public const string ServiceName = "LanverexServer";
    /// <summary>Argumento opcional: archivo de configuración de la instancia.</summary>
    public const string SettingsArg = "--settings";

    public DeploymentMode DeploymentMode { get; set; }
    public string? InstanceName { get; set; }
    public bool IsCloud => DeploymentMode == DeploymentMode.Cloud;

    public string? Company { get; set; }
    public string? CompaniesFile { get; set; }
    /// <summary>
    /// A blank Company means this is not a company instance.
    /// </summary>
    public bool IsCompany => !string.IsNullOrWhiteSpace(Company);

    /// <summary>
    /// Name of the Windows service; an instance carries its own.
    /// </summary>
    public static string ServiceNameFor(string? instance) =>
        string.IsNullOrWhiteSpace(instance) ? ServiceName : ServiceName + "-" + instance;

    /// <summary>
    /// The full path of the file given after <see cref="SettingsArg"/> in the start arguments.
    /// </summary>
    public static string? SettingsFile(string[] args)
    {
        var i = Array.IndexOf(args, SettingsArg);
        // A missing flag, or one with nothing after it, gives null. A relative path such as
        // "--settings a.json" resolves against the current directory.
        return i < 0 || i + 1 >= args.Length ? null : Path.GetFullPath(args[i + 1]);
    }

    /// <summary>The client's own <c>MinApiVersion</c> — every change of the API contract adds one.</summary>
    public int MinClientApiVersion { get; set; } = 1;

    /// <summary>
    /// Public demonstration. Off by default, and only honoured in Cloud mode.
    /// </summary>
    public bool PublicDemo { get; set; }
}

/// <summary>The public demo's contract with the rest of the system — one fact, one place.</summary>
public sealed class ServerPublicDemo(Microsoft.Extensions.Options.IOptions<ServerOptions> server) : Lanverex.Application.Abstractions.IPublicDemo
{
    /// <summary>
    /// The demo is active only when cloud mode and the PublicDemo flag both hold.
    /// </summary>
    public bool Active => server.Value.IsCloud && server.Value.PublicDemo;
}
