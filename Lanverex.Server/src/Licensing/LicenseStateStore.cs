using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

using Lanverex.Infrastructure.Security;

namespace Lanverex.Server.Licensing;

/// <summary>Estado local de la licencia, resistente a la reinstalación: el archivo de estado es la referencia, una
/// réplica se guarda junto a las claves de protección y, en Windows, otra en el registro del usuario. Al arrancar se
/// conserva el origen más antiguo del periodo de prueba y la observación más reciente del reloj. Cada copia va sellada
/// con HMAC-SHA256; la clave deriva de los secretos del servidor, así que un atacante que solo copie datos no puede
/// falsificarlas.</summary>
public sealed class LicenseStateStore
{
  private readonly string _registryPath;
  private readonly string _primary, _mirror;
  private byte[] _key;
  private readonly ILogger<LicenseStateStore> _logger;
  private readonly Lock _gate = new();

  public LicenseStateStore(string dataDirectory, ServerSecrets secrets, ILogger<LicenseStateStore> logger, string? instance = null)
  {
    // Each named instance gets its own registry subkey, so two servers under one Windows user do
    // not read or overwrite each other's mirror.
    _registryPath = string.IsNullOrWhiteSpace(instance) ? @"Software\Lanverex\Licencia" : @"Software\Lanverex\Licencia\" + instance;
    var folder = Path.Combine(dataDirectory, "license");
    Directory.CreateDirectory(folder);
    _primary = Path.Combine(folder, "state.json");
    // The mirror is kept outside the license folder, so removing that folder alone still leaves a
    // sealed copy for Load to merge.
    _mirror = Path.Combine(dataDirectory, "dp-keys", ".nxls");
    _key = KeyFor(secrets);
    _logger = logger;
  }

  /// <summary>
  /// The key is the SHA-256 of PinLookupKey followed by a fixed label. Rotating that secret changes
  /// every seal, which is why Rekey must re-save.
  /// </summary>
  private static byte[] KeyFor(ServerSecrets secrets)
    => SHA256.HashData([.. secrets.PinLookupKey, .. "lanverex.license"u8]);

  /// <summary>Vuelve a derivar la clave tras rotar los secretos del servidor y vuelve a sellar las copias con el estado
  /// recibido, bajo el mismo cerrojo que el resto de accesos. Sin esto, las copias quedarían selladas con la clave vieja
  /// y al cargarlas se descartarían por estar alteradas.</summary>
  public void Rekey(ServerSecrets secrets, LocalLicenseState state)
  {
    lock (_gate)
    {
      _key = KeyFor(secrets);
      Save(state);
    }
  }

  public LocalLicenseState Load()
  {
    lock (_gate)
    {
      // A missing or rejected primary file starts from a fresh state, and the mirrors can then
      // supply the trial start and clock.
      var state = Read<LocalLicenseState>(_primary) ?? new LocalLicenseState();
      foreach (var mirror in new[] { Read<Mirror>(_mirror), ReadRegistry() })
        if (mirror is not null)
        {
          // Una copia alterada se descarta al leerla y no puede inventarse el origen ni el reloj.
          // La réplica sólo aporta la instalación mientras el estado no esté enlazado a una licencia ni haya empezado la
          // prueba; en otro caso manda el estado principal.
          if (state.Token is null && state.DemoStartUtc is null && mirror.InstallationId != Guid.Empty)
            state.InstallationId = mirror.InstallationId;
          // The earliest trial start wins, so merging any copy can keep the start or move it back
          // but never forward.
          if (mirror.DemoStartUtc is { } start && (state.DemoStartUtc is null || start < state.DemoStartUtc))
            state.DemoStartUtc = start;
          // The latest clock observation wins, so a stale copy cannot rewind the last seen time.
          if (mirror.LastSeenUtc is { } seen && (state.LastSeenUtc is null || seen > state.LastSeenUtc))
            state.LastSeenUtc = seen;
        }
      return state;
    }
  }

  public void Save(LocalLicenseState state)
  {
    lock (_gate)
    {
      // Failures writing the primary propagate to the caller. Mirror and registry failures are
      // only logged, so a replica never makes Save fail.
      Write(_primary, state);
      var mirror = new Mirror(state.DemoStartUtc, state.LastSeenUtc, state.InstallationId);
      try { Directory.CreateDirectory(Path.GetDirectoryName(_mirror)!); Write(_mirror, mirror); }
      catch (Exception ex) { _logger.LogWarning(ex, "No se pudo escribir la réplica del estado de licencia."); }
      if (OperatingSystem.IsWindows()) WriteRegistry(mirror);
    }
  }

  private T? Read<T>(string path) where T : class
  {
    // Malformed JSON, bad Base64 and I/O errors yield null so one damaged copy does not block
    // Load. Other exceptions propagate.
    try
    {
      if (!File.Exists(path)) return null;
      var signed = System.Text.Json.JsonSerializer.Deserialize<Signed>(File.ReadAllText(path));
      // The MAC covers the Base64 text exactly as stored, matching Write. FixedTimeEquals takes
      // the same time wherever the bytes differ.
      if (signed is null || !CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(signed.Mac), Mac(signed.Data)))
      {
        _logger.LogWarning("El estado de licencia en {Path} fue alterado; se ignora.", path);
        return null;
      }
      var inner = Convert.FromBase64String(signed.Data);
      return System.Text.Json.JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(inner));
    }
    catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException or IOException)
    {
      _logger.LogWarning(ex, "No se pudo leer el estado de licencia en {Path}.", path);
      return null;
    }
  }

  private void Write<T>(string path, T value)
  {
    var data = Convert.ToBase64String(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value));
    var signed = new Signed(data, Convert.ToBase64String(Mac(data)));
    // Writing to a .tmp file and moving it over the target means an interrupted write leaves the
    // previous file whole, not a truncated one that fails the MAC.
    var temp = path + ".tmp";
    File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(signed));
    File.Move(temp, path, true);
  }

  private byte[] Mac(string data) => HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(data));

  private Mirror? ReadRegistry() => OperatingSystem.IsWindows() ? ReadRegistryWindows() : null;

  [SupportedOSPlatform("windows")]
  private Mirror? ReadRegistryWindows()
  {
    try
    {
      using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_registryPath);
      // Both the data value and its MAC must be present as strings; otherwise the registry copy
      // counts as absent.
      if (key?.GetValue("s") is not string data || key.GetValue("m") is not string mac) return null;
      if (!CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(mac), Mac(data))) return null;
      return System.Text.Json.JsonSerializer.Deserialize<Mirror>(Encoding.UTF8.GetString(Convert.FromBase64String(data)));
    }
    catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException or IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
  }

  [SupportedOSPlatform("windows")]
  private void WriteRegistry(Mirror mirror)
  {
    try
    {
      using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_registryPath);
      var data = Convert.ToBase64String(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(mirror));
      key.SetValue("s", data);
      key.SetValue("m", Convert.ToBase64String(Mac(data)));
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
    { _logger.LogWarning(ex, "No se pudo escribir la réplica del estado de licencia en el registro."); }
  }

  private sealed record Signed(string Data, string Mac);
  private sealed record Mirror(DateTime? DemoStartUtc, DateTime? LastSeenUtc, Guid InstallationId);
}
