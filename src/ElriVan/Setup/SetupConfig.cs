/*
 * Loads the installer's settings from an embedded JSON resource into an immutable record. The JSON
 * property names are fixed by attributes, and the last three values fall back to null or false
 * when absent.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElriVan.Setup;

sealed record SetupConfig(
    [property: JsonPropertyName("appVersion")] string AppVersion,
    [property: JsonPropertyName("profileId")] string ProfileId,
    [property: JsonPropertyName("profileDisplayName")] string ProfileDisplayName,
    [property: JsonPropertyName("appHash")] string? AppHash = null,
    [property: JsonPropertyName("autoLaunchProfile")] bool AutoLaunchProfile = false,
    [property: JsonPropertyName("elrivanMinVersion")] string? ElrivanMinVersion = null)
{
    public static SetupConfig Load()
    {
        using Stream stream = EmbeddedPayload.Open("payload.json")
            ?? throw new InvalidDataException("Установщик собран без payload.json.");
        using StreamReader reader = new(stream);
        // Deserialize returns null when the JSON is the literal null, which is reported as a
        // corrupt payload, just like a missing resource.
        return JsonSerializer.Deserialize<SetupConfig>(reader.ReadToEnd())
            ?? throw new InvalidDataException("Встроенный payload.json повреждён.");
    }
}
