/*
 * Saves and loads a dictionary of installed model info, keyed by speech engine kind, as indented
 * JSON in installed.json inside a given models directory. Load returns an empty dictionary when
 * the file is missing, unreadable or invalid, so callers never get null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using EasyVoice.Core.Speech;

namespace EasyVoice.Core.Models;

/// <summary>Persisted registry of installed local speech models. Independent of any UI toolkit.</summary>
public static class ModelStateStore
{
    /// <summary>
    /// Enum values are written by name rather than number, and reads ignore property name case.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string PathFor(string modelsDir) => Path.Combine(modelsDir, "installed.json");

    public static Dictionary<SpeechEngineKind, InstalledModelInfo> Load(string modelsDir)
    {
        string f = PathFor(modelsDir);
        if (!File.Exists(f)) return new Dictionary<SpeechEngineKind, InstalledModelInfo>();
        try
        {
            return JsonSerializer.Deserialize<Dictionary<SpeechEngineKind, InstalledModelInfo>>(File.ReadAllText(f), Options)
                   ?? new Dictionary<SpeechEngineKind, InstalledModelInfo>();
        }
        catch { return new Dictionary<SpeechEngineKind, InstalledModelInfo>(); }
    }

    public static void Save(string modelsDir, Dictionary<SpeechEngineKind, InstalledModelInfo> state)
    {
        // Creates the directory first so that saving into a fresh models folder works.
        Directory.CreateDirectory(modelsDir);
        File.WriteAllText(PathFor(modelsDir), JsonSerializer.Serialize(state, Options));
    }
}
