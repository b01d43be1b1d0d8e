using System.IO;
using System.Reflection;

namespace ElriVan.Setup;

/// <summary>
/// Reads the files packed into the setup executable as assembly resources.
/// </summary>
static class EmbeddedPayload
{
    static readonly Assembly Self = Assembly.GetExecutingAssembly();

    /// <summary>True when the named payload resource exists.</summary>
    public static bool Has(string name) =>
        Self.GetManifestResourceNames().Any(n => n.EndsWith("payload." + name, StringComparison.OrdinalIgnoreCase));

    public static Stream? Open(string name)
    {
        // When several resources share the suffix, the first in the resource list wins.
        string? resource = Self.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("payload." + name, StringComparison.OrdinalIgnoreCase));
        // Null means no match; the caller owns and disposes the returned stream.
        return resource is null ? null : Self.GetManifestResourceStream(resource);
    }
}
