/*
 * Keeps string-valued preferences in one JSON file under the settings directory, loaded into
 * memory on first access and rewritten whole after every change. Typed values are converted with
 * the invariant culture both ways, so stored text reads the same on any locale. Loading and saving
 * share one lock, while reads and in-memory writes go through the concurrent dictionary.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace Lanverex.App;

/// <summary>Preferencias in the allowlisted slice only: UI settings and the server origin — never a token.</summary>
internal sealed class Preferences
{
    private readonly string _file;
    private readonly Lock _gate = new();
    private ConcurrentDictionary<string, string> _values;

    private Preferences(string file) => _file = file;

    public T Get<T>(string key, T defaultValue)
    {
        if (!Values.TryGetValue(key, out string raw))
        {
            return defaultValue;
        }

        if (typeof(T) == typeof(string))
        {
            return (T)(object)raw;
        }

        try
        {
            // Nullable targets convert to their underlying type, so Get<int?> on "42" returns 42;
            // text that cannot convert, such as "abc" read as a bool, returns the default.
            return (T)Convert.ChangeType(raw, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            return defaultValue;
        }
    }

    public void Set<T>(string key, T value)
    {
        // A null value deletes the key, so a later Get falls back to its default.
        if (value is null)
        {
            Remove(key);
            return;
        }

        // Invariant formatting stores true as "True" and 1.5 as "1.5", which Get parses back with
        // the same culture.
        Values[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        Save();
    }

    public bool ContainsKey(string key) => Values.ContainsKey(key);

    public void Remove(string key)
    {
        if (Values.TryRemove(key, out _))
        {
            Save();
        }
    }

    // Loaded only on use: the store is also hit from JS-interop threads, and a constructor that can still throw would kill them.
    private ConcurrentDictionary<string, string> Values
    {
        get
        {
            // Double-checked: once loaded, the fast path skips the lock, and the second check
            // stops two threads from both reading the file.
            if (_values is not null)
            {
                return _values;
            }

            using (_gate.EnterScope())
            {
                if (_values is not null)
                {
                    return _values;
                }

                ConcurrentDictionary<string, string> loaded = new();
                try
                {
                    if (File.Exists(_file))
                    {
                        Dictionary<string, Dictionary<string, string>> file =
                            JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_file));
                        // Only the section under the empty key is read; any other top-level
                        // section is ignored and is dropped on the next save.
                        if (file is not null && file.TryGetValue("", out Dictionary<string, string> section))
                        {
                            foreach ((string key, string value) in section)
                            {
                                loaded[key] = value;
                            }
                        }
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
                {
                    // An unreadable file leaves the store empty rather than throwing, and the next
                    // save replaces it.
                    AppLog.Write("WARN", "Preferencias", "No se pudieron leer las preferencias: " + e.Message);
                }

                // The dictionary is published only after it is filled, so no thread sees it
                // half-loaded.
                return _values = loaded;
            }
        }
    }

    private void Save()
    {
        using (_gate.EnterScope())
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                string tmp = _file + ".tmp";
                string saved = JsonSerializer.Serialize(
                    new Dictionary<string, Dictionary<string, string>> { [""] = new(Values) });
                File.WriteAllText(tmp, saved);
                // Writing a temporary file and moving it over the old one replaces the settings
                // file whole, never leaving it half-written.
                File.Move(tmp, _file, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                AppLog.Write("WARN", "Preferencias", "No se pudieron guardar las preferencias: " + e.Message);
            }
        }
    }

    public static Preferences Default { get; } = new(Path.Combine(FileSystem.SettingsDirectory, "preferences.dat"));
}
