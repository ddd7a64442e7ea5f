/*
 * Runs the command-line rescue mode that turns an encrypted backup into a plain dump. The source
 * path comes from args[1] and an optional destination from args[2]; the recovery key is read from
 * the console and parsed before either file is opened. The exit code is 2 for a usage error, 1 for
 * a handled failure and 0 for success.
 */
using Lanverex.Application;
using Lanverex.Infrastructure.Backup;
using Lanverex.Infrastructure.Security;
using Lanverex.Licensing;

namespace Lanverex.Server.Licensing;

/// <summary>
/// Vía de rescate sin terminal: <c>Lanverex.Server.exe --descifrar-respaldo &lt;archivo&gt;</c>
/// pregunta la clave de recuperación y deja el volcado listo para <c>pg_restore</c>.
/// </summary>
public static class BackupDecryptCommand
{
    /// <summary>Argumento de arranque que activa este modo.</summary>
    public const string Arg = "--descifrar-respaldo";

    public static int Run(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine(
                $"Uso: Lanverex.Server.exe {Arg} <respaldo.dump.cifrado> [destino.dump]");
            return 2;
        }
        var source = Path.GetFullPath(args[1]);
        // Without a destination, a trailing ".dump.cifrado" (any case) is cut down to ".dump":
        // "respaldo.dump.cifrado" becomes "respaldo.dump". Any other name gets ".dump" appended,
        // so "copia.bin" becomes "copia.bin.dump".
        var destination = args.Length > 2 ? Path.GetFullPath(args[2])
            : source.EndsWith(".dump.cifrado", StringComparison.OrdinalIgnoreCase)
                ? source[..^(".dump.cifrado".Length - ".dump".Length)]
                : source + ".dump";
        Console.Write("Clave de recuperación: ");
        var text = Console.ReadLine() ?? string.Empty;
        try
        {
            var key = CloudBackupService.ParseKey(text);
            using var input = File.OpenRead(source);
            using var output = File.Create(destination);
            BackupCrypto.DecryptAsync(
                input, LocalBackupFormat.SplitKeys(output)!, key).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is AppException or LicenseException
            or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // The output stream has already been disposed by its using declaration when this runs.
            // Any file at the destination path is removed so pg_restore is not given a partial
            // dump.
            if (File.Exists(destination)) File.Delete(destination);
            Console.Error.WriteLine(e.Message);
            return 1;
        }
        Console.WriteLine($"Listo: {destination}");
        Console.WriteLine("Restáurelo con pg_restore --no-owner --no-privileges --dbname=<base> en una base vacía.");
        return 0;
    }
}
