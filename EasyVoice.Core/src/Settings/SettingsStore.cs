using System.Text.Json;
using EasyVoice.Core.Models;

namespace EasyVoice.Core.Settings;

/// <summary>Loads and saves <see cref="AppSettings"/> as JSON, written as ModelStateStore writes.</summary>
public static class SettingsStore
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EasyVoice", "settings.json");

    /// <summary>A missing, corrupt or null file gives the defaults.</summary>
    public static AppSettings Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), ModelStateStore.Options) ?? new AppSettings()
                : new AppSettings();
        }
        catch { return new AppSettings(); }
    }

    public static void Save(string path, AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, ModelStateStore.Options));
    }
}
