/*
 * Builds a machine fingerprint from platform IDs: the Windows registry machine GUID and BIOS
 * fields, or the Linux machine-id file. Current collects the parts and hands them to Compute,
 * which normalizes them, hashes them with SHA-256 and formats the result.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Lanverex.Licensing;

/// <summary>
/// Huella estable del equipo: se construye con valores de hardware
/// (GUID de la máquina en Windows / machine-id en Linux) y se entrega hasheada.
/// </summary>
public static class MachineFingerprint
{
    public static string Current()
    {
        var partes = new List<string>();
        if (OperatingSystem.IsWindows())
            partes.AddRange(WindowsIds());
        else if (File.Exists("/etc/machine-id"))
            partes.Add(File.ReadAllText("/etc/machine-id").Trim());

        // With no ID found, the fingerprint rests only on the machine name, so renaming the
        // machine changes it.
        if (partes.Count == 0) partes.Add(Environment.MachineName);
        return Compute(partes);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IEnumerable<string> WindowsIds()
    {
        using var cripto = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        if (cripto?.GetValue("MachineGuid") is string guid) yield return guid;

        using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        foreach (var campo in new[] { "SystemManufacturer", "SystemProductName", "BaseBoardProduct" })
            if (bios?.GetValue(campo) is string s && s.Length > 0) yield return s;
    }

    public static string Compute(IEnumerable<string> parts)
    {
        var crudo = "lanverex-fp|" + string.Join('|', parts.Select(p => p.Trim().ToUpperInvariant()));
        var hash  = SHA256.HashData(Encoding.UTF8.GetBytes(crudo));
        // Trimming and upper-casing make parts case-insensitive; the first 20 hex digits form five
        // hyphen-separated groups of four.
        var hex   = Convert.ToHexString(hash)[..20];
        return string.Join('-', Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
    }
}
