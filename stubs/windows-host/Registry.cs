// Stands in for Microsoft.Win32.Registry (Windows) on Linux: the current user's keys, with string
// values, kept as JSON in the user's config folder ($XDG_CONFIG_HOME/LorbeLia-registry.json,
// ~/.config when unset). Key and value names ignore case, as in the registry.
using System.Globalization;
using System.Text.Json;

namespace Microsoft.Win32;

/// <summary>
/// Keeps keys and their string values in one JSON store, which each change reads, edits and
/// rewrites whole under a process-wide lock. RegistryValueKind here has only String, unlike the
/// Windows enum, which also has DWord, Binary and other kinds.
/// </summary>
public enum RegistryValueKind { String = 1 }

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER", writable: true);
}

public sealed class RegistryKey : IDisposable
{
    private static readonly object Gate = new();
    private readonly string _path;
    private readonly bool _writable;

    internal RegistryKey(string path, bool writable)
    {
        _path = path;
        _writable = writable;
    }

    private static string StoreFile => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "LorbeLia-registry.json");

    /// <summary>The key read-only, or null when it does not exist.</summary>
    public RegistryKey? OpenSubKey(string name)
    {
        string path = _path + "\\" + name.Trim('\\');
        lock (Gate) return Load().ContainsKey(path) ? new RegistryKey(path, false) : null;
    }

    /// <summary>Opens the key, creating it and any missing parents.</summary>
    public RegistryKey CreateSubKey(string subkey, bool writable)
    {
        if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
        string path = _path;
        Update(store =>
        {
            foreach (string part in subkey.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                path += "\\" + part;
                if (!store.ContainsKey(path)) store[path] = NewValues();
            }
        });
        return new RegistryKey(path, writable);
    }

    /// <summary>Removes a key that has no subkeys.</summary>
    public void DeleteSubKey(string subkey, bool throwOnMissingSubKey)
    {
        string path = _path + "\\" + subkey.Trim('\\');
        Update(store =>
        {
            if (store.Keys.Any(k => k.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("The registry key has subkeys.");
            if (!store.Remove(path) && throwOnMissingSubKey)
                throw new ArgumentException("The registry key does not exist.", nameof(subkey));
        });
    }

    public object? GetValue(string? name)
    {
        lock (Gate) return Load().TryGetValue(_path, out var values) && values.TryGetValue(name ?? "", out var value) ? value : null;
    }

    public void SetValue(string? name, object value, RegistryValueKind valueKind) =>
        Update(store => Values(store)[name ?? ""] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");

    public void DeleteValue(string name, bool throwOnMissingValue) => Update(store =>
    {
        if (!Values(store).Remove(name) && throwOnMissingValue)
            throw new ArgumentException("No value exists with that name.", nameof(name));
    });

    /// <summary>
    /// Does nothing here, so a disposed key keeps working, unlike Microsoft.Win32.RegistryKey,
    /// which throws ObjectDisposedException once disposed.
    /// </summary>
    public void Dispose() { }

    private Dictionary<string, string> Values(Dictionary<string, Dictionary<string, string>> store) =>
        store.TryGetValue(_path, out var values) ? values : throw new IOException("The registry key was deleted.");

    private void Update(Action<Dictionary<string, Dictionary<string, string>>> change)
    {
        if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
        lock (Gate)
        {
            var store = Load();
            change(store);
            Directory.CreateDirectory(Path.GetDirectoryName(StoreFile)!);
            string temp = StoreFile + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(store));
            File.Move(temp, StoreFile, overwrite: true);
        }
    }

    private static Dictionary<string, string> NewValues() => new(StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        var store = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["HKEY_CURRENT_USER"] = NewValues(),
        };
        if (!File.Exists(StoreFile)) return store;
        try
        {
            var saved = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(StoreFile));
            foreach (var (key, values) in saved ?? new())
                store[key] = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException ex) { throw new IOException("The registry file is damaged: " + StoreFile, ex); }
        return store;
    }
}
