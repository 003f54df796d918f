/*
 * Holds the user's preferences and stores them as indented JSON in a BooomKeys folder under the
 * roaming application-data directory. Load falls back to defaults when the file is missing or
 * unreadable, and Save writes the current values back.
 */
using System.Text.Json;

namespace BooomKeys.Windows;

internal sealed class AppSettings
{
    public bool Enabled { get; set; } = true;
    public int Volume { get; set; } = 80;
    public string SelectedPackId { get; set; } = "";
    public bool MinimizeToTray { get; set; } = true;
    public string ToggleShortcut { get; set; } = "Ctrl+Alt+B";
    public bool LaunchAtLogin { get; set; } = true;
    public float PitchVariation { get; set; }

    public UiLanguage Language { get; set; }
    public bool LaunchAtLoginConfigured { get; set; }

    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BooomKeys");
    private static readonly string FilePath = Path.Combine(DirectoryPath, "settings.json");

    /// <summary>
    /// Lets callers tell a first run apart from a load that fell back to defaults, since Load never
    /// reports a failure.
    /// </summary>
    public static bool HasSavedSettings => File.Exists(FilePath);

    public static AppSettings Load()
    {
        try
        {
            // A file holding only the JSON literal null deserializes to null, so defaults are
            // returned in that case as well.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(DirectoryPath);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
