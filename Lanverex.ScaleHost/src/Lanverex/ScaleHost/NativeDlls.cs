using System.Reflection;
using System.Runtime.InteropServices;

namespace Lanverex.ScaleHost;

/// <summary>
/// Carga las DLLs del fabricante por ruta absoluta, junto al ejecutable, y resuelve las
/// DllImport con esos mismos handles. La consulta va al mismo ensamblado que define las
/// DllImport, así que no afecta a ninguna otra librería.
/// </summary>
static class NativeDlls
{
    /// <summary>
    /// Files are loaded from beside the executable. Names already loaded are skipped, so a later
    /// call loads only the new ones.
    /// </summary>
    public static void Load(params string[] names)
    {
        lock (Handles)
        {
            foreach (var name in names)
            {
                if (Handles.ContainsKey(name)) continue;
                // If a load throws, the names before it stay loaded, and the resolver is not
                // registered on this call.
                Handles[name] = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, name));
            }
            // The runtime allows only one resolver per assembly; a second registration would
            // throw.
            if (_registered) return;
            _registered = true;
            NativeLibrary.SetDllImportResolver(typeof(NativeDlls).Assembly, (string name, Assembly _, DllImportSearchPath? _) =>
            {
                lock (Handles)
                    return Handles.TryGetValue(name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? name : name + ".dll", out var h)
                        ? h : IntPtr.Zero;
            });
        }
    }

    private static readonly Dictionary<string, nint> Handles = new(StringComparer.OrdinalIgnoreCase);
    private static bool _registered;
}
