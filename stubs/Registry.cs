// Stand-in for the Windows registry in the test build, which .NET refuses on Linux
// (PlatformNotSupportedException). It shadows the framework's Microsoft.Win32.Registry there only:
// keys and values are kept in memory for the process, with only the members that RegistrySetup and
// Installer.RemoveStartupEntry call.
namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER");
}

public sealed class RegistryKey : IDisposable
{
    // Every key that exists, by its full path, with its values; names ignore case, as in Windows.
    static readonly Dictionary<string, Dictionary<string, object>> Hive = new(StringComparer.OrdinalIgnoreCase);

    readonly string _path;

    internal RegistryKey(string path) => _path = path;

    string Child(string name) => _path + @"\" + name.Trim('\\');

    public RegistryKey? OpenSubKey(string name, bool writable = false) =>
        Hive.ContainsKey(Child(name)) ? new RegistryKey(Child(name)) : null;

    /// <summary>Opens the key, creating it and its missing parents.</summary>
    public RegistryKey CreateSubKey(string name)
    {
        var path = _path;
        foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            path += @"\" + part;
            Hive.TryAdd(path, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
        }
        return new RegistryKey(path);
    }

    public void SetValue(string name, object value) => Values()[name] = value;

    public object? GetValue(string name) => Values().GetValueOrDefault(name);

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        if (!Values().Remove(name) && throwOnMissingValue)
            throw new ArgumentException("No value " + name + " under " + _path);
    }

    /// <summary>Deletes the key with all its subkeys.</summary>
    public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
    {
        var path = Child(name);
        var doomed = Hive.Keys.Where(k => k.Equals(path, StringComparison.OrdinalIgnoreCase)
                                          || k.StartsWith(path + @"\", StringComparison.OrdinalIgnoreCase)).ToList();
        if (doomed.Count == 0 && throwOnMissingSubKey)
            throw new ArgumentException("No key " + path);
        doomed.ForEach(k => Hive.Remove(k));
    }

    // A key deleted while open has no values left to read or write.
    Dictionary<string, object> Values() =>
        Hive.TryGetValue(_path, out var values) ? values : throw new IOException("Key deleted: " + _path);

    public void Dispose()
    {
    }
}
