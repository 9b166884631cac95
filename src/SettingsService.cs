using System.Text.Json;

namespace RokuRemoteApp.Services;

/// <summary>
/// Settings is never null. Load replaces it wholesale, either with the file's contents or with
/// defaults.
/// </summary>
public class SettingsService
{
    private const string _fileName = "settings.json";
    public AppSettings Settings { get; private set; } = new();

    /// <summary>
    /// Loads our settings.json file and deserializes it into the Settings property. If it doesn't
    /// exist or can't be loaded we create a new AppSettings instance with default values.
    /// </summary>
    public void Load()
    {
        try
        {
            // Read saved settings from file.
            var settingsPath = getSettingsPathAndInitializeDirectory();
            string settingsJson = File.ReadAllText(settingsPath);
            // Case-insensitive, so hand-edited keys still match. Save writes names exactly as
            // declared.
            var settingsOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // A JSON literal null deserializes to null and falls back to defaults.
            Settings = JsonSerializer.Deserialize<AppSettings>(settingsJson, settingsOptions) ?? new AppSettings();

        }
        catch
        {
            // Any failure, such as a missing file, bad JSON or denied access, silently gives
            // defaults. The next Save then overwrites the unreadable file.
            Settings = new AppSettings();
        }
    }

    /// <summary>
    /// Serializes the Settings property and saves it to the settings.json file.
    /// </summary>
    /// <returns>An empty string if successful or an error message if it failed.</returns>
    public string Save()
    {
        try
        {
            // Save settings to file.
            var settingsPath = getSettingsPathAndInitializeDirectory();
            var settingsJson = JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(settingsPath, settingsJson);

            return "";
        }
        catch
        {
            return "Unable to save your preferences.";
        }

    }

    private string getSettingsPathAndInitializeDirectory()
    {
        var companyFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanbenor TV Control");

        // Ensure parent directory exists
        var savePath = Path.Combine(companyFolder, _fileName);

        // Has no effect if the folder exists, and it runs on Load too.
        Directory.CreateDirectory(companyFolder);

        return savePath;
    }
}
