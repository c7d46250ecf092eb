using System.IO;
using System.Text.Json;

namespace GameManager;

internal sealed class AppConfig
{
    public string LinksFolder { get; set; } = @"C:\MultiSeatGames\Links";
    public bool StartFullScreen { get; set; }
}

internal static class Config
{
    private static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "GameManager.json");

    /// <summary>
    /// Loaded once on first access, so later edits to the file take effect only after a restart.
    /// </summary>
    public static AppConfig Current { get; } = Load();

    private static AppConfig Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var cfg = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath));
                if (cfg != null) return cfg;
            }
        }
        catch
        {
            // A file that can't be read or parsed is kept for the user to mend; defaults are used.
            return new AppConfig();
        }

        // Reached when the file is missing or deserializes to null. Defaults are used and written
        // back over the file.
        var fresh = new AppConfig();
        try
        {
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(fresh, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
        return fresh;
    }
}
