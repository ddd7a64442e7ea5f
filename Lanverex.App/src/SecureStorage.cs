using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Lanverex.App;

/// <summary>
/// The session token lives encrypted with DPAPI: unlike MAUI's SecureStorage on desktop, this one tolerates several
/// webviews reading it at start-up without locking each other out.
/// </summary>
internal sealed class SecureStorage
{
    private readonly string _file;
    private readonly Lock _gate = new();

    private SecureStorage(string file) => _file = file;

    /// <summary>
    /// Returns null when the key is absent, empty, or cannot be decrypted (for example a file
    /// copied from another account), so callers treat all three as signed out.
    /// </summary>
    public Task<string> GetAsync(string key)
    {
        using (_gate.EnterScope())
        {
            if (!Read().TryGetValue(key, out string encrypted) || encrypted.Length == 0)
            {
                return Task.FromResult<string>(null);
            }

            try
            {
                return Task.FromResult<string>(Encoding.UTF8.GetString(DpapiNg.Unprotect(Convert.FromBase64String(encrypted))));
            }
            catch (Exception e) when (e is FormatException or System.ComponentModel.Win32Exception)
            {
                AppLog.Write("ERROR", "Almacen", "No se pudo leer «" + key + "» del almacén seguro: " + e.Message);
                return Task.FromResult<string>(null);
            }
        }
    }

    /// <summary>
    /// Unlike Preferences, write errors reach the caller. The whole file is read, changed and
    /// replaced under the lock, so two sets in this process do not drop each other's keys.
    /// </summary>
    public Task SetAsync(string key, string value)
    {
        using (_gate.EnterScope())
        {
            Dictionary<string, string> values = Read();
            values[key] = Convert.ToBase64String(DpapiNg.Protect(Encoding.UTF8.GetBytes(value)));

            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // Same side-file-then-move step as Preferences, so an interrupted write cannot leave a
            // truncated token file.
            string tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(values));
            File.Move(tmp, _file, overwrite: true);
        }

        return Task.CompletedTask;
    }

    // A file that cannot be read yields no token, so the user signs in again instead of the app failing to start.
    private Dictionary<string, string> Read()
    {
        try
        {
            return File.Exists(_file)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_file)) ?? []
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Write("ERROR", "Almacen", "No se pudo abrir el almacén seguro: " + e.Message);
            return [];
        }
    }

    public static SecureStorage Default { get; } = new(Path.Combine(FileSystem.SettingsDirectory, "securestorage.dat"));

    /// <summary>
    /// DPAPI-NG ("CNG DPAPI") through Windows' NCrypt with the "LOCAL=user" descriptor: the secret is bound to this Windows
    /// user on this machine, and — the point of it — several processes may read it at once without the call failing, which
    /// is what .NET ProtectedData (classic CryptProtectData) does not guarantee and was locking the app out on start-up.
    /// </summary>
    private static class DpapiNg
    {
        // Refuse to show a dialog if the key lives on a card or behind a password we cannot prompt for.
        private const uint SilentFlag = 0x40;

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptCreateProtectionDescriptor(string descriptorString, uint flags, out nint descriptor);

        [DllImport("ncrypt.dll")]
        private static extern int NCryptCloseProtectionDescriptor(nint descriptor);

        [DllImport("ncrypt.dll")]
        private static extern int NCryptProtectSecret(nint descriptor, uint flags, byte[] data, uint dataSize, nint memPara, nint window, out nint protectedBlob, out uint protectedSize);

        [DllImport("ncrypt.dll")]
        private static extern int NCryptUnprotectSecret(nint descriptor, uint flags, byte[] protectedBlob, uint protectedSize, nint memPara, nint window, out nint data, out uint dataSize);

        [DllImport("kernel32.dll")]
        private static extern nint LocalFree(nint memory);

        public static byte[] Protect(byte[] data)
        {
            // With LOCAL=user, only this Windows account on this machine can unprotect the blob.
            Check(NCryptCreateProtectionDescriptor("LOCAL=user", 0, out nint descriptor));
            try
            {
                Check(NCryptProtectSecret(descriptor, SilentFlag, data, (uint)data.Length, IntPtr.Zero, IntPtr.Zero, out nint blob, out uint blobSize));
                return Take(blob, blobSize);
            }
            finally
            {
                NCryptCloseProtectionDescriptor(descriptor);
            }
        }

        public static byte[] Unprotect(byte[] blob)
        {
            // No descriptor is passed here because the protected blob carries its own, so
            // decryption follows the rule it was sealed with.
            Check(NCryptUnprotectSecret(IntPtr.Zero, SilentFlag, blob, (uint)blob.Length, IntPtr.Zero, IntPtr.Zero, out nint data, out uint dataSize));
            return Take(data, dataSize);
        }

        private static byte[] Take(nint pointer, uint size)
        {
            try
            {
                // NCrypt allocates the output buffer. It is copied into managed memory and then
                // freed with LocalFree even if the copy throws.
                byte[] taken = new byte[(int)size];
                Marshal.Copy(pointer, taken, 0, (int)size);
                return taken;
            }
            finally
            {
                LocalFree(pointer);
            }
        }

        private static void Check(int status)
        {
            if (status != 0)
            {
                // A nonzero status is an error code, raised as Win32Exception, which GetAsync
                // catches and turns into no token.
                throw new System.ComponentModel.Win32Exception(status);
            }
        }
    }
}
