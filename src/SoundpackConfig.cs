/*
 * Data model for a sound pack's config.json: an Id, display metadata, and a map from a string key
 * to lists of down and up sound entries, with empty defaults so absent fields never deserialize to
 * null.
 */
using System.Text.Json.Serialization;

namespace BooomKeys.Windows;

public sealed class SoundpackConfig
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("metadata")]
    public Metadata Metadata { get; set; } = new();

    [JsonPropertyName("sounds")]
    public Dictionary<string, KeySound> Sounds { get; set; } = new();
}

public sealed class Metadata
{
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public string Category { get; set; } = "keyboard";
}

public sealed class KeySound
{
    public string[] Down { get; set; } = Array.Empty<string>();
    public string[] Up { get; set; } = Array.Empty<string>();
}

public sealed record InstalledPack(SoundpackConfig Config, string Directory)
{
    /// <summary>
    /// Shows the metadata name, falling back to the Id when the name is blank or whitespace.
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(Config.Metadata.Name) ? Config.Id : Config.Metadata.Name;
}
